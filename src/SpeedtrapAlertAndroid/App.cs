/*
 * Builds one process-wide object, lazily and under a lock, whose constructor makes the settings,
 * region, alerts, audio, graphics, communication, detection, tracking and warning systems in a
 * fixed order and wires their events. Each event source is hooked up before anything is loaded,
 * and the loading starts at the end of the constructor. StartLocationService makes a location
 * provider and binds the service; OnServiceConnected hands that provider to the service and routes
 * its fixes to tracking, tracking's new locations to detection, and timer ticks to tracking. Radar
 * sources, the realtime source and road networks all feed detection. OnServiceStopped undoes the
 * service hookups, shuts the warnings, removes the overlay windows, sends telemetry and resets
 * tracking. Background and foreground events from the application's monitor switch the warnings'
 * background mode and show or remove the floating widget.
 */
using Android.Appwidget;
using Android.Graphics;
using Android.Net;
using AndroidX.Core.Content;
using AndroidX.Core.Content.PM;
using AndroidX.Preference;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Detection;
using BraveRia.SpeedtrapAlert.Dto;
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using BraveRia.SpeedtrapAlert.RadarSources.Realtime;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Telemetry;
using BraveRia.SpeedtrapAlert.ViewModel;
using BraveRia.Spherical;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.Audio;
using SpeedtrapAlertAndroid.Communication;
using SpeedtrapAlertAndroid.FileRadarSource;
using SpeedtrapAlertAndroid.Graphics;
using SpeedtrapAlertAndroid.International;
using SpeedtrapAlertAndroid.LocationProvider;
using SpeedtrapAlertAndroid.LocationTrackingSystem;
using SpeedtrapAlertAndroid.RoadNetwork;
using SpeedtrapAlertAndroid.Services;
using SpeedtrapAlertAndroid.Settings;
using SpeedtrapAlertAndroid.UIHelpers;
using SpeedtrapAlertAndroid.Warning;
using SpeedtrapAlertAndroid.Widgets;
using BraveRia.SpeedtrapAlert.Warning;

namespace SpeedtrapAlertAndroid
{
    /// <summary>
    /// The app's state for the whole process: it makes the systems once, on first use, and joins them: the
    /// location service's fixes go to tracking, tracking to detection, detection to the warnings; the radar
    /// sources and road networks to detection; the overlay windows and the server posts hang off it.
    /// </summary>
    public class App
    {
        /// <summary>
        /// Regions that drive on the left, where the driver sits on the right.
        /// </summary>
        private static readonly HashSet<string> RightHandDriveRegions = ["GB", "IE", "MT", "CY", "AU", "NZ", "JP", "IN", "ZA", "HK", "SG", "MY", "TH", "ID"];

        /// <summary>
        /// The floating widget's side in dp at the relative size 1.
        /// </summary>
        private const int FloatingWidgetBaseSize = 100;

        /// <summary>
        /// Guards the lazy creation in Current. The constructor runs inside this lock, so every
        /// other caller of Current waits until all settings, lists and pictograms have loaded.
        /// </summary>
        private static readonly object _LockObject = new object();
        /// <summary>
        /// Null until the first read of Current. No shown code ever clears it again.
        /// </summary>
        private static App _Current;

        /// <summary>
        /// One connection serves every bind and unbind. Its ServiceConnected event is subscribed
        /// once, in the constructor.
        /// </summary>
        private readonly LocationServiceConnection _ServiceConnection = new LocationServiceConnection(null);
        /// <summary>
        /// Shared with TrackingSystem as its RealtimeSource. The constructor routes its
        /// communication results to tracking and its loaded speedtraps to detection.
        /// </summary>
        private readonly RealtimeSource _RealtimeSource = new RealtimeSource();
        /// <summary>
        /// Its clock starts when the App is made. Each service connection resets its state again.
        /// </summary>
        private readonly TelemetrySystem _Telemetry = new TelemetrySystem(DateTime.UtcNow);
        /// <summary>
        /// The bound service. It is null before the first connection and again after
        /// OnServiceStopped. OnServiceConnected compares against it, so a second connection from
        /// the same service adds no handlers twice.
        /// </summary>
        private SpeedtrapAlertLocationService _Service;
        /// <summary>
        /// Replaced on every StartLocationService. OnServiceConnected gives it to the service, so
        /// it must exist before the bind completes.
        /// </summary>
        private GenericLocationProvider _LocProvider;
        /// <summary>
        /// Kept only for the Autorun field of the telemetry sent when the service stops.
        /// </summary>
        private LaunchMethod _LaunchMethod;
        private ReportWindow _ReportWindow;
        private FloatingWidget _FloatingWidget;
        /// <summary>
        /// Mirrors the background state so that a service connection can reset telemetry with it.
        /// </summary>
        private bool _InBackground;
        /// <summary>
        /// Set by SuppressFloatingWidget and cleared at the end of every OnBackground, so it covers
        /// exactly one move to the background.
        /// </summary>
        private bool _FloatingWidgetSuppressed;

