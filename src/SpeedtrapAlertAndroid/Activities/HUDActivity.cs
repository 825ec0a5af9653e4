/*
 * Drives a landscape heads-up display that shows current speed, the speed limit and the nearest
 * speed-trap warnings. OnCreate fills every view with fixed values, mirrors the layout for
 * left-hand drive and starts a fade-out. When the fade ends, the views are hidden and the activity
 * subscribes to warning-system events, so alerts appear only after that point. Tracking view-model
 * and warning-system property changes refresh the gauge and speed-limit sign. Visualization events
 * fill one primary alert and up to two secondary slots. OnResume and OnPause toggle
 * WarningSystem.HUDIsActive, and a stopped location service closes the activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android;
using Android.App;
using Android.Graphics;
using Android.Widget;
using Android.OS;
using Android.Runtime;
using Android.Content;
using Android.Views;
using Android.Animation;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.App;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.ViewModel;
using SpeedtrapAlertAndroid.Warning;
using BraveRia.SpeedtrapAlert.Warning;

namespace SpeedtrapAlertAndroid.Activities
{
	[Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Landscape)]
	public class HUDActivity : AppCompatActivity, ValueAnimator.IAnimatorUpdateListener
	{
		#region Properties

		/// <summary>
		/// GetSecondaryAlert maps only indexes 0 and 1 to views, so raising this limit also needs
		/// new switch cases and layout views.
		/// </summary>
		protected const int MAX_SECONDARY_ALERTS = 2;

		private LinearLayout Container;
		private LinearLayout PrimaryAlert;
		private LinearLayout SecondaryAlerts;

		private DashboardGauge Gauge;
		private SpeedLimitSign SpeedLimit;
		private ImageView Pictogram;
		private ImageView PictogramModifier;
		private DistanceLabel Distance;
		private BarIndicator Progress;
		private IconDistanceLabel Alert0;
		private IconDistanceLabel Alert1;

		private TrackingSystemViewModel TrackingSysViewModel;
		private ValueAnimator _Animation;

		#endregion


		#region Init / Destroy

		/// <summary>
		/// Resolves an icon in order: the speedtrap's own Alert icon, then its POI type's icon,
		/// then the graphic system's default. WarningSystem_Visualization repeats this lookup
		/// inline for the primary alert.
		/// </summary>
		protected static int IconIndex(BraveRia.SpeedtrapAlert.Speedtraps.Speedtrap speedtrap)
		{
			int icon;

			if (speedtrap.Alert != null)
			{
				icon = speedtrap.Alert.IconIndex;

			} else {
				BraveRia.SpeedtrapAlert.POI.POIType type;

				if (App.Current.AlertsManager.POITypes.TryGetValue(speedtrap.SpeedtrapType, out type))
				{
					icon = type.IconIndex;

				} else {
					icon = App.Current.GraphicSystem.DefaultIcon;
				}
			}

			return icon;
		}

		/// <summary>
		/// Any index other than 0 or 1 yields null, which SetSecondaryAlert treats as a silent
		/// no-op.
		/// </summary>
		protected IconDistanceLabel GetSecondaryAlert(int index)
		{
			IconDistanceLabel alert;

			switch (index)
			{
				case 0:
					alert = Alert0;
					break;
				case 1:
					alert = Alert1;
					break;
				default:
					alert = null;
					break;
			}

			return alert;
		}

		/// <summary>
		/// Any update, including one with null icon and distance, makes the whole secondary row
		/// visible.
		/// </summary>
		protected void SetSecondaryAlert(int index, Bitmap icon, string distance)
		{
			IconDistanceLabel alert = GetSecondaryAlert(index);

			if (alert != null)
			{
				alert.Distance = distance;
				alert.Icon = icon;

				if (SecondaryAlerts != null)
				{
					SecondaryAlerts.Visibility = ViewStates.Visible;
				}
			}
		}

		/// <summary>
		/// Clears slots from index upward. Example: index 1 empties slot 1, but the row stays
		/// visible because SetSecondaryAlert just showed it; index 0 empties both slots and hides
		/// the row.
		/// </summary>
		protected void ClearSecondaryAlerts(int index)
		{
			if (index < MAX_SECONDARY_ALERTS)
			{
				for (int i = index; i < MAX_SECONDARY_ALERTS; i++)
				{
					SetSecondaryAlert(i, null, null);
				}

				if (index == 0 && SecondaryAlerts != null)
				{
					SecondaryAlerts.Visibility = ViewStates.Invisible;
				}
			}
		}

		protected override void OnCreate(Bundle bundle)
		{
			base.OnCreate(bundle);

			// Keeps the display from sleeping while the activity's window is shown.
			Window.AddFlags(WindowManagerFlags.KeepScreenOn);
			SetContentView(Resource.Layout.HUD);

			// Subscribed before the early return below, so OnDestroy still has a handler to
			// remove.
			App.Current.LocationServiceStopped += OnLocationServiceStopped;

			Container = FindViewById<LinearLayout>(Resource.Id.hudContainer);

			// Without the container no other view is looked up and the fade never starts.
			if (Container == null)
			{
				return;
			}

			Bitmap poiIcon = App.Current.GraphicSystem.SpeedtrapPictograms[App.Current.AlertsManager.POITypes[1].IconIndex];

			// Left-hand-drive setups flip the container horizontally; right-hand drive keeps the
			// normal orientation.
			if (!App.Current.RightHandDrive)
			{
				Container.ScaleX = -1f;
				Container.RotationX = 0;
			}

			PrimaryAlert = FindViewById<LinearLayout>(Resource.Id.hudPrimaryAlert);

			SecondaryAlerts = FindViewById<LinearLayout>(Resource.Id.hudSecondaryAlerts);

			Gauge = FindViewById<DashboardGauge>(Resource.Id.hudGauge);
			Gauge.GaugeFont = App.NumericFont;
			Gauge.ScaleThickness = 4;
			Gauge.SetSettings(true, App.Current.RegionSystem.SpeedUnits, App.Context.GetString(Resource.String.Tracking_GaugeLabelAverage));

			Gauge.ShowScale = App.Current.Settings.SpeedometerScaleShow;
			Gauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;

			SpeedLimit = FindViewById<SpeedLimitSign>(Resource.Id.hudSpeedLimit);
			SpeedLimit.DigitsFont = App.NumericFont;
			SpeedLimit.DarkMode = true;
			// The sign starts at 130 for metric units, otherwise 70, and stays on screen only
			// until the fade ends.
			SpeedLimit.SpeedLimit = (App.Current.RegionSystem.Units == BraveRia.SpeedtrapAlert.UnitsType.Metric ? "130" : "70");

			Pictogram = FindViewById<ImageView>(Resource.Id.hudPictogram);
			Pictogram.SetImageBitmap(poiIcon);
			PictogramModifier = FindViewById<ImageView>(Resource.Id.hudPictogramModifier);
			Distance = FindViewById<DistanceLabel>(Resource.Id.hudDistance);
			// Distances here and on the secondary alerts are passed in meters-like raw units and
			// converted by the region system's formatter.
			Distance.SetDistance(App.Current.RegionSystem.ConvertAndFormatDistance(250, true, ' '), ' ');

			Progress = FindViewById<BarIndicator>(Resource.Id.hudProgress);
			Progress.Inversed = true;
			Progress.Progress = 0.3f;
			
			Alert0 = FindViewById<IconDistanceLabel>(Resource.Id.hudAlert_0);
			Alert1 = FindViewById<IconDistanceLabel>(Resource.Id.hudAlert_1);

			Alert0.Icon = poiIcon;
			Alert0.SetDistance(App.Current.RegionSystem.ConvertAndFormatDistance(550, true, ' '), ' ');
			Alert1.Icon = poiIcon;
			Alert1.SetDistance(App.Current.RegionSystem.ConvertAndFormatDistance(900, true, ' '), ' ');

			TrackingSysViewModel = new TrackingSystemViewModel() { RegionSystem = App.Current.RegionSystem };
			// The handler is attached before DataContext is assigned, so any notifications raised
			// by that assignment reach the gauge.
			TrackingSysViewModel.PropertyChanged += TrackingSysViewModel_PropertyChanged;
			TrackingSysViewModel.DataContext = App.Current.TrackingSystem;

			// Fades from 1 to 0 over one second after a one-second delay. A repeat count of 0
			// means it runs once. Each frame goes to OnAnimationUpdate, and the end goes to
			// OnAnimationEnd.
			_Animation = ValueAnimator.OfFloat(1.0f, 0.0f);
			_Animation.AnimationEnd += OnAnimationEnd;
			_Animation.SetDuration(1 * 1000);
			_Animation.StartDelay = 1 * 1000;
			_Animation.RepeatMode = ValueAnimatorRepeatMode.Restart;
			_Animation.RepeatCount = 0;
			_Animation.AddUpdateListener(this);
			_Animation.Start();
		}

		protected override void OnResume()
		{
			base.OnResume();

			// API 30 and later hides the system bars through the insets controller; older versions
			// use the legacy immersive flags. This is reapplied on every resume.
			if ((int)Android.OS.Build.VERSION.SdkInt >= 30)
			{
				if (Window.InsetsController != null)
				{
					Window.InsetsController.Hide(Android.Views.WindowInsets.Type.StatusBars() | Android.Views.WindowInsets.Type.NavigationBars());
					Window.InsetsController.SystemBarsBehavior = (int)WindowInsetsControllerBehavior.ShowTransientBarsBySwipe;
				}
			} else {
				Window.DecorView.SystemUiVisibility = (Android.Views.StatusBarVisibility)(SystemUiFlags.Fullscreen |
																						  SystemUiFlags.ImmersiveSticky |
																						  SystemUiFlags.HideNavigation);
			}

			// Set true here and false in OnPause, so the warning system sees the HUD as active
			// only while it is in the foreground.
			App.Current.WarningSystem.HUDIsActive = true;
			VolumeControlStream = App.Current.AudioSystem.VolumeControlStream;
		}

		protected override void OnDestroy()
		{
			base.OnDestroy();

			if (TrackingSysViewModel != null)
			{
				TrackingSysViewModel.PropertyChanged -= TrackingSysViewModel_PropertyChanged;
				TrackingSysViewModel.DataContext = null;
			}

			// Removing a handler that was never added is a no-op, so this holds even if the fade
			// never finished.
			App.Current.WarningSystem.PropertyChanged -= WarningSystem_PropertyChanged;
			App.Current.WarningSystem.Visualization -= WarningSystem_Visualization;

			App.Current.LocationServiceStopped -= OnLocationServiceStopped;
		}

		protected override void OnPause()
		{
			base.OnPause();

			App.Current.WarningSystem.HUDIsActive = false;
		}

		/// <summary>
		/// Hides all groups and restores full alpha so later visualization updates appear at full
		/// opacity. Event handlers and the long-press are attached only here, and only when the
		/// activity is not already finishing.
		/// </summary>
		void OnAnimationEnd(object sender, EventArgs e)
		{
			SpeedLimit.Visibility = ViewStates.Invisible;
			PrimaryAlert.Visibility = ViewStates.Invisible;
			SecondaryAlerts.Visibility = ViewStates.Invisible;

			SpeedLimit.Alpha = 1f;
			Pictogram.Alpha = 1f;
			PictogramModifier.Alpha = 1f;
			Distance.Alpha = 1f;
			Progress.Alpha = 1f;

			Alert0.Alpha = 1f;
			Alert1.Alpha = 1f;

			if (!IsFinishing)
			{
				//	Init alerts
				App.Current.WarningSystem.PropertyChanged += WarningSystem_PropertyChanged;
				App.Current.WarningSystem.Visualization += WarningSystem_Visualization;

				Toast.MakeText(this, Resource.String.HUD_Message, ToastLength.Long).Show();

				Container.LongClick += Container_LongClick;
			}
		}

		/// <summary>
		/// Toggles brightness. Any value below 1.0, including BrightnessOverrideNone (-1), becomes
		/// full brightness, and full brightness returns to the system setting. Any failure is
		/// swallowed.
		/// </summary>
		void Container_LongClick(object sender, View.LongClickEventArgs e)
		{
			try
			{
				WindowManagerLayoutParams layout = Window.Attributes;

				if (layout.ScreenBrightness < 1.0f)
				{
					layout.ScreenBrightness = 1.0f;

				} else {
					layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
				}

				Window.Attributes = layout;
			} catch { }
		}

		public void OnAnimationUpdate(ValueAnimator animation)
		{
			// OfFloat supplies a boxed float running from 1.0 down to 0.0.
			float value = (float)(animation.AnimatedValue);

			SpeedLimit.Alpha = value;
			Pictogram.Alpha = value;
			PictogramModifier.Alpha = value;
			Distance.Alpha = value;
			Progress.Alpha = value;

			Alert0.Alpha = value;
			Alert1.Alpha = value;
		}

		#endregion


		#region Events

		protected void OnLocationServiceStopped(object sender, EventArgs e)
		{
			Finish();
		}

		private void TrackingSysViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "SpeedFormatted":
				case "AverageSpeedFormatted":
      
					WarningSystem warningSys = App.Current.WarningSystem;

					// Speed is passed unchanged for metric units; otherwise it is multiplied by
					// 0.621427 (for example, 100 becomes about 62.14).
					Gauge.SetTrackingValues(TrackingSysViewModel.Units == BraveRia.SpeedtrapAlert.UnitsType.Metric ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427,
											warningSys.UnsafeSpeed,
											TrackingSysViewModel.SpeedFormatted,
											TrackingSysViewModel.AverageSpeedFormatted,
											warningSys.GenericSpeedAlert,
											warningSys.AvgSpeedAlert,
											warningSys.DisplayAverageSpeed,
											TrackingSysViewModel.AverageIsGrowing);

					// With no formatted speed, the speed-limit sign's alert level falls back to
					// Zero.
					if (String.IsNullOrEmpty(TrackingSysViewModel.SpeedFormatted))
					{
						SpeedLimit.AlertLevel = BraveRia.SpeedtrapAlert.AlertLevel.Zero;
					}

					break;

				// A units change updates the gauge label and reloads the scale maximum from
				// settings.
				case "Units":

					Gauge.UnitsLabel = App.Current.RegionSystem.SpeedUnits;
					Gauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;
     
					break;
			}
		}

		private void WarningSystem_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "Indication")
			{
				WarningSystem warningSys = App.Current.WarningSystem;

				Gauge.SetTrackingValues(TrackingSysViewModel.Units == BraveRia.SpeedtrapAlert.UnitsType.Metric ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427,
										warningSys.UnsafeSpeed,
										TrackingSysViewModel.SpeedFormatted,
										TrackingSysViewModel.AverageSpeedFormatted,
										warningSys.GenericSpeedAlert,
										warningSys.AvgSpeedAlert,
										warningSys.DisplayAverageSpeed,
										TrackingSysViewModel.AverageIsGrowing);

				// The sign shows the stronger of the generic and average-speed alert levels, which
				// relies on AlertLevel's ordering.
				BraveRia.SpeedtrapAlert.AlertLevel level = App.Current.WarningSystem.GenericSpeedAlert;

				if (App.Current.WarningSystem.AvgSpeedAlert > level)
				{
					level = App.Current.WarningSystem.AvgSpeedAlert;
				}

				SpeedLimit.AlertLevel = level;
			}
		}

		private void WarningSystem_Visualization(object sender, VisualizationEventArgs e)
		{
			IList<SpeedtrapWarning> warnings = e.Warnings;

			if (warnings != null && warnings.Any())
			{
				SpeedtrapWarning warning;

				// A negative or out-of-range Primary falls back to the first warning. For example,
				// 3 warnings with Primary 5 use index 0.
				int primary = e.Primary;

				if (primary >= 0)
				{
					if (primary >= warnings.Count)
					{
						primary = 0;
					}

					warning = warnings[primary];

				} else {
					primary = 0;
					warning = warnings[0];
				}

				BraveRia.SpeedtrapAlert.Speedtraps.Speedtrap speedtrap = warning.Speedtrap;

				// Speed-limit priority: the warning's own limit, then the detected way maximum
				// with its alert level, otherwise the sign is hidden. In the first case the alert
				// level comes from WarningSystem_PropertyChanged.
				if (warning.SpeedLimit > 0)
				{
					SpeedLimit.Visibility = ViewStates.Visible;
					SpeedLimit.SpeedLimit = warning.SpeedLimit.ToString("F0");

				} else if (App.Current.DetectionSystem.WayMaxSpeed > 0) {
					SpeedLimit.SpeedLimit = BraveRia.SpeedtrapAlert.ViewModel.DetectionSystemViewModel.FormatWayMaxSpeed(App.Current.DetectionSystem.WayMaxSpeed);
					SpeedLimit.AlertLevel = App.Current.WarningSystem.SpeedLimitAlert;
					SpeedLimit.Visibility = ViewStates.Visible;

				} else {
					SpeedLimit.Visibility = ViewStates.Invisible;
				}

				PrimaryAlert.Visibility = ViewStates.Visible;

				int iconIndex;

				if (speedtrap.Alert != null)
				{
					iconIndex = speedtrap.Alert.IconIndex;

				} else {
					BraveRia.SpeedtrapAlert.POI.POIType type;

					if (App.Current.AlertsManager.POITypes.TryGetValue(speedtrap.SpeedtrapType, out type))
					{
						iconIndex = type.IconIndex;

					} else {
						iconIndex = App.Current.GraphicSystem.DefaultIcon;
					}
				}

				// Section warnings always use modifier index 5; otherwise the graphic system
				// chooses, and a negative result hides the modifier.
				int modifier = (warning.Section != null) ? 5 : SpeedtrapAlertAndroid.Graphics.GraphicSystem.MarkerModifierIndex(speedtrap);

				if (modifier >= 0)
				{
					PictogramModifier.SetImageBitmap(App.Current.GraphicSystem.MarkerModifiers[modifier]);
				}
				
				PictogramModifier.Visibility = (modifier >= 0) ? ViewStates.Visible : ViewStates.Invisible;

				Pictogram.SetImageBitmap(App.Current.GraphicSystem.SpeedtrapPictograms[iconIndex]);
				Pictogram.Visibility = ViewStates.Visible;

				Distance.SetDistance(App.Current.RegionSystem.ConvertAndFormatDistance(warning.DistanceToDisplay, true, ' '), ' ');
				Distance.Visibility = ViewStates.Visible;

				Progress.Progress = warning.Progress;
				Progress.Visibility = ViewStates.Visible;

				int count = warnings.Count;
				int usedSecondaryAlerts = 0;

				// Non-primary warnings fill slots in order, and any beyond the second are dropped
				// by GetSecondaryAlert. A warning with DistanceLeft 800 and SectionLength 300
				// shows 500.
				for (int i = 0; i < count; i++)
				{
					if (i != primary)
					{
						if (warnings[i].Section != null)
						{
							SetSecondaryAlert(usedSecondaryAlerts++,
											  App.Current.GraphicSystem.SpeedtrapPictograms[IconIndex(warnings[i].Speedtrap)],
											  App.Current.RegionSystem.ConvertAndFormatDistance(warnings[i].DistanceLeft, true, ' '));

						} else if (warnings[i].DistanceLeft > 0) {
							SetSecondaryAlert(usedSecondaryAlerts++,
											  App.Current.GraphicSystem.SpeedtrapPictograms[IconIndex(warnings[i].Speedtrap)],
											  App.Current.RegionSystem.ConvertAndFormatDistance(warnings[i].DistanceLeft - warnings[i].Speedtrap.SectionLength, true, ' '));

						} else {
							SetSecondaryAlert(usedSecondaryAlerts++,
											  App.Current.GraphicSystem.SpeedtrapPictograms[IconIndex(warnings[i].Speedtrap)],
											  App.Current.RegionSystem.ConvertAndFormatDistance(warnings[i].Speedtrap.Distance, true, ' '));
						}
					}
				}

				// Count - 1 slots were just filled, so clearing starts there. Count 2 clears slot
				// 1; count 1 clears both and hides the row. Three or more warnings fill both
				// slots.
				if (count < 3)
				{
					ClearSecondaryAlerts(count - 1);
				}

			} else {
				// With no warnings, the sign shows only the detected way maximum, and both alert
				// groups are hidden.
				if (App.Current.DetectionSystem.WayMaxSpeed > 0)
				{
					SpeedLimit.SpeedLimit = BraveRia.SpeedtrapAlert.ViewModel.DetectionSystemViewModel.FormatWayMaxSpeed(App.Current.DetectionSystem.WayMaxSpeed);
					SpeedLimit.AlertLevel = App.Current.WarningSystem.SpeedLimitAlert;
					SpeedLimit.Visibility = ViewStates.Visible;

				} else {
					SpeedLimit.Visibility = ViewStates.Invisible;
				}

				PrimaryAlert.Visibility = ViewStates.Invisible;
				SecondaryAlerts.Visibility = ViewStates.Invisible;
			}
		}
		
		#endregion
	}
}
