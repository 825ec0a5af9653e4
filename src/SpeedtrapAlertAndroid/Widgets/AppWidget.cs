/*
 * Provides a home-screen widget whose icon toggles the location service. The icon alpha is 0xFF
 * while the service runs and 0x80 otherwise. Each update builds RemoteViews with that alpha and
 * two click targets: the status view sends a standard update broadcast back to this provider, and
 * the icon sends a custom action. OnReceive handles that action by stopping the service, starting
 * it, or showing a toast when fine location permission is missing.
 */
using Android.App;
using Android.Appwidget;
using Android.Content;
using Android.Widget;
using AndroidX.Core.Content;
using Java.Lang;
using System;
using SpeedtrapAlertAndroid.Services;

namespace SpeedtrapAlertAndroid.Widgets
{
	/// <summary>
	/// Implements App Widget functionality.
	/// </summary>
	[IntentFilter(new string[] { "android.appwidget.action.APPWIDGET_UPDATE" })]
	[MetaData("android.appwidget.provider", Resource = "@xml/appwidgetprovider")]
	[BroadcastReceiver(Label = "Speedtrap Alert widget 1x1", Exported = true)]
	public class AppWidget : AppWidgetProvider
	{
		// Custom action name that lets OnReceive tell icon taps apart from system broadcasts.
		private const string WIDGET_CLICK = "WidgetClickTag";

		/// <summary>
		/// Builds the widget views with the icon opacity and the click handlers.
		/// </summary>
		/// <returns>The widget views.</returns>
		public static RemoteViews BuildRemoteViews(Context context, int[] appWidgetIds, int opacity)
		{
			RemoteViews widgetView = new RemoteViews(context.PackageName, Resource.Layout.appwidget);

			SetIconOpacity(widgetView, opacity);
			RegisterClicks(context, appWidgetIds, widgetView);

			return widgetView;
		}

		private static void SetIconOpacity(RemoteViews widgetView, int opacity)
		{
			// Calls the icon view's setImageAlpha by name through RemoteViews, with a value from 0
			// to 255.
			widgetView.SetInt(Resource.Id.icon, "setImageAlpha", opacity);
		}

		private static void RegisterClicks(Context context, int[] appWidgetIds, RemoteViews widgetView)
		{
			Intent intentUpdate = new Intent(context, typeof(AppWidget));

			intentUpdate.SetAction(AppWidgetManager.ActionAppwidgetUpdate);
			// Carrying the widget ids means a tap on the status view runs OnUpdate for those
			// widgets, which redraws the icon alpha.
			intentUpdate.PutExtra(AppWidgetManager.ExtraAppwidgetIds, appWidgetIds);
			
			// UpdateCurrent replaces the extras of a matching existing pending intent, so the
			// latest id array is used; Immutable stops the receiving side from altering the
			// intent.
			PendingIntent intentPending = PendingIntent.GetBroadcast(
				context, 
				0, 
				intentUpdate, 
				PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);
			
			widgetView.SetOnClickPendingIntent(Resource.Id.gui_status, intentPending);
			widgetView.SetOnClickPendingIntent(Resource.Id.icon, GetPendingSelfIntent(context, WIDGET_CLICK));
		}

		private static PendingIntent GetPendingSelfIntent(Context context, string action)
		{
			Intent intentClick = new Intent(context, typeof(AppWidget));

			intentClick.SetAction(action);
			return PendingIntent.GetBroadcast(
				context,
				0,
				intentClick,
				PendingIntentFlags.Immutable);
		}

		public override void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds)
		{
			// Updating by component name applies the views to every instance of this widget, not
			// only the ids passed in.
			ComponentName watchWidget = new ComponentName(context, Class.FromType(typeof(AppWidget)).Name);

			// 0xFF (255) draws the icon opaque while the service runs; 0x80 (128) dims it.
			appWidgetManager.UpdateAppWidget(watchWidget, BuildRemoteViews(context, appWidgetIds, App.ServiceIsRunning ? 0xFF : 0x80));

			base.OnUpdate(context, appWidgetManager, appWidgetIds);
		}

		public override void OnReceive(Context context, Intent intent)
		{
			if (WIDGET_CLICK.Equals(intent.Action))
			{
				// A running service is stopped by sending it the stop-foreground action.
				if (App.ServiceIsRunning)
				{
					Intent serviceIntent = new Intent(App.Context, typeof(SpeedtrapAlertLocationService));

					serviceIntent.SetAction("com.braveria.speedtraps.alertservice.action.stopforeground");
					App.Context.StartService(serviceIntent);
				}
				else if (ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.AccessFineLocation) == Android.Content.PM.Permission.Granted)
				{
 					// Starting requires fine location permission; otherwise a toast reports that
 					// permission is missing.
 					App.Current.StartLocationService(LaunchMethod.Widget);
				}
				else
				{
					Toast.MakeText(App.Context, Resource.String.actionNoPermissions, ToastLength.Short)!.Show();
				}
			}

			// The base call lets AppWidgetProvider dispatch standard actions, such as the update
			// broadcast, to OnUpdate.
			base.OnReceive(context, intent);
		}
	}
}