        public static App Current
        {
            get
            {
                lock (_LockObject)
                {
                    // The first caller makes the App. If the constructor throws, _Current stays
                    // null and the next caller tries again.
                    return _Current ??= new App();
                }
            }
        }

        /// <summary>
        /// The application (AppPlus).
        /// </summary>
        public static Context Context => Android.App.Application.Context;

        /// <summary>
        /// True once the systems exist.
        /// </summary>
        public static bool IsRunning { get; private set; }

        /// <summary>
        /// True while the location service runs in the foreground.
        /// </summary>
        public static bool ServiceIsRunning { get; private set; }

        /// <summary>
        /// The package's long version code, cast to int. It is compared with the saved version at
        /// startup and sent in the user agent.
        /// </summary>
        public static int CurrentVersion => (int)PackageInfoCompat.GetLongVersionCode(Context.PackageManager.GetPackageInfo(Context.PackageName, 0));

        public static int CurrentTheme => Resource.Style.AppTheme;

        public static Typeface NumericFont { get; } = Typeface.Create("sans-serif-condensed", TypefaceStyle.Normal);

        public static Typeface IconFont { get; } = Typeface.Create("sans-serif", TypefaceStyle.Normal);

        /// <summary>
        /// Addresses of the Bluetooth devices connected now, as the connection receiver keeps them.
        /// </summary>
        public static IEnumerable<string> ConnectedBluetoothDevices =>
            (PreferenceManager.GetDefaultSharedPreferences(Context).GetString(AppSettings.PREFERENCES_KEY_BLUETOOTH_CONNECTED_DEVICES, null) ?? "")
                .Split('\t', StringSplitOptions.RemoveEmptyEntries);

        /// <summary>
        /// A device the user chose for the car is connected.
        /// </summary>
        public static bool BluetoothDeviceConnected =>
            ConnectedBluetoothDevices.Intersect((PreferenceManager.GetDefaultSharedPreferences(Context).GetString(AppSettings.PREFERENCES_KEY_BLUETOOTH_DEVICE, null) ?? "").Split('\t')).Any();

        /// <summary>
        /// True when any device address is recorded, not only the device chosen for the car.
        /// </summary>
        public static bool BluetoothA2DPIsActive => ConnectedBluetoothDevices.Any();

        public static bool WiFiConnected()
        {
            // The cast yields null when the service is missing, and the null-conditional chain
            // then ends in false.
            var connectivity = (ConnectivityManager)Context.GetSystemService(Android.Content.Context.ConnectivityService);
            // False when there is no active network or no capabilities. True only when the active
            // network uses Wi-Fi transport.
            return connectivity?.GetNetworkCapabilities(connectivity.ActiveNetwork)?.HasTransport(TransportType.Wifi) == true;
        }

        /// <summary>
        /// Raised last in OnServiceStopped, after all teardown is done, so handlers see the service
        /// as already stopped.
        /// </summary>
        public event EventHandler LocationServiceStopped;

        /// <summary>
        /// Raised with the preference key once a changed setting has been applied.
        /// </summary>
        public event EventHandler<string> SettingsChanged;

        public AppSettings Settings { get; }

        public RegionSystem RegionSystem { get; }

        public AudioSystem AudioSystem { get; }

        public AlertsManager AlertsManager { get; }

        public GraphicSystem GraphicSystem { get; }

        public CommunicationSystem CommSystem { get; }

        public TrackingSystem TrackingSystem { get; }

        public DetectionSystem DetectionSystem { get; }

        public WarningSystem WarningSystem { get; }

        public RadarSourcesManager RadarSourcesManager { get; }

        public RoadNetworkManager<RoadNetworkFile> RoadNetworkManager { get; }

        /// <summary>
        /// The location provider of the last start of the location service, made before the service
        /// connects.
        /// </summary>
        public GenericLocationProvider LocProvider => _LocProvider;

        /// <summary>
        /// The version the settings were saved by; 0 at the first run.
        /// </summary>
        public int PreviousVersion { get; set; }

        /// <summary>
        /// Based on the region code taken from the device at startup, not on where the car
        /// currently is.
        /// </summary>
        public bool RightHandDrive => RightHandDriveRegions.Contains(RegionSystem.Region);

        /// <summary>
        /// Uses the region the provider was started in, if there has been a start. Before any start
        /// it falls back to the device region.
        /// </summary>
        public bool UseRuMirror => (LocProvider?.StartedInRegion ?? RegionSystem.Region) == "RU";

        /// <summary>
        /// The API server (host and port), the setting api_host.
        /// </summary>
        public string APIHost => Context.GetString(Resource.String.api_host);

