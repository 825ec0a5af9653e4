using System.IO.IsolatedStorage;
using Android.Content;
using Android.Locations;
using Android.StandIn;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.Preference;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.International;
using SpeedtrapAlertAndroid.Services;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The settings screen and the screens it opens, the Bluetooth receiver, and the status, about and
/// head-up screens, driven as a user would in the app started the way the host starts it.
/// </summary>
public class SettingsScreensTests : IDisposable
{
    static readonly string[] StoreFilesBefore = StoreFiles();

    readonly List<string> _Log = new();

    public SettingsScreensTests()
    {
        if (Platform.Application is not AppPlus)
        {
            Platform.DataDirectory = Path.Combine(Path.GetTempPath(), "settings-tests-" + Environment.ProcessId);
            Platform.StartApplication();
        }

        Platform.Logged += OnLogged;
    }

    public void Dispose()
    {
        Platform.Logged -= OnLogged;
        for (int i = 0; i < 10 && Platform.CurrentActivity != null; i++)
            Platform.PressBack();
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        foreach (var name in StoreFiles().Except(StoreFilesBefore))
            store.DeleteFile(name);
    }

    static string[] StoreFiles()
    {
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        return store.GetFileNames("*");
    }

    void OnLogged(object sender, string line)
    {
        lock (_Log)
            _Log.Add(line);
    }

    bool Logged(string start) => Logged(l => l.StartsWith(start, StringComparison.Ordinal));

    bool Logged(Func<string, bool> match) => SpinWait.SpinUntil(() => { lock (_Log) return _Log.Any(match); }, 5000);

    static ISharedPreferences Stored => PreferenceManager.GetDefaultSharedPreferences(App.Context);

    static T View<T>(int id) where T : Android.Views.View => (T)Ui.Find(id);

    static string Title(int id) => App.Context.GetString(id);

    /// <summary>The settings screen with the units set to km/h, as the user picks them there.</summary>
    static void OpenSettingsInMetricUnits()
    {
        Platform.Launch(typeof(SettingsActivity));
        Assert.True(Ui.ChoosePreference("Units", "metric"));
    }

    /// <summary>
    /// The location service started as the main screen starts it, and fixes north at 100 km/h one
    /// second apart from a point, each waited for until tracking has taken it.
    /// </summary>
    sealed class Drive : IDisposable
    {
        readonly long _Start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60_000;
        int _Fixes;

        public Drive()
        {
            Platform.GrantedPermissions.Add(Android.Manifest.Permission.AccessFineLocation);
            Platform.RunOnUiThread(() => App.Current.StartLocationService(LaunchMethod.Normal));
            Platform.WaitIdle();
            Assert.True(App.ServiceIsRunning);
        }

        public void To(int fixes)
        {
            for (; _Fixes < fixes; _Fixes++)
            {
                int count = App.Current.TrackingSystem.GeolocatorEventsCount;
                Platform.FeedLocation(new Location(LocationManager.GpsProvider)
                {
                    Latitude = 48 + _Fixes * 100 / 3.6 / 111195,
                    Longitude = 11,
                    Accuracy = 5,
                    Speed = 100 / 3.6f,
                    Bearing = 0,
                    Time = _Start + _Fixes * 1000
                });
                Assert.True(SpinWait.SpinUntil(() => App.Current.TrackingSystem.GeolocatorEventsCount > count, 5000));
            }
            Platform.WaitIdle();
        }

