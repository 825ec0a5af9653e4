/*
 * Shows and edits the app's Bluetooth audio settings: which secondary audio channel alerts use and
 * its volume, which bonded devices count as the car's, automatic start and stop, and the in-call
 * (hands-free) options. OnCreate loads every control from App.Current.Settings and
 * App.Current.AudioSystem, then builds the device list with InitDevicesList and attaches the
 * handlers last, so loading the values does not run them. Each handler writes its value to
 * Settings, usually pushes it to AudioSystem, and most save straight away. OnPause saves once
 * more. On Android 12 and later, reading bonded devices needs the BLUETOOTH_CONNECT permission,
 * which is requested when the list cannot be read and rebuilt when it is granted.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using Android.Bluetooth;
using AndroidX.Core.App;
using AndroidX.Core.Content;
using Android.Content.PM;
using System.Runtime.Versioning;

using Android.Animation;
using SpeedtrapAlertAndroid.UIHelpers;


namespace SpeedtrapAlertAndroid.Activities
{
	/// <summary>
	/// Exported, with an intent filter on a custom action, so the screen can be opened by that
	/// action as well as by an explicit intent.
	/// </summary>
	[Activity(Label = "@string/bt_title", Name = "com.braveria.speedtrapalert.BTSettingsActivity", Exported = true)]
	[IntentFilter(new[] { "com.braveria.speedtraps.settings.bt" }, Categories = new[] { Intent.CategoryDefault })]
	public class BTSettingsActivity: BaseActivity
	{
		const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.a_bt_settings;
		// Matched in OnRequestPermissionsResult to pick out this screen's own permission request.
		const int PERMISSIONS_REQUEST_CODE = 2000;

		private LinearLayout ContentContainer;	
		private CheckBox ManageVolume;
		private Spinner Channels;
		private TextView ChannelVolumeLabel;
		private SeekBar ChannelVolume;	
		private TextView DevicesList;
		private ImageButton SelectDevices;
		private CheckBox AutoStartEnabled, AutoStartAppEnabled, AutoStopEnabled;
		private CheckBox HFPModeEnabled;

		private Button HFPSettings;
		private LinearLayout HFPSettingsContainer;	
		private CheckBox MPlayer, WaitSCO;
		private TextView SpeechSilenceLabel;
		private SeekBar SpeechSilence;	

		// Holds one entry per bonded device. The same array is used by InitDevicesList, the
		// selector dialog and its callback, and it is empty after a failed read.
		BTDeviceViewModel[] BTDevices;
		// Index into the spinner's channel list, kept so that selection events that repeat the
		// current channel are ignored.
		int SelectedChannel;

		protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

		// Returns false when reading the bonded devices throws, for example when the adapter is
		// null or a security exception is raised. OnCreate uses false to decide whether to ask for
		// permission.
		protected bool InitDevicesList() {
			var bluetoothManager = Application.Context.GetSystemService(Context.BluetoothService) as BluetoothManager;
			var BTAdapter = bluetoothManager?.Adapter;	

			bool updated, enabled;

			try {
				var bonded = BTAdapter.BondedDevices;
				int count = bonded.Count;		
				BTDevices = new BTDeviceViewModel[count];

				if (count > 0) {	
					// From here count is reused as the write index. After the loop it again equals
					// the number of bonded devices, so the select button below is enabled only
					// when at least one exists.
					count = 0;

					var connectedDevices = new HashSet<string>();;
					foreach (string d in App.ConnectedBluetoothDevices) {
						connectedDevices.Add(d);
					}

					// The setting holds tab-separated addresses, so "A\tB" becomes two entries. A
					// saved address that is no longer bonded gets no entry here and is dropped the
					// next time a selection is saved.
					string[] selectedDevices = string.IsNullOrEmpty(App.Current.Settings.BluetoothDevice) ?
						Array.Empty<string>() : App.Current.Settings.BluetoothDevice.Split('\t');	

					foreach (var d in bonded) {
						BTDevices[count++] = new BTDeviceViewModel {
							DeviceAddress = d.Address,
							DeviceName = d.Name,
							IsConnected = connectedDevices.Contains(d.Address),	
							IsChecked = selectedDevices.Contains(d.Address)						
						};
					}
				}

				// At least one saved device must still be bonded before the auto-start, auto-stop
				// and in-call checkboxes are enabled.
				enabled = BTDevices.Any(d => d.IsChecked);

				if (enabled) {
					DevicesList.Text = string.Join(", ", BTDevices.Where(d => d.IsChecked).Select(d => d.DeviceName));
				} else {
					DevicesList.Text = Resources.GetString(Resource.String.bt_devices_none);					
				}

				SelectDevices.Enabled = count > 0;
				updated = true;

			} catch {
				// After a failure the checkboxes below still show their saved values but stay
				// disabled.
				BTDevices = Array.Empty<BTDeviceViewModel>();
				enabled = false;
				updated = false;
			}

			AutoStartAppEnabled.Checked = App.Current.Settings.BluetoothAutoStartApp;
			AutoStartAppEnabled.Enabled = enabled;
			// App auto-start implies auto-start, so that box shows as checked and is locked while
			// app auto-start is on. When this runs after the handlers are attached (from the
			// permission result), any change to Checked raises their handlers, which write and
			// save the setting.
			AutoStartEnabled.Checked = App.Current.Settings.BluetoothAutoStart || App.Current.Settings.BluetoothAutoStartApp;
			AutoStartEnabled.Enabled = enabled && !App.Current.Settings.BluetoothAutoStartApp;
			AutoStopEnabled.Checked = App.Current.Settings.BluetoothAutoStop;
			AutoStopEnabled.Enabled = enabled;
			HFPModeEnabled.Checked = App.Current.Settings.BluetoothIncallMode;
			HFPModeEnabled.Enabled = enabled;

			return updated;
		}

		// The order matters: find views, load values, build the device list, and only then attach
		// the handlers.
		protected override void OnCreate(Bundle savedInstanceState)
		{	
			base.OnCreate(savedInstanceState);

			// Locate controls ...

			ContentContainer = FindViewById<LinearLayout>(Resource.Id.content_container);
			Channels = FindViewById<Spinner>(Resource.Id.channels);
			ManageVolume = FindViewById<CheckBox>(Resource.Id.manage_volume);
			ChannelVolumeLabel = FindViewById<TextView>(Resource.Id.channel_volume_lbl);
			ChannelVolume = FindViewById<SeekBar>(Resource.Id.channel_volume);
			DevicesList = FindViewById<TextView>(Resource.Id.devices_list);
			SelectDevices = FindViewById<ImageButton>(Resource.Id.btn_select_device);
			AutoStartAppEnabled = FindViewById<CheckBox>(Resource.Id.bt_autostart_app);
			AutoStartEnabled = FindViewById<CheckBox>(Resource.Id.bt_autostart);			
			AutoStopEnabled = FindViewById<CheckBox>(Resource.Id.bt_autostop);
			HFPModeEnabled = FindViewById<CheckBox>(Resource.Id.incall_mode_enabled);			
			HFPSettings = FindViewById<Button>(Resource.Id.btn_incall_settings);			
			HFPSettingsContainer = FindViewById<LinearLayout>(Resource.Id.incall_settings_container);
			MPlayer = FindViewById<CheckBox>(Resource.Id.incall_mplayer);
			WaitSCO = FindViewById<CheckBox>(Resource.Id.incall_sco);
			SpeechSilenceLabel = FindViewById<TextView>(Resource.Id.incall_silence_lbl);
			SpeechSilence = FindViewById<SeekBar>(Resource.Id.incall_silence);

			string[] channels = [
				Resources.GetString(Resource.String.bt_channel_media_first),
				Resources.GetString(Resource.String.bt_channel_media_second),
				Resources.GetString(Resource.String.bt_channel_voice_call),
				Resources.GetString(Resource.String.bt_channel_alarm)
			];

			SelectedChannel = App.Current.Settings.SecondaryAudioChannel;
			Channels.Adapter = new ArrayAdapter<string>(this, Android.Resource.Layout.SimpleSpinnerDropDownItem, channels);
			// This may later raise ItemSelected for the same position, and the guard in
			// OnChannelsItemSelected ignores it.
			Channels.SetSelection(SelectedChannel);

			ManageVolume.Checked = App.Current.Settings.SecondaryChannelManageVolume;
			ChannelVolumeLabel.Text = App.Current.AudioSystem.SecondaryChannelVolume.ToString("P0");
			// The volume is a fraction shown on a 0–100 bar, so 0.35 gives progress 35 and a label
			// of about 35%.
			ChannelVolume.Progress = (int)(App.Current.AudioSystem.SecondaryChannelVolume * 100);			
			ChannelVolume.Enabled = ManageVolume.Checked;

			// Kept disabled until InitDevicesList decides whether any selected device exists.
			AutoStartAppEnabled.Enabled = false;
			AutoStartEnabled.Enabled = false;
			AutoStopEnabled.Enabled = false;
			HFPModeEnabled.Enabled = false;

			// Asked only on API 31 and later, where BLUETOOTH_CONNECT is a runtime permission. If
			// the read failed for another reason while the permission is granted, nothing is
			// requested.
			if (!InitDevicesList() && OperatingSystem.IsAndroidVersionAtLeast(31)) {
				if (ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.BluetoothConnect) != Permission.Granted) {
					ActivityCompat.RequestPermissions(this,
						new[] { Android.Manifest.Permission.BluetoothConnect } , PERMISSIONS_REQUEST_CODE);
				}
			}

			// Incall mode ...

			MPlayer.Checked = App.Current.Settings.BluetoothIncallMusic;
			WaitSCO.Checked = App.Current.Settings.BluetoothIncallWaitSCO;

			SpeechSilenceLabel.Text = App.Current.AudioSystem.Silence.ToString();
			// The bar moves in steps of 10, so a silence of 250 gives progress 25. Integer
			// division truncates, so 255 also gives 25.
			SpeechSilence.Progress = (int)(App.Current.AudioSystem.Silence / 10);		

			// Decorate ..

			Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);			
			ExitEdgeToEdge(Resource.Id.scroll_view);

			// Setup events ...

			var layoutTransition = ContentContainer.LayoutTransition;
			// Animates size changes inside the container, such as when the in-call settings are
			// revealed.
			if (layoutTransition != null) {
				layoutTransition.SetDuration(LayoutTransitionType.Changing, 100);
				layoutTransition.EnableTransitionType(LayoutTransitionType.Changing);
			}

			ManageVolume.CheckedChange += OnManageVolumeCheckedChange;
			ChannelVolume.ProgressChanged += OnChannelVolumeProgressChanged;
			SelectDevices.Click += OnSelectDevicesClick;
			AutoStartAppEnabled.CheckedChange += OnAutoStartAppEnabledCheckedChange;
			AutoStartEnabled.CheckedChange += OnAutoStartEnabledCheckedChange;
			AutoStopEnabled.CheckedChange += OnAutoStopEnabledCheckedChange;
			HFPModeEnabled.CheckedChange += OnHFPModeEnabledCheckedChange;
			MPlayer.CheckedChange += OnMPlayerCheckedChange;
			WaitSCO.CheckedChange += OnWaitSCOCheckedChange;
			HFPSettings.Click += OnHFPSettingsClick;
			SpeechSilence.ProgressChanged += OnSpeechSilenceProgressChanged;
			Channels.ItemSelected += OnChannelsItemSelected;

			// App.Current outlives this activity, so the handler is removed in OnDestroy to stop
			// the app from keeping a reference to a destroyed activity.
			App.Current.LocationServiceStopped += OnLocationServiceStopped;
		}

		protected override void OnPause()
		{
 			base.OnPause();
			// Also catches changes whose handlers do not save, namely the channel volume and
			// speech silence bars.
			App.Current.Settings.SaveBTSettings();
		}

 		protected override void OnDestroy()
 		{
			base.OnDestroy();

			App.Current.LocationServiceStopped -= OnLocationServiceStopped;
 		}

		public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The toolbar up button just closes this screen.
			if (item.ItemId == Android.Resource.Id.Home) {
				Finish();
				return true;
			} else {
				return base.OnOptionsItemSelected(item);
			}
		}

		// The list is rebuilt only when BLUETOOTH_CONNECT comes back granted. A denial leaves the
		// list as it was after the failed read.
		public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
		{
			if (requestCode == PERMISSIONS_REQUEST_CODE) {
				for (int i = 0, n = permissions.Length; i < n; i++) {
					if (permissions[i] == Android.Manifest.Permission.BluetoothConnect && grantResults[i] == Permission.Granted) {
						InitDevicesList();
					}
				}
			}
		}

		private async void OnChannelsItemSelected(object sender, AdapterView.ItemSelectedEventArgs e)
		{
			// Skips events for the channel that is already active, such as the one raised after
			// SetSelection in OnCreate.
			if (SelectedChannel != e.Position) {
				SelectedChannel = e.Position;
				App.Current.Settings.SecondaryAudioChannel = SelectedChannel;
				await App.Current.AudioSystem.SetSecondaryAudioChannel(SelectedChannel);
				App.Current.Settings.SaveBTSettings();
			}
		}

		private void OnManageVolumeCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.SecondaryChannelManageVolume = e.IsChecked;
			// The saved volume is restored before the management flag changes on AudioSystem.
			App.Current.AudioSystem.RestoreSecondaryChannelVolume();
			App.Current.AudioSystem.ManageSecondaryChannelVolume = e.IsChecked;
			ChannelVolume.Enabled = e.IsChecked;
			App.Current.Settings.SaveBTSettings();			
		}

		private void OnChannelVolumeProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
		{
			// Ignores progress set from code. The value is not saved here but in OnPause.
			if (e.FromUser) {
				var perc = e.Progress / 100f;
				App.Current.Settings.SecondaryChannelVolume = perc;				
 				App.Current.AudioSystem.SecondaryChannelVolume = perc;
				ChannelVolumeLabel.Text = perc.ToString("P0");
			}
		}

		void OnSelectDevicesClick(object sender, EventArgs ea)
		{
			// Without the permission, the first click only asks for it. The dialog appears on a
			// later click.
			if (OperatingSystem.IsAndroidVersionAtLeast(31)) {
				if (ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.BluetoothConnect) != Permission.Granted) {
					ActivityCompat.RequestPermissions(this,
						new[] { Android.Manifest.Permission.BluetoothConnect } , PERMISSIONS_REQUEST_CODE);
					return;
				}
			}

			// Receives the chosen addresses and marks each device checked only if its address is
			// among them.
			EventHandler<string[]> selected = (s, e) => {
				for(int i = 0; i < BTDevices.Length; i++) {
					BTDevices[i].IsChecked = e.Contains(BTDevices[i].DeviceAddress);
				}

				if (e.Length > 0) {
					DevicesList.Text = string.Join(", ", BTDevices.Where(d => d.IsChecked).Select(d => d.DeviceName));

					AutoStartAppEnabled.Enabled = true;
					AutoStartEnabled.Enabled = !App.Current.Settings.BluetoothAutoStartApp;
					AutoStopEnabled.Enabled = true;
					HFPModeEnabled.Enabled = true;
					// Hands-free is turned on only when a device is connected and in-call mode is
					// checked.
					App.Current.AudioSystem.SetBluetoothHandsFreeState(
						App.BluetoothDeviceConnected && HFPModeEnabled.Checked, bluetoothA2DP: true);
				} else {
					DevicesList.Text = Resources.GetString(Resource.String.bt_devices_none);

					// Clearing Checked raises each checkbox's handler, which writes false to its
					// setting and saves.
					AutoStartAppEnabled.Checked = false;
					AutoStartAppEnabled.Enabled = false;
					
					AutoStartEnabled.Checked = false;
					AutoStartEnabled.Enabled = false;

					AutoStopEnabled.Checked = false;
					AutoStopEnabled.Enabled = false;

					HFPModeEnabled.Checked = false;
					HFPModeEnabled.Enabled = false;

					App.Current.AudioSystem.SetBluetoothHandsFreeState(false, App.ConnectedBluetoothDevices.Any());
				}

				// Stored tab-joined, the reverse of the split in InitDevicesList.
				App.Current.Settings.BluetoothDevice = string.Join('\t', BTDevices.Where(d => d.IsChecked).Select(d => d.DeviceAddress));
				App.Current.Settings.SaveBTSettings();
			};

			// The dialog gets the same BTDevices array that the callback above updates.
			var selector = new BTDeviceSelector(BTDevices, this, 
				Resource.Layout.a_dlg_bt_device_selector, Resource.Id.devices, Resources.GetString(Resource.String.bt_devices),
				Resources.GetString(Resource.String.bt_devices_title), Resources.GetString(Resource.String.cancel), selected);

			selector.Show();
		}

		// Turning this on forces auto-start on and locks it. Turning it off also unchecks
		// auto-start, whose handler then clears BluetoothAutoStart.
		void OnAutoStartAppEnabledCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothAutoStartApp = e.IsChecked;

			AutoStartEnabled.Checked = e.IsChecked;
			AutoStartEnabled.Enabled = !e.IsChecked;
			
			App.Current.Settings.SaveBTSettings();
		}

		void OnAutoStartEnabledCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothAutoStart = e.IsChecked;			
			App.Current.Settings.SaveBTSettings();
		}

		void OnAutoStopEnabledCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothAutoStop = e.IsChecked;			
			App.Current.Settings.SaveBTSettings();
		}

		void OnHFPModeEnabledCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothIncallMode = e.IsChecked;			
			App.Current.Settings.SaveBTSettings();
			// Applied at once: hands-free is on only while a device is connected and the mode is
			// enabled, and A2DP follows whether any device is connected.
			App.Current.AudioSystem.SetBluetoothHandsFreeState(App.BluetoothDeviceConnected && App.Current.Settings.BluetoothIncallMode,
				bluetoothA2DP: App.ConnectedBluetoothDevices.Any());
		}

		void OnHFPSettingsClick(object sender, EventArgs e)
		{
			// A one-way reveal, since nothing in this class hides the container again.
			HFPSettings.Visibility = ViewStates.Gone;
			HFPSettingsContainer.Visibility = ViewStates.Visible;
		}

		void OnMPlayerCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothIncallMusic = e.IsChecked;			
			App.Current.Settings.SaveBTSettings();
			App.Current.AudioSystem.IncallModeOnlyWithoutMusic = e.IsChecked;
		}

		void OnWaitSCOCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
		{
			App.Current.Settings.BluetoothIncallWaitSCO = e.IsChecked;			
			App.Current.Settings.SaveBTSettings();
			App.Current.AudioSystem.IncallModeWaitSCO = e.IsChecked;
		}

		void OnSpeechSilenceProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
		{
			if (e.FromUser) {
				// Undoes the scaling used in OnCreate, so progress 30 gives 300. It is saved in
				// OnPause.
				var delay = e.Progress * 10;
				SpeechSilenceLabel.Text = delay.ToString();
				App.Current.AudioSystem.Silence = delay;
				App.Current.Settings.VoiceSilence = delay;
			}
		}
	}
}