        /// <summary>
        /// Protected, so outside code gets the instance only through Current. Construction order
        /// matters: settings, then region, then alerts, audio, graphics, communication, detection,
        /// tracking and warnings, because each of these reads the ones made before it.
        /// </summary>
        protected App()
        {
            var context = Context;

            // The application context is stored in the settings, so they can read preferences and
            // resources without an activity.
            Settings = new AppSettings { CurrentContext = context };
            // Maps preference keys to value and label lists read from resource arrays. The
            // floating widget theme and the speedometer theme share one pair of arrays.
            Settings.DialogValues = new Dictionary<string, List<ValueLabelPair>>
            {
                [AppSettings.PREFERENCES_KEY_UNITS] = Settings.CreateValueLabelList(Resource.Array.appSettingsUnitsValues, Resource.Array.appSettingsUnitsLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_POPUPS_SIZE] = Settings.CreateValueLabelList(Resource.Array.appSettingsSpeedEventSizeValues, Resource.Array.appSettingsSpeedEventSizeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_FLOATING_WIDGET_CONTENT] = Settings.CreateValueLabelList(Resource.Array.appSettingsFloatingWidgetContentValues, Resource.Array.appSettingsFloatingWidgetContentLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_FLOATING_WIDGET_SIZE] = Settings.CreateValueLabelList(Resource.Array.appSettingsFloatingWidgetSizeValues, Resource.Array.appSettingsFloatingWidgetSizeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_FLOATING_WIDGET_THEME] = Settings.CreateValueLabelList(Resource.Array.appSettingsSpeedometerTheme, Resource.Array.appSettingsSpeedometerThemeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_SPEEDOMETER_SCALE_RANGE] = Settings.CreateValueLabelList(Resource.Array.appSettingsSpeedometerScaleRangeValues, Resource.Array.appSettingsSpeedometerScaleRangeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_SPEEDOMETER_THEME] = Settings.CreateValueLabelList(Resource.Array.appSettingsSpeedometerTheme, Resource.Array.appSettingsSpeedometerThemeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_MAP_LIGHT_THEME] = Settings.CreateValueLabelList(Resource.Array.appSettingsMapLightThemeValues, Resource.Array.appSettingsMapLightThemeLabels),
                [AppSettings.PREFERENCES_KEY_LOOK_MAP_DARK_THEME] = Settings.CreateValueLabelList(Resource.Array.appSettingsMapDarkThemeValues, Resource.Array.appSettingsMapDarkThemeLabels),
                [AppSettings.PREFERENCES_KEY_LOCATION_PROVIDER] = Settings.CreateValueLabelList(Resource.Array.appSettingsLocationProvider, Resource.Array.appSettingsLocationProviderLabels),
                [AppSettings.PREFERENCES_KEY_AUTORUN_APP] = Settings.CreateValueLabelList(Resource.Array.appSettingsAutorunApp, Resource.Array.appSettingsAutorunAppLabels),
            };

            // Sanitized once here. The result is used for the version upgrade, the defaults,
            // RegionSystem and the choice of regional database below.
            string region = RegionSystemBase.SafeRegionCode(AppSettings.DeviceRegion);
            // Runs before SetDefaultSettings and Load. It returns the version that saved the
            // settings, which is 0 at the first run.
            PreviousVersion = Settings.UpdateNewVersionSettings(CurrentVersion, region);
            Settings.SetDefaultSettings(region);
            // Load comes after the upgrade and the defaults, so the static switches set just below
            // take the loaded values.
            Settings.Load();
            // These static switches are set before any speedtraps load; radar data loading only
            // starts at the end of the constructor.
            RegionalPreferences.NoRestrictions = Settings.NoRegionalRestrictions;
            Speedtrap.UseSchedules = Settings.UseRadarsSchedules;
            Speedtrap.TreatIGO4AsSectionStart = Settings.TreatIGO4AsSectionStart;

            // Units come from the stored integer setting, cast to UnitsType. Labels is a resource
            // string.
            RegionSystem = new RegionSystem
            {
                Region = region,
                Language = RegionSystemBase.SafeLanguageCode(AppSettings.DeviceLanguage),
                Units = (UnitsType)Settings.Units,
                Labels = context.GetString(Resource.String.units_labels)
            };

            // The static type names and labels are set before AlertsManager loads the POI types
            // that use them.
            POIType.POITypeNames = POITypeNames.International;
            POIType.HiddenOnMapLabel = Alert.HiddenOnMapLabel;
            RadarSourceViewModel.DBTypeLabels = context.Resources.GetStringArray(Resource.Array.db_type_labels);
            RoadNetworkFileViewModel.SizeUnits = context.GetString(Resource.String.zipfileopendialog_filesize_cat).Split(',');
            AlertsManager = new AlertsManager { RegionSystem = RegionSystem };
            // POI types are loaded before the alerts list. The audio and graphics setup that
            // follows reads both.
            AlertsManager.LoadPOITypes();
            AlertsManager.LoadAlertsList();

            // SoundEffectsInPool gathers every distinct, non-empty sound named by any alert's
            // first or continued warning, plus the speed-excess sound. For example, two alerts
            // that use the same file and a blank continued sound give one entry.
            AudioSystem = new AudioSystem(context)
            {
                SoundEffectsInTTS = [],
                SoundEffectsInPool = AlertsManager.Alerts.SelectMany(a => new[] { a.FirstWarningSound, a.ContWarningSound })
                    .Append(Settings.MaxSpeedExcessSound).Where(s => !string.IsNullOrEmpty(s)).ToHashSet(),
                GainAudioFocus = Settings.GainAudioFocus,
                VoiceName = Settings.VoiceName,
                Pitch = Settings.VoicePitch,
                Rate = Settings.VoiceRate,
                Silence = Settings.VoiceSilence,
                VoiceVolume = Settings.VoiceVolume,
                SoundVolume = Settings.SoundVolume,
                BeeperEnabled = Settings.BeeperEnabled,
                BeeperFrequency = Settings.BeeperFrequency,
                BeeperVolume = Settings.BeeperVolume,
                UseVoiceChannel = Settings.UseVoiceChannel,
                VoiceChannelVolume = Settings.VoiceChannelVolume,
                SecondaryChannelVolume = Settings.SecondaryChannelVolume,
                ManageSecondaryChannelVolume = Settings.SecondaryChannelManageVolume,
                IncallModeOnlyWithoutMusic = Settings.BluetoothIncallMusic,
                IncallModeWaitSCO = Settings.BluetoothIncallWaitSCO
            };
            // Called after all the properties above are set. The in-call Bluetooth mode is asked
            // for only when the user's car device is connected and the setting is on. The last
            // argument is true when any device is connected.
            AudioSystem.Initialize(Settings.DefaultAudioChannel, Settings.SecondaryAudioChannel, Settings.MuteOnCall,
                BluetoothDeviceConnected && Settings.BluetoothIncallMode, BluetoothA2DPIsActive);

            // Uses the condensed numeric typeface for the digits drawn by the graphics.
            GraphicSystem = new GraphicSystem { Context = context, DigitsFont = NumericFont };
            // Loads pictograms for the union of the icon indexes of the types and of the alerts.
            // Distinct drops repeats; for example, a type and an alert that both use icon 5 load
            // it once.
            GraphicSystem.LoadSpeedtrapsPictograms(AlertsManager.POITypes.Values.Select(t => t.IconIndex)
                .Concat(AlertsManager.Alerts.Select(a => a.IconIndex)).Distinct());
            GraphicSystem.LoadMarkerModifiers();
            GraphicSystem.LoadSpeedtrapSmallIcons();

            // The installation id serves as the API key. The same id is also the author or user in
            // every report and feedback post.
            CommSystem = new CommunicationSystem
            {
                UserAgentFactory = new UserAgentFactory("SpeedtrapAlert", CurrentVersion.ToString()) { Status = 2 * Settings.NoRegionalRestrictions },
                APIKey = Settings.InstallationId.ToString()
            };
            // Static host set before the loop at the end of the constructor can start any radar
            // source fetch.
            RadarSource.APIHost = APIHost;

            // Detection reads alert profiles from AlertsManager to match speedtraps to alerts.
            DetectionSystem = new DetectionSystem(AlertsManager) { UseDatabasePriority = Settings.DatabasePriority };

            // Realtime loads are ready (1) when the user wants realtime alerts; 0 keeps them off.
            TrackingSystem = new TrackingSystem { CommSystem = CommSystem, RealtimeSource = _RealtimeSource, LoadDynamicDataStatus = Settings.UseRealtimeAlerts ? 1 : 0 };
            // The warning system receives every system built so far. Its Voting event turns a like
            // or dislike into feedback sent to the server.
            WarningSystem = new WarningSystem(context, Settings, RegionSystem, AudioSystem, GraphicSystem, AlertsManager, DetectionSystem, TrackingSystem);
            WarningSystem.Voting += OnVoting;
            // Each new location from tracking goes on to detection.
            TrackingSystem.NewLocationReceived += DetectionSystem.OnNewLocationReceived;
            _RealtimeSource.CommunicationCompleted += TrackingSystem.OnRealtimeSourceCommunicationCompleted;
            // Realtime speedtraps and database speedtraps go to the same detection handler.
            _RealtimeSource.SpeedtrapsLoaded += DetectionSystem.OnSpeedtrapsLoaded;

            RadarSourcesManager = new RadarSourcesManager();
            // Subscribed before the list loads and before the loading loop below, so no load
            // finishes unseen.
            RadarSourcesManager.SpeedtrapsLoaded += DetectionSystem.OnSpeedtrapsLoaded;
            RadarSourcesManager.LoadRadarSourcesList();
            // When communication goes idle, the manager is told, through the same idle event that
            // the road network manager also hooks.
            CommSystem.Idle += RadarSourcesManager.OnCommunicationIdle;

            // At the first run in the UK or Australia the regional PocketGPSWorld database is listed, off: the main
            // screen then offers its login (PocketGPSWorldSettings.TryToSetup).
            var pocketGPSWorld = region == "GB" ? RadarSourceType.PocketGPSWorldUK : region == "AU" ? RadarSourceType.PocketGPSWorldAusNz : RadarSourceType.None;
            // Only at the first run, only for GB or AU, and only when that database is not already
            // listed, so it is never added twice.
            if (PreviousVersion == 0 && pocketGPSWorld != RadarSourceType.None && !RadarSourcesManager.Sources.Any(s => s.SourceType == pocketGPSWorld))
            {
                RadarSourcesManager.AddRadarSource(RadarSourcesManager.CreateRadarSource(pocketGPSWorld, false));
            }

            // Strings set before the manager exists, so that messages from its files use these
            // texts.
            RoadNetworkFileViewModel.SizeUnits = context.GetString(Resource.String.size_units).Split(',');
            RoadNetworkFileBase.CancelledByUserMessage = context.GetString(Resource.String.rn_cancelled);
            RoadNetworkFileBase.InvalidFormatMessage = context.GetString(Resource.String.rn_invalid_format);
            RoadNetworkManager = new RoadNetworkManager<RoadNetworkFile>();
            // Subscribed before the list loads and before loading begins at the end of the
            // constructor.
            RoadNetworkManager.DataReady += DetectionSystem.OnRoadNetworkDataReady;
            CommSystem.Idle += RoadNetworkManager.OnCommunicationIdle;
            RoadNetworkManager.LoadRoadNetworksList();

            // Subscribed once. Every later StartLocationService reuses this connection.
            _ServiceConnection.ServiceConnected += OnServiceConnected;
            // Kept so OnConfigChanged can tell whether the locale changed.
            RegionSystem.CurrentConfig = context.Resources.Configuration;
            // Only an AppPlus context gives background and foreground events. Without them,
            // BackgroundMode stays off and no floating widget is shown.
            if (context is AppPlus application)
            {
                application.Monitor.Background += OnBackground;
                application.Monitor.Foreground += OnForeground;
                application.ConfigChanged += OnConfigChanged;
            }

            // Set while still inside Current's lock, just before loading begins.
            IsRunning = true;

            // The databases and road networks the user has switched on: from their caches, or fetched
            // when they have none yet or their update is due.
            foreach (var source in RadarSourcesManager.Sources.Where(s => s.Active))
            {
                // A source whose update is not due loads from its cache on the thread pool. Each
                // iteration captures its own source variable, so every task loads its own source.
                if (!source.UpdateDue)
                {
                    Task.Run(() => RadarSourcesManager.LoadFromBinaryFiles(source));
                }
                else if (source is FileSourceBase fileSource)
                {
                    // A file-based source is added together with the context. Any other due source
                    // is added as a plain client.
                    CommSystem.AddClient(fileSource, context);
                }
                else
                {
                    CommSystem.AddClient(source);
                }
            }

            // ToArray takes the active files now, so changes to the list later do not affect this
            // background load.
            var roadNetworks = RoadNetworkManager.Files.Where(f => f.Active).ToArray();
            Task.Run(() => RoadNetworkManager.LoadFromBinaryFiles(roadNetworks));
        }