        public void Dispose()
        {
            App.Context.StartService(new Intent(App.Context, typeof(SpeedtrapAlertLocationService)).SetAction(SpeedtrapAlertLocationService.ACTION_STOPFOREGROUND));
            Platform.WaitIdle();
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.AccessFineLocation);
        }
    }

    /// <summary>
    /// A list setting shows its chosen label and is stored and applied (the units also on the
    /// main screen that is open); a switch is applied at once; a nested screen opens and Back
    /// returns; a sub-screen opens by its intent action.
    /// </summary>
    [Fact]
    public void SettingsShowStoreAndApplyTheValuesAndOpenTheirScreens()
    {
        OpenSettingsInMetricUnits();
        Assert.Equal("metric", Stored.GetString("Units", null));
        Assert.Equal("km/h, metres", Ui.Preferences().Single(p => p.Key == "Units").Summary);
        Assert.Equal(UnitsType.Metric, App.Current.RegionSystem.Units);
        // On a phone in the United States, the main screen's gauge shows the new units without a restart.
        using (var phone = new Phone { Locale = "en_US.UTF-8" })
        {
            var output = phone.Run(Phone.FirstRun + "button negative\nfix 52.52 13.398 50 90\nscreen\ndrawer navigation_settings\npref Units = metric\nback\nscreen\n");
            Assert.Contains("gauge DashboardGauge \"mph ", Phone.Step(output, "screen"));
            Assert.Contains("gauge DashboardGauge \"km/h ", Phone.Step(output, "screen", 1));
        }

        bool realtime = App.Current.Settings.UseRealtimeAlerts;
        Assert.True(Ui.TapPreference("AdvancedSettings_Realtime_Use"));
        Assert.Equal(!realtime, App.Current.Settings.UseRealtimeAlerts);
        Assert.Equal(realtime ? 0 : 1, App.Current.TrackingSystem.LoadDynamicDataStatus);
        Assert.True(Ui.TapPreference("AdvancedSettings_Realtime_Use"));
        Assert.Equal(realtime ? 1 : 0, App.Current.TrackingSystem.LoadDynamicDataStatus);

        Assert.True(Ui.TapPreference("AudioSettings_Key"));
        Assert.Contains(Ui.Preferences(), p => p.Key == "Audio_Mute_On_Call");
        Assert.DoesNotContain(Ui.Preferences(), p => p.Key == "Units");
        Assert.Equal("Audio", Platform.RunOnUiThread(() => ((SettingsActivity)Platform.CurrentActivity).SupportActionBar.Title));
        Platform.PressBack();
        Assert.Contains(Ui.Preferences(), p => p.Key == "Units");

        Assert.True(Ui.TapPreference(Title(Resource.String.volume_title)));
        Assert.IsType<VolumeActivity>(Platform.CurrentActivity);
    }

    /// <summary>
    /// The tolerance and average speed screens: what the user sets is shown, goes to the warnings
    /// at once and is stored when the screen is left.
    /// </summary>
    [Fact]
    public void ToleranceAndAverageSpeedScreensSetTheWarnings()
    {
        OpenSettingsInMetricUnits();
        Assert.True(Ui.TapPreference(Title(Resource.String.tolerance_title)));
        Assert.IsType<ToleranceActivity>(Platform.CurrentActivity);
        var radars = View<CheckBox>(Resource.Id.appliesto_radars);
        var zones = View<CheckBox>(Resource.Id.appliesto_avgspeedzones);
        Ui.Slide(View<SeekBar>(Resource.Id.margin1_speed), 10);
        Ui.Slide(View<SeekBar>(Resource.Id.margin2_treshold), 12);
        if (!radars.Checked)
            Ui.Tap(radars);
        if (zones.Checked)
            Ui.Tap(zones);

        Assert.Equal("+5 km/h", View<TextView>(Resource.Id.margin1_speed_value).Text);
        var tolerance = App.Current.WarningSystem.Tolerance;
        Assert.Equal(5, tolerance.GetValue(60, Tolerance.Usage.Radars, UnitsType.Metric));
        Assert.Equal(0, tolerance.GetValue(60, Tolerance.Usage.AvgSpeedCheck, UnitsType.Metric));
        Platform.PressBack();
        Assert.Equal(5f, Stored.GetFloat("Tolerance_Margin1Speed", 0));
        Assert.Equal((int)Tolerance.Usage.Radars, Stored.GetInt("Tolerance_Usage", -1));

        Assert.True(Ui.TapPreference(Title(Resource.String.avgspeed_title)));
        Ui.Tap(View<RadioButton>(Resource.Id.avgspeed_radiogroup_reset));
        Assert.False(View<CheckBox>(Resource.Id.avgspeed_beeper).Enabled);
        Assert.Equal(AvgSpeedSectionProcessing.ResetAverage, App.Current.WarningSystem.SectionsMode);
        Assert.Equal(1, Stored.GetInt("AdvancedSettings_AvgSpeed_Mode", -1));
        Ui.Tap(View<RadioButton>(Resource.Id.avgspeed_radiogroup_full));
        Ui.Tap(View<CheckBox>(Resource.Id.avgspeed_beeper));
        Assert.Equal(AvgSpeedSectionProcessing.ControlAverage, App.Current.WarningSystem.SectionsMode);
        Assert.Equal(View<CheckBox>(Resource.Id.avgspeed_beeper).Checked, App.Current.WarningSystem.SectionBeeper);
        Assert.Equal(App.Current.WarningSystem.SectionBeeper, Stored.GetBoolean("AdvancedSettings_AvgSpeed_Beeper", !App.Current.WarningSystem.SectionBeeper));
    }

    /// <summary>
    /// The volume and beeper screens: speech volume at once, sound volume on leaving; the beeper's
    /// frequency and interval shown and stored, the test beep heard.
    /// </summary>
    [Fact]
    public void VolumeAndBeeperScreensSetTheAudio()
    {
        Platform.Launch(typeof(VolumeActivity));
        Ui.Slide(View<SeekBar>(Resource.Id.speech_bar), 50);
        Ui.Slide(View<SeekBar>(Resource.Id.sound_bar), 40);
        Assert.Equal(0.5f, App.Current.AudioSystem.VoiceVolume);
        Platform.PressBack();
        Assert.Equal(0.4f, App.Current.AudioSystem.SoundVolume);
        Assert.Equal(0.4f, Stored.GetFloat("Audio_Sound_Volume", 0));

        Platform.Launch(typeof(BeeperActivity));
        if (!View<SwitchCompat>(Resource.Id.beeper_enabled).Checked)
            Ui.Tap(View<SwitchCompat>(Resource.Id.beeper_enabled));
        Ui.Slide(View<SeekBar>(Resource.Id.beeper_freq_bar), 18);
        Ui.Slide(View<SeekBar>(Resource.Id.beeper_interval_bar), 3);
        Assert.Equal("2000", View<TextView>(Resource.Id.beeper_freq_label).Text);
        Assert.Equal(5, App.Current.WarningSystem.BeeperInterval);
        Assert.True(Ui.Tap(View<ImageButton>(Resource.Id.beeper_test)));
        Assert.True(Logged("sound: 0.20 s x2"));
        Assert.Equal(2000, App.Current.AudioSystem.BeeperFrequency);
        Platform.PressBack();
        Assert.Equal(2000, Stored.GetInt("Audio_Beeper_Freq", 0));
        Assert.Equal(5, Stored.GetInt("Audio_Beeper_Interval", 0));
    }

    /// <summary>
    /// The user picks the car among the paired devices, turns on auto start and stop and picks the
    /// alarm channel; the car connecting starts the alerts, with the test beep on that channel,
    /// another device doesn't, the car disconnecting stops them.
    /// </summary>
    [Fact]
    public void TheChosenCarStartsAndStopsTheAlerts()
    {
        Platform.PairBluetoothDevice("Headset", "11:22:33:44:55:66");
        Platform.PairBluetoothDevice("Car kit", "AA:BB:CC:00:11:22");
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.BluetoothConnect);
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.AccessFineLocation);
        try
        {
            Platform.Launch(typeof(BTSettingsActivity));
            Assert.True(Ui.Tap(View<ImageButton>(Resource.Id.btn_select_device)));
            var list = View<Android.Views.ViewGroup>(Resource.Id.devices);
            var car = Enumerable.Range(0, list.ChildCount).Select(list.GetChildAt)
                .Single(r => r.FindViewById<TextView>(Resource.Id.bt_product_selector_item_name).Text == "Car kit");
            Ui.Tap(car.FindViewById<CheckBox>(Resource.Id.bt_product_selector_item_checkbox));
            Assert.True(Ui.TapDialogButton(-1));
            Assert.Equal("Car kit", View<TextView>(Resource.Id.devices_list).Text);
            Ui.Tap(View<CheckBox>(Resource.Id.bt_autostart));
            Ui.Tap(View<CheckBox>(Resource.Id.bt_autostop));
            var channels = View<Spinner>(Resource.Id.channels);
            Ui.Select(channels, Enumerable.Range(0, channels.Adapter.Count).Single(i => channels.Adapter.GetItem(i).ToString() == "Alarm"));
            Platform.PressBack();
            Assert.Equal("AA:BB:CC:00:11:22", Stored.GetString("Bluetooth_Device", null));

            Platform.SetBluetoothConnected("11:22:33:44:55:66", true);
            Platform.WaitIdle();
            Assert.False(App.ServiceIsRunning);
            Platform.SetBluetoothConnected("AA:BB:CC:00:11:22", true);
            Platform.WaitIdle();
            Assert.True(App.ServiceIsRunning);
            Assert.True(App.BluetoothDeviceConnected);
            // The test beep plays on the secondary channel picked by its label.
            Platform.Launch(typeof(BeeperActivity));
            Assert.True(Ui.Tap(View<ImageButton>(Resource.Id.beeper_test)));
            Assert.True(Logged(l => l.StartsWith("sound: ") && l.Contains("(Alarm, ")));
            Platform.PressBack();
            Platform.SetBluetoothConnected("AA:BB:CC:00:11:22", false);
            Platform.WaitIdle();
            Assert.False(App.ServiceIsRunning);
        }
        finally
        {
            Platform.SetBluetoothConnected("11:22:33:44:55:66", false);
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.BluetoothConnect);
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.AccessFineLocation);
        }
    }

    /// <summary>
    /// After a few fixes the status screen shows the location events, position and speed, and the
    /// web requests (the realtime feed asked on the first fix), and shares them as text.
    /// </summary>
    [Fact]
    public void StatusShowsTheFixesAndSharesThemAsText()
    {
        using var drive = new Drive();
        Platform.Launch(typeof(StatusActivity));
        drive.To(4);

        Assert.Equal("4", View<TextView>(Resource.Id.events).Text);
        Assert.Equal("11.000000", View<TextView>(Resource.Id.longitude).Text);
        Assert.Equal(App.Current.RegionSystem.ConvertAndFormatSpeed(100), View<TextView>(Resource.Id.speed).Text);
        var web = View<TextView>(Resource.Id.web_stats);
        Assert.True(SpinWait.SpinUntil(() => Platform.RunOnUiThread(() => web.Text).Split(" / ")[0] != "0", 10000));
        // The realtime request has ended (answered or failed) before the text is shared.
        Assert.True(SpinWait.SpinUntil(() => App.Current.CommSystem.ActiveClients.Length == 0, 10000));
        Platform.WaitIdle();
        Assert.True(Platform.SelectOptionsItem(Resource.Id.share_menu));
        var shared = Platform.ExternalRequests.Last().Intent.GetParcelableExtra(Intent.ExtraIntent) as Intent;
        Assert.Equal(Intent.ActionSend, shared.Action);
        Assert.Contains("Location events: 4", shared.GetStringExtra(Intent.ExtraText));
        Assert.Contains("Web: " + web.Text, shared.GetStringExtra(Intent.ExtraText));
    }

    /// <summary>
    /// Version, copyright and the rate button, and the hidden unlock: each tap of the title after
    /// the first fills a mark; the fifth lifts the regional restrictions and stores it.
    /// </summary>
    [Fact]
    public void AboutShowsTheVersionRatesAndUnlocksAfterFiveTaps()
    {
        Platform.Launch(typeof(AboutActivity));
        Assert.Contains(Platform.VersionName, View<TextView>(Resource.Id.vn_number).Text);
        Assert.StartsWith("Copyright", View<TextView>(Resource.Id.copyright).Text);
        Assert.True(Ui.Tap(View<Button>(Resource.Id.rate)));
        Assert.True(Logged("intent: Intent { act=android.intent.action.VIEW dat=https://play.google.com/store/apps/details?id=com.braveria.speedtrapalert"));

        var title = View<TextView>(Resource.Id.title);
        try
        {
            for (int i = 0; i < 3; i++)
                Ui.Tap(title);
            Assert.EndsWith(" \u25FC\u25FC\u25FC\u25FB\u25FB", title.Text);
            Assert.Equal(0, RegionalPreferences.NoRestrictions);
            Ui.Tap(title);
            Ui.Tap(title);
            Assert.Equal(1, RegionalPreferences.NoRestrictions);
            Assert.Equal(1, Stored.GetInt("No_Regional_Restrictions", 0));
            Assert.True(Logged("toast: Unlocked"));
        }
        finally
        {
            RegionalPreferences.NoRestrictions = 0;
            App.Current.Settings.NoRegionalRestrictions = 0;
        }
    }

    /// <summary>
    /// The head-up display is mirrored; after its opening sample it shows the warning of a camera
    /// ahead: pictogram, distance and the camera's limit, and the speed on the gauge.
    /// </summary>
    [Fact]
    public void HeadUpDisplayMirrorsTheSpeedLimitAndCurrentWarning()
    {
        var source = new AlertRulesTests.Database();
        var camera = new Speedtrap { Id = "hud", Latitude = 48.006, Longitude = 11, Source = source, SpeedtrapType = 1, DirType = 1, SpeedLimit = 60 };
        Platform.RunOnUiThread(() => App.Current.DetectionSystem.OnSpeedtrapsLoaded(source, [camera]));
        using var drive = new Drive();
        try
        {
            Platform.Launch(typeof(HUDActivity));
            Assert.Equal(-1f, View<LinearLayout>(Resource.Id.hudContainer).ScaleX);
            Assert.True(Logged("toast: " + Title(Resource.String.HUD_Message)));
            drive.To(4);

            var warning = Assert.Single(App.Current.WarningSystem.Indication);
            Assert.Equal(Android.Views.ViewStates.Visible, View<LinearLayout>(Resource.Id.hudPrimaryAlert).Visibility);
            Assert.Equal(App.Current.RegionSystem.ConvertAndFormatDistance(warning.DistanceToDisplay, true, ' '),
                View<DistanceLabel>(Resource.Id.hudDistance).Text);
            Assert.Equal(warning.SpeedLimit.ToString("F0"), View<SpeedLimitSign>(Resource.Id.hudSpeedLimit).SpeedLimit);
            Assert.Equal(App.Current.TrackingSystem.Speed, 100, 1);
            Assert.False(string.IsNullOrEmpty(View<DashboardGauge>(Resource.Id.hudGauge).Speed));
        }
        finally
        {
            Platform.RunOnUiThread(() => App.Current.DetectionSystem.OnSpeedtrapsLoaded(source, []));
        }
    }
}