        /// <summary>
        /// Starts the location service in the foreground and binds to it; once bound, its fixes feed the
        /// tracking.
        /// </summary>
        public void StartLocationService(LaunchMethod method)
        {
            // ServiceIsRunning becomes true only in OnServiceConnected, not here.
            if (ServiceIsRunning)
            {
                return;
            }

            _LaunchMethod = method;
            if (Context is AppPlus application)
            {
                // Clears the closing flag that the last OnServiceStopped set.
                application.IsClosing = false;
            }

            // A fresh provider, made with the current fused-provider setting, for every start.
            _LocProvider = new GenericLocationProvider(Context, Settings.UseFusedLocationProvider);
            var intent = new Intent(Context, typeof(SpeedtrapAlertLocationService));
            // A copy of the intent carries the start-foreground action. Binding uses the plain
            // intent, and AutoCreate makes the bind create the service if it does not exist.
            ContextCompat.StartForegroundService(Context, new Intent(intent).SetAction(SpeedtrapAlertLocationService.ACTION_STARTFOREGROUND));
            Context.BindService(intent, _ServiceConnection, Bind.AutoCreate);
        }

        private void OnServiceConnected(object sender, ServiceConnectedEventArgs e)
        {
            // The binder gives the service object itself, so its events and methods can be used
            // directly.
            var service = ((LocationServiceBinder)e.Binder).Service;
            if (service == _Service)
            {
                // The same service reconnecting keeps its existing hookups. This avoids double
                // subscriptions that would process each fix twice.
                return;
            }

            _Service = service;
            // Hookups run in order: the stop event, then the provider, then the fix routing to
            // tracking, then updates start, and timer ticks go to tracking.
            service.ServiceStopped += OnServiceStopped;
            service.LocProvider = _LocProvider;
            service.LocProvider.LocationChanged += TrackingSystem.OnLocationChanged;
            service.StartLocationUpdates();
            service.StartTimerUpdates(TrackingSystem.OnNextTimerInterval, null);
            // Set only now, after the fixes flow, so the home-screen widgets drawn next show the
            // running state.
            ServiceIsRunning = true;
            UpdateAppWidgets();

            // Started with no screen shown (from the home-screen widget or the car's Bluetooth): the app runs in the
            // background from the start.
            if (Context is AppPlus application && application.RunningActivities <= 0)
            {
                // OnBackground runs directly because no monitor event will come when the app
                // starts with no screen.
                OnBackground(this, EventArgs.Empty);
            }

            // Reset after the possible OnBackground above, so the telemetry starts with the right
            // background flag.
            _Telemetry.ResetState(DateTime.UtcNow, _InBackground);
            // A run with the service counts towards the rate-the-app prompt.
            Settings.IncrementTicksForRateOnce();
        }

        private void OnServiceStopped(object sender, EventArgs e)
        {
            // The field is cleared first, so the next connection after a restart counts as a new
            // service.
            var service = _Service;
            _Service = null;
            ServiceIsRunning = false;
            UpdateAppWidgets();
            // The unhooking runs only when a service was connected. It reverses each hookup made
            // in OnServiceConnected, then unbinds.
            if (service != null)
            {
                service.ServiceStopped -= OnServiceStopped;
                service.StopTimerUpdates(TrackingSystem.OnNextTimerInterval, null);
                service.LocProvider.LocationChanged -= TrackingSystem.OnLocationChanged;
                Context.UnbindService(_ServiceConnection);
            }

            // The app closes with its service: a Bluetooth auto-start may open it again.
            if (Context is AppPlus application)
            {
                application.IsClosing = true;
            }

            // Warnings stop and the overlay windows close first. Telemetry is then sent while
            // settings and flags still describe the run, and tracking is reset after that.
            WarningSystem.Shutdown();
            ShowReportWindow(false);
            RemoveFloatingWidget();
            SendTelemetry();
            TrackingSystem.ResetState();
            LocationServiceStopped?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Redraws the home-screen widgets: their icon is opaque while the service runs.
        /// </summary>
        private static void UpdateAppWidgets()
        {
            // Updates every widget instance of the provider in one call, with the alpha chosen by
            // ServiceIsRunning.
            var manager = AppWidgetManager.GetInstance(Context);
            var provider = new ComponentName(Context, Java.Lang.Class.FromType(typeof(AppWidget)).Name);
            manager.UpdateAppWidget(provider, AppWidget.BuildRemoteViews(Context, manager.GetAppWidgetIds(provider), ServiceIsRunning ? 0xFF : 0x80));
        }

        public string FormatDialogValue(string key) => Settings.FormatDialogValue(key);

        /// <summary>
        /// Pushes a changed preference, already read into Settings, into the systems that hold it.
        /// </summary>
        public void ApplyNewSettings(string key, AndroidX.Preference.Preference preference, SettingsActivity activity)
        {
            switch (key)
            {
                case AppSettings.PREFERENCES_KEY_UNITS:
                    // The region's units change first, then each tracking view model is told to
                    // reformat. View models that are not TrackingSystemViewModelBase are skipped.
                    RegionSystem.Units = (UnitsType)Settings.Units;
                    TrackingSystem.IterateViewModels(vm => (vm as TrackingSystemViewModelBase)?.ChangeUnits());
                    break;
                case AppSettings.PREFERENCES_KEY_AUDIO_GAIN_FOCUS:
                    AudioSystem.GainAudioFocus = Settings.GainAudioFocus;
                    break;
                case AppSettings.PREFERENCES_KEY_AUDIO_MUTE_ON_CALL:
                    AudioSystem.SetMuteOnCall(Settings.MuteOnCall);
                    break;
                case AppSettings.PREFERENCES_KEY_REALTIME_USE:
                    // Changes the status only when it holds the opposite value. Turning on moves 0
                    // to 1, turning off moves 1 to 0. Any other value stays as it is.
                    Interlocked.CompareExchange(ref TrackingSystem.LoadDynamicDataStatus, Settings.UseRealtimeAlerts ? 1 : 0, Settings.UseRealtimeAlerts ? 0 : 1);
                    break;
            }

            // Raised for every key, including keys with no case above.
            SettingsChanged?.Invoke(this, key);
        }

        /// <summary>
        /// Shows the report window over other apps, or hides it; false when it can't be shown (no
        /// permission to draw over other apps).
        /// </summary>
        public bool ShowReportWindow(bool show)
        {
            // Any open window is removed first, so showing again replaces it. Hiding always
            // returns true.
            _ReportWindow?.RemoveWindow();
            _ReportWindow = null;
            if (!show)
            {
                return true;
            }

            // Offers only types allowed as realtime and not disabled, in the region's sort order.
            // Each type is paired with its marker icon.
            var codes = AlertsManager.POITypes.Values.Where(t => t.AllowedAsRealtime && !t.Disabled).Select(t => t.Code).ToList();
            RegionalPreferences.SortPOIForReport(codes, RegionSystem.Region);
            var items = codes.Select(c => new POIToReport(GraphicSystem.SpeedtrapMarkerIcons[AlertsManager.POITypes[c].IconIndex], AlertsManager.POITypes[c])).ToArray();
            // The window gets the last fix, the way's speed limit and the region's auto-send
            // choice. Create returns null when it cannot draw.
            _ReportWindow = ReportWindow.Create(Resource.Layout.window_report, Context, items, TrackingSystem.LastGPSLocation,
                DetectionSystem.WayMaxSpeed, RegionalPreferences.AutoSendReport(RegionSystem.Region));
            if (_ReportWindow == null)
            {
                return false;
            }

            _ReportWindow.ReportPost += OnReportPost;
            // Cancelling closes the window through the same path as hiding it.
            _ReportWindow.ReportCancelled += (s, e) => ShowReportWindow(false);
            return true;
        }

        private void OnReportPost(object sender, RealtimeReportPostEventArgs e)
        {
            // The window closes before the post is queued.
            ShowReportWindow(false);
            var report = new PostRealtime
            {
                SpeedtrapType = e.POITypeCode,
                Longitude = e.Location.Longitude(),
                Latitude = e.Location.Latitude(),
                Speed = e.Location.KalmanSpeed,
                Direction = e.Location.BearingDegrees,
                DirType = e.DirectionType,
                SpeedLimit = e.SpeedLimit,
                Region = RegionSystem.Region,
                Author = Settings.InstallationId.ToString()
            };
            // Queued as an authenticated client of the realtime report type.
            Post("/v1/poi/realtime", report.Serialize(), CommunicationClientType.ReportRealtimePOI);
        }

        /// <summary>
        /// Opens the system screen where the user lets the app draw over other apps.
        /// </summary>
        public void ShowPopupPermissions(Android.App.Activity activity)
        {
            // The package URI opens the overlay permission page for this app itself.
            activity.StartActivity(new Intent(Android.Provider.Settings.ActionManageOverlayPermission, Android.Net.Uri.Parse("package:" + activity.PackageName)));
        }

        /// <summary>
        /// The next time the app goes to the background (a picker opens over it), no floating widget shows.
        /// </summary>
        public void SuppressFloatingWidget()
        {
            // Cleared again at the end of the next OnBackground.
            _FloatingWidgetSuppressed = true;
        }

        public void SendSpeedtrapFeedback(Speedtrap speedtrap, SpeedtrapFeedbackType type, SpeedtrapFeedbackMethod method, string text)
        {
            // Without a fix, the post uses the speedtrap's own coordinates and a speed and
            // direction of 0. Database is 0 when the speedtrap has no source.
            var location = TrackingSystem.LastGPSLocation;
            var feedback = new PostFeedback
            {
                SpeedtrapId = speedtrap.Id,
                SpeedtrapType = speedtrap.SpeedtrapType,
                Database = (int)(speedtrap.Source?.SourceType ?? 0),
                Method = method,
                Type = type,
                Comments = text,
                Longitude = location?.Longitude() ?? speedtrap.Longitude,
                Latitude = location?.Latitude() ?? speedtrap.Latitude,
                Speed = location?.KalmanSpeed ?? 0,
                Direction = location?.BearingDegrees ?? 0,
                User = Settings.InstallationId.ToString()
            };
            Post("/v1/poi/feedback", feedback.Serialize(), CommunicationClientType.POIFeedback);
        }

        private void Post(string path, string json, CommunicationClientType clientType)
        {
            // Each post is a new client, with an https URL built from APIHost and the path.
            CommSystem.AddClient(new SimpleCommClient
            {
                Method = HttpMethod.Post,
                AuthRequired = true,
                CommClientType = clientType,
                RequestData = json,
                Url = "https://" + APIHost + path
            });
        }

        /// <summary>
        /// A like or dislike in the vote window after a speedtrap was passed.
        /// </summary>
        private void OnVoting(object sender, SpeedtrapVotingEventArgs e)
        {
            // A like becomes Confirmed; anything else becomes NotHere. No text is sent.
            SendSpeedtrapFeedback(e.Speedtrap, e.EventType == SpeedtrapVotingEvent.Like ? SpeedtrapFeedbackType.Confirmed : SpeedtrapFeedbackType.NotHere,
                SpeedtrapFeedbackMethod.Alert, null);
        }

        /// <summary>
        /// The device's language changed: the texts follow it.
        /// </summary>
        private void OnConfigChanged(object sender, Android.Content.Res.Configuration e)
        {
            // The language is read again only when the locale actually changed.
            if (RegionSystem.LocaleChanged(e))
            {
                RegionSystem.Language = RegionSystemBase.SafeLanguageCode(AppSettings.DeviceLanguage);
            }

            // Stored for the next LocaleChanged comparison.
            RegionSystem.CurrentConfig = e;

            // The screen turned: the floating widget goes to the place kept for the new orientation.
            _FloatingWidget?.AdjustScreenOrientation(e.Orientation == Android.Content.Res.Orientation.Portrait);
        }

        private void OnBackground(object sender, EventArgs e)
        {
            // The background state and telemetry are updated even when no widget appears.
            _InBackground = true;
            _Telemetry.StartBackground();
            WarningSystem.BackgroundMode = true;
            // A widget is shown only with the service running, the setting on and no suppression
            // pending.
            if (ServiceIsRunning && Settings.UseFloatingWidget && !_FloatingWidgetSuppressed)
            {
                // Scales the base side; for example, a relative size of 1.5 gives (int)(100 × 1.5)
                // = 150 dp.
                int size = (int)(FloatingWidgetBaseSize * Settings.FloatingWidgetSize);
                // Any content value that is not listed gives the logo widget.
                _FloatingWidget = (FloatingWidgetType)Settings.FloatingWidgetContent switch
                {
                    FloatingWidgetType.Gauge => FloatingWidget.CreateGauge(Resource.Layout.window_floating_gauge, Context, TrackingSystem, WarningSystem, RegionSystem, size),
                    FloatingWidgetType.Speed => FloatingWidget.CreateSpeedometer(Resource.Layout.window_floating_speedometer, Context, TrackingSystem, WarningSystem, RegionSystem, size),
                    FloatingWidgetType.Average => FloatingWidget.CreateAveragemeter(Resource.Layout.window_floating_averagemeter, Context, TrackingSystem, WarningSystem, RegionSystem, size),
                    _ => FloatingWidget.CreateLogo(Resource.Layout.window_floating_logo, Context, size)
                };
                // The create methods can return null. In that case no settings are applied and no
                // events are hooked.
                if (_FloatingWidget != null)
                {
                    int theme = Settings.FloatingWidgetTheme;
                    // The first flag is true for theme 1, or for theme 2 when it is not daytime.
                    // The second flag is true only for theme 2.
                    _FloatingWidget.ApplySettings(theme == 1 || (theme == 2 && !TrackingSystem.DayTime), theme == 2, RegionSystem.SpeedUnits,
                        Context.GetString(Resource.String.dashboard_average_label), Settings.SpeedometerScaleShow, Settings.SpeedometerScaleRangeValue);
                    _FloatingWidget.ActionLightLayoutId = Resource.Layout.window_floating_action_light;
                    _FloatingWidget.ActionDarkLayoutId = Resource.Layout.window_floating_action_dark;
                    // A click and the return action both open the main screen.
                    _FloatingWidget.Click += OnFloatingWidgetReturnToMap;
                    _FloatingWidget.ReturnToMap += OnFloatingWidgetReturnToMap;
                    _FloatingWidget.StopService += OnFloatingWidgetStopService;
                }
            }

            // Cleared on every move to the background, whether or not a widget was shown.
            _FloatingWidgetSuppressed = false;
        }

        private void OnForeground(object sender, EventArgs e)
        {
            _InBackground = false;
            _Telemetry.StopBackground();
            WarningSystem.BackgroundMode = false;
            // Going back to the foreground always removes the floating widget.
            RemoveFloatingWidget();
        }

        private void RemoveFloatingWidget()
        {
            _FloatingWidget?.RemoveWidget();
            _FloatingWidget = null;
        }

        private void OnFloatingWidgetReturnToMap(object sender, EventArgs e)
        {
            // Opens the main screen as the launcher would.
            var intent = new Intent(Context, typeof(MainActivity)).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            // Needed because the activity is started from the application context, not from an
            // activity.
            intent.AddFlags(ActivityFlags.NewTask);
            Context.StartActivity(intent);
        }

        private void OnFloatingWidgetStopService(object sender, EventArgs e)
        {
            // Asks the service to stop by sending the stop action.
            Context.StartService(new Intent(Context, typeof(SpeedtrapAlertLocationService)).SetAction(SpeedtrapAlertLocationService.ACTION_STOPFOREGROUND));
        }

        private void SendTelemetry()
        {
            // Nothing is sent when telemetry says it cannot send.
            if (!_Telemetry.CanSend)
            {
                return;
            }

            // Autorun is the launch method of the last start, cast to int. RoadNetwork is true
            // when any road network file is active.
            _Telemetry.Send(new PostTelemetry
            {
                Region = RegionSystem.Region,
                ViewMode = Settings.DashboardMode ? "dashboard" : "map",
                Background = _Telemetry.InBackground,
                RoadNetwork = RoadNetworkManager.Files.Any(f => f.Active),
                Bluetooth = BluetoothDeviceConnected,
                Screen = Settings.ScreenKeepOn,
                Music = AudioSystem.AudioManager.IsMusicActive,
                BTIncall = Settings.BluetoothIncallMode,
                BTAutomation = Settings.BluetoothAutoStart,
                Autorun = (int)_LaunchMethod,
                NonProprietaryDb = RadarSourcesManager.NonProprietaryDatabases.Any()
            }, CommSystem, APIHost);
        }
    }
}
