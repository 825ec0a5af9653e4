/*
 * Hosts the app's main screen. At startup it shows a location or Bluetooth permission screen when
 * one is needed, and otherwise builds either a speedometer dashboard layout or a map layout in the
 * same coordinator, which the user can swap at runtime. Once the main UI exists, it subscribes to
 * the shared tracking, detection, warning, graphics and settings objects under App.Current and
 * turns their events into gauge values, speed-limit sign state, map overlays, screen brightness
 * and navigation-header counters. ActivityMode records which stage is active and decides which
 * lifecycle callbacks do any work, and OnDestroy removes the subscriptions that CreateMainUI
 * added. The toolbar shows and hides through an atomic state machine that layout-transition
 * callbacks complete, and map gestures, zoom buttons and the drawer all feed into it.
 */
using System;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net;
using Android.OS;
using AndroidX.AppCompat.App;
using Android.Views;
using Android.Widget;
using AndroidX.CoordinatorLayout.Widget;
using AndroidX.Core.App;
using Google.Android.Material.FloatingActionButton;
using Google.Android.Material.Navigation;
using AndroidX.DrawerLayout.Widget;
using SpeedtrapAlertAndroid.CustomViews;
using BraveRia.SpeedtrapAlert;
using SpeedtrapAlertAndroid.ViewModel;
using BraveRia.SpeedtrapAlert.ViewModel;
using SpeedtrapAlertAndroid.Display;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.Dto;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Speedtraps;
using SpeedtrapAlertAndroid.FileRadarSource;
using Google.Android.Material.Snackbar;
using System.IO;
using Android.Runtime;
using SpeedtrapAlertAndroid.UIHelpers;
using SpeedtrapAlertAndroid.Graphics;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using System.Collections.Generic;
using Android.Graphics;
using SpeedtrapAlertAndroid.Map;
using AndroidX.Fragment.App;
using System.Threading.Tasks;
using SpeedtrapAlertAndroid.International;
using System.Linq;
using BraveRia.Spherical;
using Android.Animation;
using BraveRia.SpeedtrapAlert.POI;
using System.Threading;
using AndroidX.Core.Content;
using AndroidX.Core.View;
using System.ComponentModel;
using Android.Preferences;
using BraveRia.SpeedtrapAlert.Warning;
using BraveRia.RoadNetwork;
using Android.Util;
using Google.Android.Material.Progressindicator;
using Android.Text;
using Android.Text.Method;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using Uri = Android.Net.Uri;
using Orientation = Android.Content.Res.Orientation;

namespace SpeedtrapAlertAndroid.Activities
{
    /// <summary>
    /// ConfigurationChanges makes orientation and screen-size changes reach OnConfigurationChanged
    /// instead of recreating the activity, so the map, its fragment and all event subscriptions
    /// survive rotation. SingleTop sends repeat launches to OnNewIntent. The intent filter lets
    /// VIEW intents with the declared custom scheme and host open this activity.
    /// </summary>
    [Activity(Label = "@string/app_name", Icon = "@drawable/Icon", Theme = "@style/splashScreenTheme",
                LaunchMode = LaunchMode.SingleTop, MainLauncher = true, 
                ConfigurationChanges = ConfigChanges.Orientation | ConfigChanges.ScreenLayout | ConfigChanges.ScreenSize)]
    [IntentFilter(new[] { "android.intent.action.VIEW" }, Categories = new[] { "android.intent.category.DEFAULT", "android.intent.category.BROWSABLE" }, 
            DataScheme = "sta", DataHost = "mobileauth")]
    public class MainActivity : AppCompatActivity, IOnMapReadyCallback
    {
        // Every runtime permission request from this activity uses this one code.
        // OnRequestPermissionsResult therefore tells the requests apart by the permission name in
        // each result, not by the code.
        private const int PERMISSIONS_REQUEST_CODE = 2000;
        private DrawerLayout Drawer;
        private NavigationView Navigation;
        private View NavigationHeader;
        private AndroidX.AppCompat.Widget.Toolbar Toolbar;
        private CoordinatorLayout Coordinator;
        private FrameLayout ContentFrame;
        private LinearLayout FabPanel;
        private FloatingActionButton Fab;
        private DashboardGauge DashboardGauge;
        private SpeedLimitSign SpeedLimit;
        private LayoutTransition ContentTransition;
        private IMenu OptionsMenu;
        private Button AllowLocationButton, AllowBluetoothButton, SkipBluetoothButton;
        private FrameLayout MapFrame;
        private LinearLayout ZoomPanel;
        private ImageButton TrackMeButton;
        private ImageButton ZoomPlusButton;
        private ImageButton ZoomMinusButton;
        private RadioWaves RadioWaves;
        private MapCenterCross MapCenterCross;

        // Stage flag. It starts at 0. OnCreate sets the sign bit plus bit 0 (location missing)
        // and/or bit 1 (Bluetooth missing), which makes the value negative. CreateMainUI sets it
        // to 1. OnResume checks for a value of at least 0, while OnPause, OnDestroy and
        // OnConfigurationChanged need a value above 0, so only the last three are limited to a
        // built main UI.
        private int ActivityMode;

        // True while the dashboard layout is inflated and false while the map layout is.
        // SwitchMode and OnPause write it to settings, and CreateMainUI reads it back on the next
        // start.
        private bool DashboardMode;
        // Speedtrap markers and speed-limit icons are built once, before the first map layout
        // needs them. A GraphicSystemChange.All event sets the flag too, so a rebuild done
        // elsewhere is not repeated.
        private bool GraphicsReady;

        // Created lazily in the first OnMapReady. They are kept in fields, so switching to the
        // dashboard and back reuses the same descriptors instead of loading the drawables again.
        private BitmapDescriptor MapCursorIcon, MapPositionIcon;
        private MapHelper MapHelper;
        // The speedtrap whose RadioWaves overlay is on screen. Setting it to null while an overlay
        // exists makes the next map-visualization event treat its speedtrap as new, so the overlay
        // is rebuilt at a fresh screen position.
        private Speedtrap AnimatedSpeedtrap;

        // Toolbar animation phases. ReadyToHide means a delayed hide is waiting. Hiding and
        // Showing mean the action bar has been told to animate and the layout transition has not
        // finished yet. Undefined means nothing is pending.
        private enum ToolbarShowHideState : int
        {
            Undefined = 0,
            ReadyToHide = 1,
            Hiding = 2,
            Showing = 3,
        }

        // Kept as an int, not as the enum, so that Interlocked.CompareExchange can move it between
        // states. ShowToolbar and HideToolbar only start from Undefined, and
        // OnContentTransitionEnd returns Hiding and Showing to Undefined.
        private int ToolbarShowingState = (int)ToolbarShowHideState.Undefined;
        // Exists only while HideToolbar is waiting for its delay. CancelToolbarHiding cancels it,
        // and HideToolbar's finally block clears and disposes it.
        private CancellationTokenSource ToolbarCancellationToken;

        private bool LocationPermissionGranted;
        // Counts brightness events while driving above 40. The counter rises to 5 and falls back
        // to 0, which delays dimming and restoring so that short speed changes do not toggle the
        // screen.
        private int _BrightnessCounter;
        private TrackingSystemViewModel TrackingSysViewModel;
        private DetectionSystemViewModel DetectionSysViewModel;

        // Cleared while the toolbar is shown so that WarningSystem_Visualization leaves the screen
        // brightness alone while the user is working with the UI. It is set again when the toolbar
        // hides.
        private bool ManageBrightness = true;
        // Whether the window is tall enough for the zoom buttons. It is recalculated in SwitchMode
        // and OnConfigurationChanged from height thresholds of 470 dp in portrait and 320 dp in
        // landscape.
        private bool DisplayZoomPanel = true;
        // Last orientation that AdjustOrientation laid out, or -1. SwitchMode resets it to -1 so
        // that freshly inflated views always get their orientation-specific layout parameters.
        private int _Orientation = -1;

        private int GetActionBarSize()
        {
            return Resources.GetDimensionPixelSize(Resource.Dimension.abc_action_bar_default_height_material);
        }

        // Starts the show animation only from Undefined. It returns true if it did, and false
        // while any other transition or a pending hide owns the toolbar. OnContentTransitionEnd
        // completes the state change when the layout animation ends.
        private bool ShowToolbar()
        {
            bool result = false;

            // The compare-exchange claims the toolbar atomically. If HideToolbar or a running
            // animation already moved the state away from Undefined, nothing here runs.
            if (Interlocked.CompareExchange(ref ToolbarShowingState, (int)ToolbarShowHideState.Showing, (int)ToolbarShowHideState.Undefined) == (int)ToolbarShowHideState.Undefined)
            {
                // Below API 35 the status bar gets the primary_dark colour with its alpha dropped.
                // Masking the RGB bytes and rebuilding with Rgb makes it opaque, so a colour of
                // 0x80123456 becomes the opaque 0xFF123456.
                if ((int)Build.VERSION.SdkInt < 35)
                {
                    int prevColor = ContextCompat.GetColor(this, Resource.Color.primary_dark);
                    Window.SetStatusBarColor(Android.Graphics.Color.Rgb((prevColor & 0xff0000) >> 16, (prevColor & 0xff00) >> 8, prevColor & 0xff));
                }
                else
                {
                    SetSystemStatusBarDark(true);
                }

                SupportActionBar.Show();
                // Brightness management stops while the toolbar is visible. Any brightness
                // override that is active (a value of 0 or more) is reset to the system default so
                // the user can read the controls.
                ManageBrightness = false;

                WindowManagerLayoutParams layout = Window.Attributes;
                if (layout.ScreenBrightness >= 0F)
                {
                    layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
                    Window.Attributes = layout;
                }

                result = true;
            }

            return result;
        }

        // Moves Undefined to ReadyToHide, optionally waits, then moves to Hiding and hides the
        // action bar. Callers do not await the returned task. A delay of 0 hides at once without
        // creating a token.
        private async Task HideToolbar(int delay)
        {
            // Only an idle toolbar can be scheduled for hiding. A second call while one delay is
            // already pending does nothing, so the first schedule stays in force.
            if (Interlocked.CompareExchange(ref ToolbarShowingState, (int)ToolbarShowHideState.ReadyToHide, (int)ToolbarShowHideState.Undefined) == (int)ToolbarShowHideState.Undefined)
            {
                if (delay > 0)                
                {
                    ToolbarCancellationToken = new CancellationTokenSource();
                    try
                    {
                        // CancelToolbarHiding cancels this token after it has already reset the
                        // state to Undefined. The cancellation exception is swallowed by the empty
                        // catch, and the hide steps after the await are skipped.
                        await Task.Delay(delay, ToolbarCancellationToken.Token);                    

                        ToolbarShowingState = (int)ToolbarShowHideState.Hiding;
                        SupportActionBar.Hide();
                        ManageBrightness = true;
                    }
                    catch { }
                    finally
                    {
                        // Swapping the field to null before disposing means the source is disposed
                        // exactly once. Later CancelToolbarHiding calls then find null and do not
                        // touch a disposed source.
                        Interlocked.Exchange(ref ToolbarCancellationToken, null)?.Dispose();
                    }
                }
                else
                {
                    // The immediate path sets Hiding directly. It is used by taps on the map or
                    // dashboard when no delayed hide was pending.
                    ToolbarShowingState = (int)ToolbarShowHideState.Hiding;
                    SupportActionBar.Hide();
                    ManageBrightness = true;
                }
            }
        }

        // Cancels a delayed hide only while it is still waiting. It returns true in that case, and
        // the tap handlers use that result to decide whether to hide the toolbar at once instead.
        private bool CancelToolbarHiding()
        {
            bool result = false;

            // Only ReadyToHide can be cancelled. Once the state is Hiding, the animation has
            // started and this returns false.
            if (Interlocked.CompareExchange(ref ToolbarShowingState, (int)ToolbarShowHideState.Undefined, (int)ToolbarShowHideState.ReadyToHide) == (int)ToolbarShowHideState.ReadyToHide)
            {
                ToolbarCancellationToken?.Cancel();
                result = true;
            }

            return result;
        }

        // Re-lays out the FAB panel and the track-me button only when the orientation actually
        // changes. The zoom panel visibility is recomputed on every call because DisplayZoomPanel
        // and the track-me button visibility can change without a rotation.
        private void AdjustOrientation(Orientation orientation)
        {
            // The orientation is cached as an int so that -1 can mean "never laid out". Any real
            // orientation value then differs from -1 and forces the layout.
            if (_Orientation != (int)orientation)
            {
                _Orientation = (int)orientation;

                int spacing = Resources.GetDimensionPixelSize(Resource.Dimension.spacing);
                if (orientation == Orientation.Portrait)
                {
                    // In dashboard mode the dashboard layout keeps its own arrangement.
                    // TrackMeButton is null there, so this block must not run.
                    if (!DashboardMode)
                    {
                        // In portrait the buttons stack vertically at the bottom right, lifted by
                        // one spacing unit, and the track-me button is separated by a left margin.
                        FabPanel.Orientation = global::Android.Widget.Orientation.Vertical;

                        FrameLayout.LayoutParams FbpLayout = new FrameLayout.LayoutParams(
                                                        FrameLayout.LayoutParams.WrapContent, FrameLayout.LayoutParams.WrapContent);
                        FbpLayout.Gravity = GravityFlags.Right | GravityFlags.Bottom;
                        FbpLayout.SetMargins(0, 0, 0, spacing);
                        FabPanel.LayoutParameters = FbpLayout;

                        LinearLayout.LayoutParams TmbLayout = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                        TmbLayout.SetMargins(spacing, 0, 0, 0);
                        TrackMeButton.LayoutParameters = TmbLayout;
                    }
                }
                else if (orientation == Orientation.Landscape || orientation == Orientation.Square)
                {
                    if (!DashboardMode)
                    {
                        // In landscape or square windows the panel runs horizontally with no
                        // bottom margin, and the track-me button gets a top margin instead of a
                        // left one.
                        FabPanel.Orientation = Android.Widget.Orientation.Horizontal;

                        FrameLayout.LayoutParams FbpLayout = new FrameLayout.LayoutParams(
                                                        FrameLayout.LayoutParams.WrapContent, FrameLayout.LayoutParams.WrapContent);
                        FbpLayout.Gravity = GravityFlags.Right | GravityFlags.Bottom;
                        FbpLayout.SetMargins(0, 0, 0, 0);
                        FabPanel.LayoutParameters = FbpLayout;

                        LinearLayout.LayoutParams TmbLayout = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent);
                        TmbLayout.SetMargins(0, spacing, 0, 0);
                        TrackMeButton.LayoutParameters = TmbLayout;
                    }
                }

                // The overlay's screen position was computed for the old layout. Forgetting its
                // speedtrap makes the next map-visualization event recreate the overlay at the new
                // coordinates.
                if (RadioWaves != null)
                {
                    AnimatedSpeedtrap = null;
                }
            }

            if (ZoomPanel != null && TrackMeButton != null)
            {
                // Zoom buttons appear only when the window is tall enough and the track-me button
                // is visible. The track-me button is Invisible while the toolbar is hidden, so the
                // zoom panel hides along with the toolbar.
                ZoomPanel.Visibility = DisplayZoomPanel && TrackMeButton.Visibility == ViewStates.Visible ? ViewStates.Visible : ViewStates.Gone;
            }
        }

        // Disables a drawer item together with its checkbox action view. A disabled icon's alpha
        // drops to 64 of 255, about a quarter of full opacity. Items without a checkbox only
        // change their enabled state.
        private static void SetNavMenuItemEnabled(IMenuItem menuitem, bool enabled)
        {
            menuitem.SetEnabled(enabled);
            if (menuitem.ActionView is CheckBox cbx)
            {
                cbx.Enabled = enabled;
                menuitem.Icon?.SetAlpha(enabled ? 255 : 64);
            }
        }

        // Only acts on API 35 and later, where the bar colour is no longer set directly. True
        // clears the LightStatusBars bit and false sets it, and the mask limits the change to that
        // one bit.
        private void SetSystemStatusBarDark(bool dark)
        {
            if ((int)Build.VERSION.SdkInt >= 35)
            {
                Window.InsetsController?.SetSystemBarsAppearance(dark ? 0 : (int)WindowInsetsControllerAppearance.LightStatusBars, (int)WindowInsetsControllerAppearance.LightStatusBars);
            }
        }

        // Replaces whatever content is inside the coordinator with the location permission layout.
        // The button's Click handler is removed again in CreateMainUI once the main UI is built.
        private void ShowLocationPermissionsRequest()
        {
            if (ContentFrame != null)
            {
                Coordinator.RemoveView(ContentFrame);
            }

            // Inflating with the coordinator as root attaches the new layout to it, so the content
            // frame is then looked up in the coordinator.
            LayoutInflater.From(this).Inflate(Resource.Layout.app_bar_permissions0, Coordinator);
            ContentFrame = Coordinator.FindViewById<FrameLayout>(Resource.Id.app_bar_content);

            AllowLocationButton = ContentFrame.FindViewById<Button>(Resource.Id.button);
            AllowLocationButton.Click += AllowLocationButton_Click;
        }

        // Same replacement as the location screen, with two buttons. Allow requests
        // BLUETOOTH_CONNECT, and Skip goes straight to the main UI without the permission.
        private void ShowBluetoothPermissionsRequest()
        {
            if (ContentFrame != null)
            {
                Coordinator.RemoveView(ContentFrame);
            }

            LayoutInflater.From(this).Inflate(Resource.Layout.app_bar_permissions2, Coordinator);
            ContentFrame = Coordinator.FindViewById<FrameLayout>(Resource.Id.app_bar_content);

            AllowBluetoothButton = ContentFrame.FindViewById<Button>(Resource.Id.button);
            AllowBluetoothButton.Click += AllowBluetooth_Click;

            SkipBluetoothButton = ContentFrame.FindViewById<Button>(Resource.Id.button2);
            SkipBluetoothButton.Click += SkipBluetooth_Click;
        }

        // Shown on first run when no databases exist. It offers to pick a local file as a radar
        // source, asking for storage read permission first if it is missing. The message text
        // comes from RegionalTexts for the current region and language.
        private void ShowDBHello()
        {
            Android.Content.Context ctx = this;
            AlertDialog dialog = null;
            AlertDialog.Builder tst = new AlertDialog.Builder(ctx).
                        SetTitle(Resources.GetString(Resource.String.file_sources_message)).
                        SetMessage(SpeedtrapAlertAndroid.International.RegionalTexts.GetText(1000, App.Current.RegionSystem.Region, App.Current.RegionSystem.Language)).
                        SetPositiveButton(Resources.GetString(Resource.String.dialog_select), (dlg, ev) =>
                        {
                            // The dialog is assigned after Create, but this lambda only runs after
                            // Show, so the captured variable is already set.
                            dialog.Hide();
                            if (ContextCompat.CheckSelfPermission(ctx, Android.Manifest.Permission.ReadExternalStorage) == Permission.Granted)
                            {
                                // Once permission is granted, the floating widget is suppressed
                                // and the system file picker opens with request code 42.
                                // OnActivityResult picks the result up under that same code.
                                App.Current.SuppressFloatingWidget();
                                FilePicker.PerformFileSearch(/*requestCode*/42, "*/*", this);
                            }
                            else
                            {
                                // When Android says a rationale should be shown, a snackbar
                                // explains the need first and its action makes the request.
                                // Otherwise the request is made at once. In both cases
                                // OnRequestPermissionsResult reopens the picker when access is
                                // granted.
                                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.ReadExternalStorage))
                                {
                                    var snackbar = SnackbarHelper.WithInsets(Snackbar.Make(FindViewById<LinearLayout>(Resource.Id.coordinatorLayout),
                                            Resource.String.rational_message_permission_2, Snackbar.LengthLong)
                                            .SetAction(Resource.String.dialog_permission, new Action<View>(delegate (View v)
                                            {
                                                ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ReadExternalStorage }, PERMISSIONS_REQUEST_CODE);
                                            })));
                                    snackbar.Show();
                                }
                                else
                                {
                                    ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ReadExternalStorage }, PERMISSIONS_REQUEST_CODE);
                                }
                            }
                        }).
                        SetNegativeButton(Resources.GetString(Resource.String.dialog_cancel), (EventHandler<DialogClickEventArgs>)null);
            dialog = tst.Create();
            dialog.Show();
        }

        private void ShowRateUsFiveStars()
        {
            // The once-displayed bit is set before the dialog shows, so the prompt never comes
            // back even if the user dismisses it without choosing.
            App.Current.Settings.OnceDisplayed |= Settings.OnceDisplayed.RateUsFiveStars;

            AlertDialog dialog = null;

            // Builds a VIEW intent for a store address with this package name appended as the id
            // query, in a new document task that keeps no history.
            Intent marketIntent(string url)
            {
                return new Intent(Intent.ActionView, Uri.Parse($"{url}?id={PackageName}")).AddFlags(ActivityFlags.NoHistory | ActivityFlags.NewDocument | ActivityFlags.MultipleTask);
            }

            AlertDialog.Builder tst = new AlertDialog.Builder(this).
                    SetTitle(Resource.String.dialog_rate_us_title).
                    SetMessage(Resource.String.dialog_rate_us_message).
                    SetPositiveButton(Resources.GetString(Resource.String.dialog_rate), (dlg, ev) =>
                            {
                                dialog.Hide();
                                // The web store address is tried first. If no activity can open
                                // it, the market: scheme form is tried as a fallback.
                                try
                                {
                                    StartActivity(marketIntent("https://play.google.com/store/apps/details"));
                                }
                                catch (ActivityNotFoundException)
                                {
                                    StartActivity(marketIntent("market://details"));
                                }
                            }).
                    SetNegativeButton(Resources.GetString(Resource.String.dialog_later), (EventHandler<DialogClickEventArgs>)null);
            dialog = tst.Create();

            dialog.Show();
        }

        // Opens the help address from string resources in a separate document task with no
        // history, so returning from it lands back on this activity.
        private void ShowHelp()
        {
            string url = GetString(Resource.String.mobile_help_url);
            Intent httpIntent = new Intent(Intent.ActionView, Uri.Parse(url));
            var flags = ActivityFlags.NoHistory | ActivityFlags.NewDocument | ActivityFlags.MultipleTask;
            httpIntent.AddFlags(flags);
            StartActivity(httpIntent);
        }

        // Rebuilds the content area as dashboard or map. When onStart is false, it first tears
        // down the other mode's handlers, map views and map helper. It then inflates the new
        // layout, re-finds the shared views, applies the theme and orientation layout and, outside
        // startup, pushes the current view-model values into the new widgets.
        private void SwitchMode(bool dashboard, bool onStart)
        {
            // At startup there is no previous mode to tear down, and the drawer items were already
            // enabled by CreateMainUI.
            if (!onStart)
            {
                SetNavMenuItemEnabled(Navigation.Menu.FindItem(Resource.Id.navigation_map_mode), !dashboard);
                SetNavMenuItemEnabled(Navigation.Menu.FindItem(Resource.Id.navigation_followme_autorotate), !dashboard);
                SetNavMenuItemEnabled(Navigation.Menu.FindItem(Resource.Id.navigation_traffic), !dashboard);

                // The FAB is about to be replaced by a newly inflated one. Its handler is removed
                // here and added again on the new view below.
                Fab.Click -= Fab_Click;
              

                if (dashboard)
                {                    
                    // The map's base zoom is saved while MapHelper still exists. It is read back
                    // into the next map as the saved MapZoom.
                    App.Current.Settings.SaveMainViewSettings(true, MapHelper.BaseZoom);
                    TrackMeButton.Click -= TrackMeButton_Click;
                    ZoomPlusButton.Click -= ZoomPlusButton_Click;
                    ZoomMinusButton.Click -= ZoomMinusButton_Click;

                    // Map-only views are set to null so that handlers such as AdjustOrientation,
                    // UpdateMapCenterCross and the toolbar callbacks can tell, from null checks,
                    // that dashboard mode is active.
                    TrackMeButton = null;
                    ZoomPlusButton = null;
                    ZoomMinusButton = null;
                    ZoomPanel = null;
                    MapCenterCross = null;

                    if (RadioWaves != null)
                    {
                        MapFrame.RemoveView(RadioWaves);

                        RadioWaves = null;
                        AnimatedSpeedtrap = null;
                    }
                    MapFrame = null;

                    // The GoogleMap is captured before MapHelper is reset and detached, because
                    // the location source must be unhooked from the map afterwards.
                    GoogleMap prevMap = MapHelper.Map;

                    MapHelper.Reset();
                    MapHelper.SetMap(null, 15F);
                    MapHelper = null;
                                        
                    // The map-source choice follows the cursor setting: with the standard cursor,
                    // the location source is cleared from the map itself; otherwise the tracking
                    // system's MapSource is deactivated. OnDestroy mirrors the second case.
                    if (prevMap != null)
                    {
                        if (App.Current.Settings.MapStandardCursor)
                        {
                            prevMap.SetLocationSource(null);
                        }
                        else
                        {
                            App.Current.TrackingSystem.MapSource.Deactivate();
                        }
                    }
                }
                else
                {
                    // Leaving the dashboard saves only the mode. The dashboard's
                    // tap-to-toggle-toolbar handler is detached before its frame is removed.
                    App.Current.Settings.SaveMainViewSettings(false);
                    ContentFrame.Click -= ContentFrame_Click;
                }
            }

            {
                // This block is shared by startup and by switching. It always removes the current
                // content frame, whether that is a permission screen or the other mode, before
                // inflating the new one.
                if (ContentFrame != null)
                {
                    Coordinator.RemoveView(ContentFrame);
                }

                LayoutInflater.From(this).Inflate(dashboard ? Resource.Layout.app_bar_dashboard : Resource.Layout.app_bar_main, Coordinator);
                ContentFrame = Coordinator.FindViewById<FrameLayout>(Resource.Id.app_bar_content);

                FabPanel = FindViewById<LinearLayout>(Resource.Id.fabPanel);
                Fab = FindViewById<FloatingActionButton>(Resource.Id.fab);

                DashboardGauge = FindViewById<DashboardGauge>(Resource.Id.gauge);

                SpeedLimit = FindViewById<SpeedLimitSign>(Resource.Id.speedLimitSign);

                // The gauge and the speed-limit sign exist in both layouts and are fresh views
                // after each inflate, so fonts and theme settings must be applied every time.
                DashboardGauge.GaugeFont = App.NumericFont;
                SpeedLimit.DigitsFont = App.NumericFont;                

                Fab.Click += Fab_Click;

                if (dashboard)
                {                    
                    // Speedometer theme 1 is always dark, and 2 follows the time of day. For
                    // example, theme 2 at night gives darkTheme = true, and theme 0 is never dark.
                    int gt = App.Current.Settings.SpeedometerTheme;
                    bool darkTheme = gt == 1 || (gt == 2 && !App.Current.TrackingSystem.DayTime);

                    // The dashboard uses a thicker scale and maps its light and dark slots to the
                    // dark and very dark gauge presets.
                    DashboardGauge.ScaleThickness = 8;
                    DashboardGauge.LightTheme = CustomViews.GaugeTheme.DefaultDarkTheme();
                    DashboardGauge.DarkTheme = CustomViews.GaugeTheme.DefaultVeryDarkTheme();                    

                    DashboardGauge.SetSettings(darkTheme, App.Current.RegionSystem.SpeedUnits, App.Context.GetString(Resource.String.dashboard_average_label));

                    DashboardGauge.ShowScale = App.Current.Settings.SpeedometerScaleShow; ;
                    DashboardGauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;

                    SpeedLimit.LightTheme = CustomViews.SpeedLimitSignTheme.DefaultDarkTheme();
                    SpeedLimit.DarkTheme = CustomViews.SpeedLimitSignTheme.DefaultTransparentDarkTheme();
                    SpeedLimit.DarkMode = darkTheme;

                    // The dashboard background is dark, so the status bar gets light icons.
                    SetSystemStatusBarDark(true);

                    // In the dashboard, tapping the content toggles the toolbar. On the map,
                    // Map_MapClick does the same job.
                    ContentFrame.Click += ContentFrame_Click;
                }
                else
                {                    
                    // Map modes 1 and 3 count as dark, and mode 2 is dark only at night. The gauge
                    // follows that darkness only under speedometer theme 2, while theme 1 forces
                    // it dark. For example, map mode 3 with theme 0 gives a light gauge and a dark
                    // sign.
                    int gt = App.Current.Settings.SpeedometerTheme;
                    int mt = App.Current.Settings.MapMode;
                    bool darkWidgetsTheme = (mt == 1 || mt == 3 || (mt == 2 && !App.Current.TrackingSystem.DayTime));

                    DashboardGauge.SetSettings(gt == 1 || (gt == 2 && darkWidgetsTheme), App.Current.RegionSystem.SpeedUnits, App.Context.GetString(Resource.String.dashboard_average_label));

                    DashboardGauge.ShowScale = App.Current.Settings.SpeedometerScaleShow; ;
                    DashboardGauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;

                    SpeedLimit.LightTheme = CustomViews.SpeedLimitSignTheme.DefaultTransparentLightTheme();
                    SpeedLimit.DarkTheme = CustomViews.SpeedLimitSignTheme.DefaultTransparentDarkTheme();
                    SpeedLimit.DarkMode = darkWidgetsTheme;

                    MapFrame = FindViewById<FrameLayout>(Resource.Id.mapFrame);
                    ZoomPanel = FindViewById<LinearLayout>(Resource.Id.zoomPanel);
                    TrackMeButton = FindViewById<ImageButton>(Resource.Id.trackmeButton);
                    ZoomPlusButton = FindViewById<ImageButton>(Resource.Id.zoomplusButton);
                    ZoomMinusButton = FindViewById<ImageButton>(Resource.Id.zoomminusButton);
                    MapCenterCross = FindViewById<MapCenterCross>(Resource.Id.mapCenterCross);

                    // If the toolbar is already hidden when the map layout appears, the map
                    // controls start hidden to match. OnContentTransitionEnd shows them again when
                    // the toolbar returns.
                    if (!SupportActionBar.IsShowing)
                    {
                        ZoomPanel.Visibility = ViewStates.Gone;
                        TrackMeButton.Visibility = ViewStates.Invisible;
                        MapCenterCross.Visibility = ViewStates.Invisible;
                    }

                    // Markers must exist before MapHelper asks GraphicSystem.GetMarker for them
                    // after OnMapReady.
                    if (!GraphicsReady)
                    {
                        App.Current.GraphicSystem.CreateSpeedtrapMarkers(App.Current.DetectionSystem, App.Current.AlertsManager.POITypes);
                        App.Current.GraphicSystem.LoadSpeedLimitIcons();

                        GraphicsReady = true;
                    }

                    MapCenterCross.LabelFont = App.NumericFont;

                    TrackMeButton.Click += TrackMeButton_Click;
                    ZoomPlusButton.Click += ZoomPlusButton_Click;
                    ZoomMinusButton.Click += ZoomMinusButton_Click;
                    
                    // A new helper is created for each map layout and dropped again when the
                    // dashboard takes over. SpeedHeadingTable holds alternating numbers, 40 and
                    // 60, each followed by an angle converted from degrees to radians (15° ≈ 0.262
                    // and 10° ≈ 0.175).
                    MapHelper = new MapHelper
                    {
                        MapFrame = this.MapFrame,
                        LightTheme = App.Current.Settings.MapLightTheme,
                        DarkTheme = App.Current.Settings.MapDarkTheme,
                        FollowMeSetsZoom = App.Current.Settings.MapFollowMeSetsZoom,
                        SpeedHeadingTable = [40, Math.PI * 15 / 180 , 60, Math.PI * 10 / 180 ]
                    };
                    // No location is passed here because the map does not exist yet. OnMapReady
                    // and the settings handlers pass real locations later.
                    MapHelper.SetAutoRotateMode(App.Current.Settings.MapAutorotate, null);
                    MapHelper.SetAutoZoomMode(App.Current.Settings.MapAutoZoom, null);

                    // Screen size class large or xlarge marks the screen as large. Normal and
                    // small sizes leave LargeScreen false.
                    var screlayout = Resources.Configuration.ScreenLayout & ScreenLayout.SizeMask;
                    MapHelper.LargeScreen = screlayout == ScreenLayout.SizeLarge || screlayout == ScreenLayout.SizeXlarge;

                    // Built-in compass, tilt and rotate gestures are switched off. Rotation is
                    // handled through MapHelper's auto-rotate mode instead.
                    SupportMapFragment mapFragment = SupportMapFragment.NewInstance(
                                                                    new GoogleMapOptions()                                                                   
                                                                    .InvokeCompassEnabled(false)
                                                                    .InvokeTiltGesturesEnabled(false)
                                                                    .InvokeRotateGesturesEnabled(false)
                                                               );

                    // The fragment replaces the map frame's contents, and OnMapReady runs
                    // asynchronously after the commit. MapHelper.Map stays unset until then.
                    mapFragment.GetMapAsync(this);
                    AndroidX.Fragment.App.FragmentTransaction transaction = SupportFragmentManager.BeginTransaction();
                    transaction.Replace(Resource.Id.mapFrame, mapFragment);
                    transaction.Commit();
                }
            }

            // Orientation is worked out from the window size in dp rather than from configuration.
            // For example, a 400×800 dp window is portrait and shows the zoom panel because 800 ≥
            // 470, while a 640×300 dp window is landscape and hides it because 300 < 320.
            WindowSizeDp(out int wndSizeX, out int wndSizeY);
            Orientation orientation = wndSizeX > wndSizeY ? Orientation.Landscape : Orientation.Portrait;

            DisplayZoomPanel = orientation == Orientation.Portrait && wndSizeY >= 470 || orientation == Orientation.Landscape && wndSizeY >= 320;
            // Forces AdjustOrientation to lay out the newly inflated views even when the
            // orientation has not changed.
            _Orientation = -1;
            AdjustOrientation(orientation);

            if (!onStart)
            {
                // The new widgets are blank after inflation. Asking the view models to raise
                // PropertyChanged again fills them through the normal handlers.
                TrackingSysViewModel.RefreshProperties(nameof(TrackingSysViewModel.SpeedFormatted),
                           nameof(TrackingSysViewModel.AverageSpeedFormatted),
                           nameof(TrackingSysViewModel.DynamicDataFail),
                           nameof(TrackingSysViewModel.AccuracyFullyFormatted),
                           nameof(TrackingSysViewModel.TotalDistanceFullyFormatted));

                DetectionSysViewModel.RefreshProperties(nameof(DetectionSysViewModel.MaxSpeedFormatted),
                                                        nameof(DetectionSysViewModel.WayName));
            }
            else
            {
                if (dashboard)
                {
                    // At startup the dashboard hides the toolbar after 5 s. The task is not
                    // awaited, so OnCreate continues at once.
                    HideToolbar(5000);
                }
            }
        }

        // Builds the permanent main UI once permissions are settled: drawer checkboxes, toolbar,
        // view models, all App.Current event subscriptions, the location service and first-run
        // prompts. onStart is true from OnCreate and false when the UI is built later from a
        // permission screen.
        private void CreateMainUI(bool onStart)
        {
            // A value of 1 is above 0, so OnPause, OnDestroy and OnConfigurationChanged start
            // doing their work from here on.
            ActivityMode = 1;
            DashboardMode = App.Current.Settings.DashboardMode;

            Navigation = FindViewById<NavigationView>(Resource.Id.navigationView);
            NavigationHeader = Navigation.InflateHeaderView(Resource.Layout.nav_header_main);
            Coordinator = FindViewById<CoordinatorLayout>(Resource.Id.coordinatorLayout);

            // Handlers from the permission screens are removed and their references dropped.
            // SwitchMode removes the screens themselves when it clears the content frame.
            if (AllowLocationButton != null)
            {
                AllowLocationButton.Click -= AllowLocationButton_Click;
                AllowLocationButton = null;
            }

            if (AllowBluetoothButton != null)
            {
                AllowBluetoothButton.Click -= AllowBluetooth_Click;
                AllowBluetoothButton = null;
            }

            if (SkipBluetoothButton != null)
            {
                SkipBluetoothButton.Click -= SkipBluetooth_Click;
                SkipBluetoothButton = null;
            }

            if (App.Current.Settings.ScreenKeepOn)
            {
                Window.AddFlags(WindowManagerFlags.KeepScreenOn);
            }

            // The coordinator's layout transition animates the action bar show and hide. Its end
            // event drives OnContentTransitionEnd, which completes the toolbar state machine.
            ContentTransition = Coordinator.LayoutTransition;
            if (ContentTransition != null)
            {
                ContentTransition.SetDuration(LayoutTransitionType.Changing, 200);
                ContentTransition.EnableTransitionType(LayoutTransitionType.Changing);
                ContentTransition.EndTransition += OnContentTransitionEnd;
            }

            SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_menu);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);

            // At startup OnCreateOptionsMenu inflates the toolbar menu. After a permission screen,
            // that callback ran while ActivityMode was negative and inflated nothing, so the menu
            // is inflated into the toolbar directly here.
            if (!onStart)
            {
                string region = App.Current.RegionSystem.Region;
                // Regions RU, GB and BR get the toolbar_pas5 menu instead of the default one.
                // OnCreateOptionsMenu makes the same choice.
                if (region == "RU" || region == "GB" || region == "BR")
                {
                    Toolbar.InflateMenu(Resource.Menu.toolbar_pas5);
                }
                else
                {
                    Toolbar.InflateMenu(Resource.Menu.toolbar_main);
                }
            }

            // Unlocks the drawer that OnCreate locked while a permission screen was shown.
            Drawer.SetDrawerLockMode(DrawerLayout.LockModeUnlocked);
            SwitchMode(DashboardMode, true);

            // Each drawer checkbox is set to the stored value before its handler is attached, so
            // the initial state does not start a mode switch.
            IMenuItem dashboardItem = Navigation.Menu.FindItem(Resource.Id.navigation_dashboard);
            ((CheckBox)dashboardItem.ActionView).Checked = DashboardMode;
            ((CheckBox)dashboardItem.ActionView).CheckedChange += (s, e) =>
            {
                // Comparing with DashboardMode first stops the loop when OnNavigationItemSelected
                // toggles the mode and then sets Checked, which raises this event again with an
                // equal value.
                if (DashboardMode != e.IsChecked)
                {
                    DashboardMode = e.IsChecked;
                    SwitchMode(DashboardMode, false);
                    Drawer.CloseDrawers();
                }
            };

            SetNavMenuItemEnabled(Navigation.Menu.FindItem(Resource.Id.navigation_map_mode), !DashboardMode);

            // Autorotate and traffic use the same guard against equal values. Both are disabled in
            // dashboard mode because MapHelper is null there.
            IMenuItem autorotateItem = Navigation.Menu.FindItem(Resource.Id.navigation_followme_autorotate);
            SetNavMenuItemEnabled(autorotateItem, !DashboardMode);
            ((CheckBox)autorotateItem.ActionView).Checked = App.Current.Settings.MapAutorotate;
            ((CheckBox)autorotateItem.ActionView).CheckedChange += (s, e) =>
            {
                if (App.Current.Settings.MapAutorotate != e.IsChecked)
                {
                    App.Current.Settings.MapAutorotate = e.IsChecked;

                    if (RadioWaves != null)
                    {
                        // RadioWaves is squashed vertically to 0.75 while the map auto-rotates,
                        // and restored to 1 otherwise. The same rule applies when a new overlay is
                        // created.
                        RadioWaves.ScaleY = e.IsChecked ? 0.75F : 1F;
                    }
                    MapHelper.SetAutoRotateMode(e.IsChecked, App.Current.TrackingSystem.LastAcquiredLocation);
                    Drawer.CloseDrawers();
                }
            };

            IMenuItem trafficItem = Navigation.Menu.FindItem(Resource.Id.navigation_traffic);
            SetNavMenuItemEnabled(trafficItem, !DashboardMode);
            ((CheckBox)trafficItem.ActionView).Checked = App.Current.Settings.MapTraffic;
            ((CheckBox)trafficItem.ActionView).CheckedChange += (s, e) =>
            {
                if (App.Current.Settings.MapTraffic != e.IsChecked)
                {
                    App.Current.Settings.MapTraffic = e.IsChecked;
                    MapHelper.SetShowTraffic(e.IsChecked);
                    Drawer.CloseDrawers();
                }
            };

            // Priority icons load at every main UI build, while speedtrap markers load only for
            // the map layout.
            App.Current.GraphicSystem.LoadPriorityIcons();

            Navigation.NavigationItemSelected += OnNavigationItemSelected;

            // Every subscription added from here to the location service start is removed in
            // OnDestroy when ActivityMode is above 0.
            App.Current.SettingsChanged += OnSettingsChanged;
            App.Current.GraphicSystem.Changed += OnGraphicSystemChanged;

            // Each view model gets its handler before its DataContext is set, so that property
            // changes raised from the new context are seen.
            TrackingSysViewModel = new TrackingSystemViewModel { RegionSystem = App.Current.RegionSystem };
            TrackingSysViewModel.PropertyChanged += new PropertyChangedEventHandler(TrackingSysViewModel_PropertyChanged);
            TrackingSysViewModel.DataContext = App.Current.TrackingSystem;

            DetectionSysViewModel = new DetectionSystemViewModel();
            DetectionSysViewModel.PropertyChanged += new PropertyChangedEventHandler(DetectionSysViewModel_PropertyChanged);
            DetectionSysViewModel.DataContext = App.Current.DetectionSystem;

            App.Current.LocationServiceStopped += OnLocationServiceStopped;

            App.Current.WarningSystem.PropertyChanged += WarningSystem_PropertyChanged;
            App.Current.WarningSystem.Visualization += WarningSystem_Visualization;

            App.Current.TrackingSystem.StateChanged += TrackingSystem_StateChanged;
            App.Current.TrackingSystem.MapUpdate += TrackingSystem_MapUpdate;

            App.Current.DetectionSystem.SpeedtrapsChanged += OnSpeedtrapsChanged;
            App.Current.DetectionSystem.SpeedtrapAdded += OnSpeedtrapAdded;
            App.Current.DetectionSystem.SpeedtrapChanged += OnSpeedtrapChanged;
            App.Current.DetectionSystem.OSMRouteChanged += DetectionSystem_OSMRouteChanged;

            App.Current.WarningSystem.MapVisualization += OnWarningSystemMapVisualization;
            App.Current.WarningSystem.GeometryVisualization += OnWarningSystemGeometryVisualization;

            // The location service starts only after all subscriptions exist, so early tracking
            // events reach this activity.
            App.Current.StartLocationService(LaunchMethod.Normal);

            // On API 29 and later, background location is requested separately when startup
            // permission checks are enabled and it is not yet granted.
            if (App.Current.Settings.CheckPermissionsOnStart && (int)Build.VERSION.SdkInt >= 29 &&
                ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.AccessBackgroundLocation) != Permission.Granted)
            {
                ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.AccessBackgroundLocation }, PERMISSIONS_REQUEST_CODE);
            }

            // The overlay-permission snackbar is shown only on first run (PreviousVersion 0). It
            // stays until the user acts because it is indefinite.
            if (App.Current.PreviousVersion == 0 && App.Current.Settings.CheckPermissionsOnStart &&
                ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.SystemAlertWindow) != Permission.Granted)
            {
                var snackbar = SnackbarHelper.WithInsets(Snackbar.Make(Coordinator, Resource.String.popup_report_form_permissions, Snackbar.LengthIndefinite)
                        .SetAction(Resource.String.dialog_permission, new Action<View>(delegate (View v)
                        {
                            ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.SystemAlertWindow }, PERMISSIONS_REQUEST_CODE);
                        })));
                snackbar.Show();
            }

            // First run without databases offers a file source. First run in GB or AU instead
            // tries a region-specific radar source setup with that region's source type.
            if (App.Current.PreviousVersion == 0)
            {
                if (App.Current.RadarSourcesManager.NoDatabases)
                {
                    ShowDBHello();
                }
                else if (App.Current.RegionSystem.Region == "GB")
                {
                    PocketGPSWorldSettings.TryToSetup(this, Resource.String.dialog_pocketgpsworld_setup, RadarSourceType.PocketGPSWorldUK,
                        App.Current.RadarSourcesManager, App.Current.DetectionSystem, App.Current.CommSystem);
                }
                else if (App.Current.RegionSystem.Region == "AU")
                {
                    PocketGPSWorldSettings.TryToSetup(this, Resource.String.dialog_pocketgpsworld_setup, RadarSourceType.PocketGPSWorldAusNz,
                        App.Current.RadarSourcesManager, App.Current.DetectionSystem, App.Current.CommSystem);
                }
            }
            else if (App.Current.Settings.TicksForRateTheApp >= 20 && (App.Current.Settings.OnceDisplayed & Settings.OnceDisplayed.RateUsFiveStars) == 0)
            {
                // After at least 20 counted ticks and if not shown before, the rating prompt
                // appears, but never on first run.
                ShowRateUsFiveStars();
            }
        }

        private void QuickTest()
        {
            var alert = new BraveRia.SpeedtrapAlert.Alerts.Alert(GetString(Resource.String.test_alert_name), App.Current.RegionSystem.Units);
            // Fires a sample popup, then offers popup permissions in a snackbar in case the popup
            // did not appear. Speech is tested only when the audio system reports speech ready;
            // otherwise a toast says it is not ready.
            App.Current.WarningSystem.TestPopup(this, alert, GetString(Resource.String.test_alert_message));

            var snackbar = SnackbarHelper.WithInsets(Snackbar.Make(Coordinator, Resource.String.test_popup_message, Snackbar.LengthLong)
                    .SetAction(Resource.String.dialog_popup_permissions, new Action<View>(delegate (View v)
                    {
                        App.Current.ShowPopupPermissions(this);
                    })));
            snackbar.Show();

            if (App.Current.AudioSystem.SpeechReady)
            {
                App.Current.AudioSystem.Speak("haydensashi", MultilanguageText.Translate(6, App.Current.AudioSystem.Language));
            }
            else
            {
                Toast.MakeText(this, Resource.String.test_speech_not_ready, ToastLength.Long)?.Show();
            }
        }

        private void SetDirectionsVisibility_(bool visible)
        {
            if (OptionsMenu != null)
            {
                IMenuItem item = OptionsMenu.GetItem(0);
                if (item != null)
                {
                    item.SetVisible(visible);
                }
            }
        }

        // Converts the window's pixel size to dp by dividing by the density and truncating. For
        // example, 1080×2340 px at density 2.75 gives 392×850 dp.
        private void WindowSizeDp(out int windthDp, out int heightDp)
        {
            Metrics metrics = new Metrics(this);
            windthDp = (int)(metrics.WidthPixels / metrics.Density);
            heightDp = (int)(metrics.HeightPixels / metrics.Density);
        }

        // Applies the theme, inflates the shell and then records missing permissions in
        // ActivityMode. Depending on the result it builds the main UI or one of the permission
        // screens, with location taking priority over Bluetooth.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            // The theme must be set before base.OnCreate and SetContentView, or the inflated views
            // keep the splash theme from the manifest.
            SetTheme(App.CurrentTheme);

            base.OnCreate(savedInstanceState);

            // Set our view from the "main" layout resource
            SetContentView(Resource.Layout.activity_mainNavigation);

            //Draw system bar backgrounds
            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

            //Check permission to location (Android 6)
            LocationPermissionGranted = ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.AccessFineLocation) == Permission.Granted;
            if (!LocationPermissionGranted)
            {
                // Sign bit plus bit 0. The value is negative, so every check for "below 0" treats
                // the activity as still gathering permissions.
                ActivityMode = unchecked((int)0x80000001);
            }

            //Check permission to bluetooth (Android 12)
            if ((int)Build.VERSION.SdkInt >= 31)
            {
                // On API 31 and later, Bluetooth connect permission is needed for upgrades from
                // versions below 114 or when a Bluetooth device is configured. OR-ing keeps an
                // earlier location flag, so a missing location and Bluetooth permission together
                // give 0x80000003.
                if (App.Current.PreviousVersion < 114 || !string.IsNullOrEmpty(App.Current.Settings.BluetoothDevice))
                {
                    if (ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.BluetoothConnect) != Permission.Granted)
                    {
                        ActivityMode |= unchecked((int)0x80000002);
                    }
                }
            }

            //Toolbar
            Toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            if (Toolbar != null)
            {
                SetSupportActionBar(Toolbar);
                SupportActionBar.Title = GetString(Resource.String.app_name);

                // Without location access, the home button that would open the drawer stays
                // disabled.
                if (!LocationPermissionGranted)
                {
                    SupportActionBar.SetDisplayHomeAsUpEnabled(false);
                    SupportActionBar.SetHomeButtonEnabled(false);
                }
            }

            // On API 35 and later, window insets are applied to the main container through the
            // shared listener, which receives the toolbar.
            if ((int)Build.VERSION.SdkInt >= 35)
            {
                ViewCompat.SetOnApplyWindowInsetsListener(FindViewById<FrameLayout>(Resource.Id.mainContainer),
                                                       new BaseActivity.InsetsListener(Toolbar));
            }

            Coordinator = FindViewById<CoordinatorLayout>(Resource.Id.coordinatorLayout);

            Drawer = FindViewById<DrawerLayout>(Resource.Id.drawerLayout);
            // The drawer is locked closed during permission screens. CreateMainUI unlocks it.
            if (ActivityMode < 0)
            {
                //Do not allow drawer open before we acquire permissions.
                Drawer.SetDrawerLockMode(DrawerLayout.LockModeLockedClosed);
            }

            // A value of 0 or more means every needed permission is present. Otherwise bit 0 shows
            // the location screen first, and bit 1 shows the Bluetooth screen only when location
            // is already granted.
            if (ActivityMode >= 0)
            {
                CreateMainUI(true);
            }
            else if ((ActivityMode & 1) != 0)
            {
                ShowLocationPermissionsRequest();
            }
            else if ((ActivityMode & 2) != 0)
            {
                ShowBluetoothPermissionsRequest();
            }
        }

        // The volume-control stream is set once the activity is past the permission stage.
        // ActivityMode 0 counts here, although it only occurs briefly before CreateMainUI sets 1.
        protected override void OnResume()
        {
            base.OnResume();

            if (ActivityMode >= 0)
            {
                VolumeControlStream = App.Current.AudioSystem.VolumeControlStream;
            }
        }

        // Records the current version as the previous one for the next launch. When the main UI
        // was built, it also undoes every subscription CreateMainUI made and detaches the view
        // models from their data.
        protected override void OnDestroy()
        {
            base.OnDestroy();

            App.Current.PreviousVersion = App.CurrentVersion;

            // The check needs a value above 0 because the subscriptions exist only after
            // CreateMainUI. A permission screen that was closed without granting leaves nothing to
            // remove.
            if (ActivityMode > 0)
            {
                //Memory leaks are normany handled by OS, but to be pedatic, dereference event here.
                TrackingSysViewModel.PropertyChanged -= new PropertyChangedEventHandler(TrackingSysViewModel_PropertyChanged);
                TrackingSysViewModel.DataContext = null;

                DetectionSysViewModel.PropertyChanged -= new PropertyChangedEventHandler(DetectionSysViewModel_PropertyChanged);
                DetectionSysViewModel.DataContext = null;

                // MapHelper is null in dashboard mode, and so is the map. The map source is still
                // deactivated whenever the standard cursor is off, matching SwitchMode.
                MapHelper?.Reset();

                if (!App.Current.Settings.MapStandardCursor)
                {
                    App.Current.TrackingSystem.MapSource.Deactivate();
                }

                App.Current.SettingsChanged -= OnSettingsChanged;
                App.Current.GraphicSystem.Changed -= OnGraphicSystemChanged;

                App.Current.TrackingSystem.MapUpdate -= TrackingSystem_MapUpdate;
                App.Current.TrackingSystem.StateChanged -= TrackingSystem_StateChanged;

                App.Current.DetectionSystem.SpeedtrapsChanged -= OnSpeedtrapsChanged;
                App.Current.DetectionSystem.SpeedtrapAdded -= OnSpeedtrapAdded;
                App.Current.DetectionSystem.SpeedtrapChanged -= OnSpeedtrapChanged;

                App.Current.WarningSystem.Visualization -= WarningSystem_Visualization;

                App.Current.WarningSystem.MapVisualization -= OnWarningSystemMapVisualization;
                App.Current.WarningSystem.GeometryVisualization -= OnWarningSystemGeometryVisualization;
                App.Current.WarningSystem.PropertyChanged -= WarningSystem_PropertyChanged;
                App.Current.DetectionSystem.OSMRouteChanged -= DetectionSystem_OSMRouteChanged;

                App.Current.LocationServiceStopped -= OnLocationServiceStopped;
            }
        }

        // Closes the report window and saves the main view: the mode only for the dashboard, or
        // the mode plus base zoom for the map. Settings are then saved for exit.
        protected override void OnPause()
        {
            base.OnPause();
                       
            if (ActivityMode > 0)
            {
                // Runs only after the main UI exists, because the settings and MapHelper it uses
                // are not set up during permission screens.
                App.Current.ShowReportWindow(false);

                //Save in global settings
                if (DashboardMode)
                {
                    App.Current.Settings.SaveMainViewSettings(true);
                }
                else if (MapHelper != null)
                {
                    // The zoom is saved only if MapHelper exists, which it does in map mode from
                    // SwitchMode onward.
                    App.Current.Settings.SaveMainViewSettings(false, MapHelper.BaseZoom);
                }

                App.Current.Settings.SaveOnExit();
            }
        }

        protected override void OnNewIntent(Intent intent)
        {
            base.OnNewIntent(intent);

            if (intent.Data != null)
            {
                string radarId = intent.Data.LastPathSegment;
            }
        }

        // Rotation reaches this method instead of recreating the activity because of the
        // ConfigurationChanges attribute. It recomputes zoom panel eligibility with the same dp
        // thresholds as SwitchMode and re-lays out the views. For example, a landscape window 360
        // dp tall shows the zoom panel.
        public override void OnConfigurationChanged(Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (ActivityMode > 0)
            {
                DisplayZoomPanel = newConfig.Orientation == Orientation.Portrait && newConfig.ScreenHeightDp >= 470 || newConfig.Orientation == Orientation.Landscape && newConfig.ScreenHeightDp >= 320;
                AdjustOrientation(newConfig.Orientation);
            }
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            // While permission screens are up, nothing is inflated, so the toolbar has no actions.
            // CreateMainUI(false) inflates the menu later.
            if (ActivityMode >= 0)
            {
                if (App.Current.RegionSystem.Region == "RU" || App.Current.RegionSystem.Region == "GB" || App.Current.RegionSystem.Region == "BR")
                {
                    MenuInflater.Inflate(Resource.Menu.toolbar_pas5, menu);
                }
                else
                {
                    MenuInflater.Inflate(Resource.Menu.toolbar_main, menu);
                }
            }

            // The menu is kept even when it is empty, so later code can find its items by index.
            OptionsMenu = menu;

            return base.OnCreateOptionsMenu(menu);
        }

        // The back button first closes an open drawer. With the location service running, it asks
        // before stopping the service through a foreground-stop action sent to the service;
        // otherwise normal back handling runs.
        public override void OnBackPressed()
        {
            if (Drawer.IsDrawerOpen(GravityCompat.Start))
            {
                Drawer.CloseDrawers();
                return;
            }

            void stopLocationService()
            {
                var intent = new Intent(this, typeof(SpeedtrapAlertAndroid.Services.SpeedtrapAlertLocationService));
                intent.SetAction("com.braveria.speedtraps.alertservice.action.stopforeground");
                StartService(intent);
            }

            // With no service running, or on a permission screen, the default back behaviour
            // finishes the activity.
            if (!App.ServiceIsRunning  || ActivityMode < 0)
            {
                base.OnBackPressed();
            }
            else
            {
                Android.Content.Context ctx = this;
                var alert = new AlertDialog.Builder(ctx).
                        SetTitle(Resources.GetString(Resource.String.dialog_title_confirmation)).
                        SetMessage(Resources.GetString(Resource.String.dialog_traffic_service_running_message)).
                        SetPositiveButton(Resources.GetString(Resource.String.dialog_confirm_close), (sender, e) => stopLocationService()).
                        SetNegativeButton(Resources.GetString(Resource.String.dialog_cancel), (EventHandler<DialogClickEventArgs>)null);
               // If the confirmation dialog cannot be shown, the service is stopped directly, so
               // back still has an effect.
               try
                {
                    alert.Show();
                }
                catch
                {
                    stopLocationService();
                }
            }
        }

        // The home button opens the drawer and cancels any pending toolbar hide so the toolbar
        // stays while the drawer is used. Reset average falls through to the base method after
        // resetting, and the other known actions return true.
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Drawer.OpenDrawer(GravityCompat.Start);
                    //Cancel hiding if we the menu should be opened
                    CancelToolbarHiding();
                    return true;

                case Resource.Id.actionResetAverage:
                    // The global average speed restarts from the last GPS location.
                    App.Current.TrackingSystem.ResetGlobalAverageSpeed(App.Current.TrackingSystem.LastGPSLocation);
                    break;

                case Resource.Id.actionUpdateDatabases:
                    UpdateDatabases();
                    return true;

                case Resource.Id.actionMegacity:

                    AppDialogs.ShowMegacityOption(this);

                    return true;

                case Resource.Id.actionSchedules:

                    AppDialogs.ShowSchedulesOption(this);

                    return true;

                case Resource.Id.actionQuickTest:

                    QuickTest();
                    return true;

                case Resource.Id.actionResetApp:

                    // Only resets the stored application id. The UI is left as it is.
                    App.Current.Settings.ResetAppId();

                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        // Handles the file picker result for request code 42. A zip file first asks which entry to
        // use, duplicates are rejected by URL, and a new file source is registered with the source
        // manager and the communication system.
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Android.App.Result resultCode, Intent data)
        {
            if (resultCode == Android.App.Result.Ok && requestCode == 42)
            {
                if (data != null)
                {
                    // The picker returns the display name and a content URL. An empty URL means
                    // nothing can be read, so no source is made.
                    var (fileName, url) = FilePicker.GetFileProperties(data, this);

                    if (!string.IsNullOrEmpty(url))
                    {
                        FileSourceBase source;
                        // The extension check ignores case, so both .ZIP and .zip open the entry
                        // selector.
                        if (fileName.EndsWith(".zip", System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            var zipSource = new ZipFileSource { Description = fileName, Url = url };
                            source = zipSource;

                            var res = await ZipEntrySelector.Select(this, Resource.Layout.dialog_file_selection, zipSource);
                            // A null selection means the user cancelled. The zip source is closed
                            // because it is never registered.
                            if (res == null)
                            {
                                zipSource.Close();
                                return;
                            }
                            
                            // For a zip source, Name and Path come from the chosen entry, while
                            // Description keeps the archive's file name.
                            source.Name = res.DisplayName;
                            source.Path = res.FullName;
                        }
                        else
                        {
                            source = new FileSource { Name = fileName, Url = url };
                        }

                        // The duplicate check runs after the zip entry is picked, so the user can
                        // still choose an entry before a duplicate is rejected.
                        if (App.Current.RadarSourcesManager.CheckDuplicate(source, url))
                        {
                            Toast.MakeText(this, Resource.String.message_duplicated, ToastLength.Short)?.Show();
                            return;
                        }

                        // The format is derived from the source's name, which for a zip source is
                        // the entry name rather than the archive name.
                        source.SetFormatFromName(source.Name);
                        Toast.MakeText(this, string.Format(Resources.GetString(Resource.String.message_source_created), source.Name), ToastLength.Long)?.Show();

                        App.Current.RadarSourcesManager.AddRadarSource(source);
                        App.Current.CommSystem.AddClient(source, App.Context);
                    }
                }
            }
        }

        // Handles all permission results made with the shared request code, one permission at a
        // time. Location grant moves on to Bluetooth or the main UI, any Bluetooth result builds
        // the main UI, a denied overlay permission opens popup settings, and a granted storage
        // permission opens the file picker.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == PERMISSIONS_REQUEST_CODE && permissions.Length > 0)
            {
                // Results are processed in order. A result with several permissions could trigger
                // more than one case in a single callback.
                for (int index = 0, sz = permissions.Length; index < sz; index++)
                {
                    var permission = permissions[index];

                    switch (permission)
                    {
                        case Android.Manifest.Permission.AccessFineLocation:
                            {
                                if (grantResults[index] == Permission.Granted)
                                {
                                    LocationPermissionGranted = true;

                                    // When Bluetooth permission is also missing, its screen
                                    // replaces the location screen. The continue goes to the next
                                    // result without building the main UI.
                                    if (ActivityMode < 0 && (ActivityMode & 2) != 0)
                                    {
                                        ShowBluetoothPermissionsRequest();
                                        continue;
                                    }

                                    // The main UI is built with onStart false, which also inflates
                                    // the toolbar menu that OnCreateOptionsMenu skipped.
                                    CreateMainUI(false);
                                }
                                else
                                {
                                    //Not granted.
                                    var snackbar = SnackbarHelper.WithInsets(Snackbar.Make(Coordinator,
                                                Resource.String.essential_permissions_not_granted, Snackbar.LengthIndefinite));
                                    snackbar.Show();
                                }
                            }
                            break;

                        case Android.Manifest.Permission.BluetoothConnect:
                            {
                                // Whether Bluetooth is granted or denied, the main UI is built.
                                // Denial means the same as pressing Skip.
                                CreateMainUI(false);
                            }
                            break;

                        case Android.Manifest.Permission.SystemAlertWindow:
                            {
                                // A refused overlay permission sends the user to the popup
                                // permission screen instead.
                                if (grantResults[index] != Permission.Granted)
                                {
                                    App.Current.ShowPopupPermissions(this);
                                }
                            }
                            break;

                        case Android.Manifest.Permission.ReadExternalStorage:

                            if (grantResults[index] == Permission.Granted)
                            {
                                App.Current.SuppressFloatingWidget();
                                FilePicker.PerformFileSearch(/*requestCode*/42, "*/*", this);
                            }

                            break;
                    }
                }
            }
        }

        // Finishes a toolbar animation. Hiding returns to Undefined with a dark status bar and
        // hidden map controls, and Showing returns to Undefined with the controls shown again.
        // Other transitions that end in the coordinator leave the state alone.
        private void OnContentTransitionEnd(object sender, LayoutTransition.EndTransitionEventArgs e)
        {
            // Each compare-exchange only succeeds for the phase it expects, so an unrelated layout
            // change that ends while the state is Undefined or ReadyToHide does nothing.
            if (Interlocked.CompareExchange(ref ToolbarShowingState, (int)ToolbarShowHideState.Undefined, (int)ToolbarShowHideState.Hiding) == (int)ToolbarShowHideState.Hiding)
            {               
                if ((int)Build.VERSION.SdkInt < 35)
                {
                    // Below API 35 the bar becomes black once the toolbar is hidden. ShowToolbar
                    // restores the primary_dark colour.
                    Window.SetStatusBarColor(Android.Graphics.Color.Black);
                }
                else
                {
                    // On API 35 and later the bar stays dark in the dashboard, when there is no
                    // map helper, or over a dark map. Over a light map it switches to dark icons.
                    SetSystemStatusBarDark(DashboardMode || MapHelper == null || MapHelper.MapIsDark);
                }

                if (ZoomPanel != null)
                {
                    ZoomPanel.Visibility = ViewStates.Gone;
                }

                if (TrackMeButton != null)
                {
                    TrackMeButton.Visibility = ViewStates.Invisible;
                }
            }
            else if (Interlocked.CompareExchange(ref ToolbarShowingState, (int)ToolbarShowHideState.Undefined, (int)ToolbarShowHideState.Showing) == (int)ToolbarShowHideState.Showing)
            {                
                // The zoom panel returns only if the window is tall enough. The track-me button
                // always returns, since AdjustOrientation bases the zoom panel visibility on it.
                if (ZoomPanel != null && DisplayZoomPanel)
                {
                    ZoomPanel.Visibility = ViewStates.Visible;
                }

                if (TrackMeButton != null)
                {
                    TrackMeButton.Visibility = ViewStates.Visible;
                }

                SetSystemStatusBarDark(true);
            }
        }

        // When the location service stops, the screen closes as well.
        protected void OnLocationServiceStopped(object sender, System.EventArgs e)
        {
            Finish();
        }

        //Menu operations

        private void OnNavigationItemSelected(object sender, NavigationView.NavigationItemSelectedEventArgs e)
        {
            // Drawer taps. Items with checkboxes toggle their setting and set Checked to match;
            // the CheckedChange handlers then see equal values and do nothing. The drawer is
            // closed after every item.
            switch (e.MenuItem.ItemId)
            {
                case Resource.Id.navigation_headsup:

                    StartActivity(new Intent(this, typeof (HUDActivity)));
                    break;

                case Resource.Id.navigation_dashboard:                   

                    // Toggling the mode here and then setting the checkbox does not call
                    // SwitchMode twice, because the checkbox handler finds DashboardMode already
                    // equal.
                    DashboardMode = !DashboardMode;
                    ((CheckBox)e.MenuItem.ActionView).Checked = DashboardMode;                
                    SwitchMode(DashboardMode, false);
                    break;               
                
                case Resource.Id.navigation_status:

                    StartActivity(new Intent(this, typeof(StatusActivity)));
                    break;

                case Resource.Id.navigation_map_mode:

                    ShowMapModeDialog();
                    break;

                case Resource.Id.navigation_followme_autorotate:

                    // Autorotate is toggled in settings before the map is told. Unlike the
                    // checkbox handler, no location is passed here.
                    App.Current.Settings.MapAutorotate = !App.Current.Settings.MapAutorotate;
                    ((CheckBox)e.MenuItem.ActionView).Checked = App.Current.Settings.MapAutorotate;

                    if (RadioWaves != null)
                    {
                        RadioWaves.ScaleY = App.Current.Settings.MapAutorotate ? 0.75F : 1F;
                    }
                    MapHelper.SetAutoRotateMode(App.Current.Settings.MapAutorotate, null);

                    break;

                case Resource.Id.navigation_traffic:

                    App.Current.Settings.MapTraffic = !App.Current.Settings.MapTraffic;
                    ((CheckBox)e.MenuItem.ActionView).Checked = App.Current.Settings.MapTraffic;
                    MapHelper.SetShowTraffic(App.Current.Settings.MapTraffic);
                    break;

                case Resource.Id.navigation_settings:

                    StartActivity(new Intent(this, typeof (SettingsActivity)));
                    break;

                case Resource.Id.navigation_help:

                    ShowHelp();
                    break;

                case Resource.Id.navigation_about:
                    StartActivity(new Intent(this, typeof(AboutActivity)));
                    break;
            }

            Drawer.CloseDrawers();
        }

        //Events 

        private void Fab_Click(object sender, System.EventArgs e)
        {
            // ShowReportWindow returns false when the report popup cannot be shown. A snackbar
            // then offers the popup permission screen.
            if (!App.Current.ShowReportWindow(true))
            {
                var snackbar = SnackbarHelper.WithInsets(Snackbar.Make(Coordinator, Resources.GetString(Resource.String.popup_report_form_permissions), 0)
                                                    .SetAction(Resources.GetString(Resource.String.dialog_permission), delegate (View obj)
                                                            {
                                                                App.Current.ShowPopupPermissions(this);
                                                            }));
                snackbar.Show();
            }
        }

        // Configures each new map when its fragment is ready: icons, camera zoom, traffic, map
        // mode, cursor, marker factories and camera and marker event handlers. It then centres on
        // the last known location or the region's default position and adjusts the centre cross
        // and status bar for the map's darkness.
        public async void OnMapReady(GoogleMap map)
        {
            // Icons are created once and cached in fields, so a map rebuilt after a dashboard
            // round trip reuses them.
            if (MapCursorIcon == null)
            {
                MapCursorIcon = BitmapDescriptorFactory.FromResource(Resource.Drawable.focusicon_32);
            }

            if (MapPositionIcon == null)
            {
                MapPositionIcon = BitmapDescriptorFactory.FromResource(Resource.Drawable.ballicon_32);
            }

            //Disable Google MyLocation - A Compass control was overlapped by custom one
            map.UiSettings.MyLocationButtonEnabled = false;

            MapHelper.MapCursorIcon = MapCursorIcon;
            MapHelper.MapPositionIcon = MapPositionIcon;

            // With follow-me zoom on, the map starts at zoom 15. Otherwise the saved zoom is used,
            // which SwitchMode and OnPause store from BaseZoom.
            MapHelper.SetMap(map, App.Current.Settings.MapFollowMeSetsZoom ? 15F : App.Current.Settings.MapZoom);
            
            MapHelper.SetShowTraffic(App.Current.Settings.MapTraffic);
            // SetMapMode returns a pair. The second value is the centre-cross darkness, named
            // DarkMapCenterCross in the DayTime handler.
            bool mccDark = MapHelper.SetMapMode(App.Current.Settings.MapMode, App.Current.TrackingSystem.DayTime).Item2;
            MapHelper.SetPositionCursor(App.Current.Settings.MapStandardCursor, App.Current.TrackingSystem.MapSource);

            // MapHelper pulls marker bitmaps, speed-limit icons and speedtrap groups through these
            // delegates. GraphicsReady ensures markers already exist at this point.
            MapHelper.MarkersFactory = App.Current.GraphicSystem.GetMarker;
            MapHelper.SpeedLimitIconsFactory = App.Current.GraphicSystem.GetSpeedLimitIcon;

            MapHelper.GroupsFactory = App.Current.DetectionSystem;
            // Each POI type's default marker key combines its colour and icon index.
            // OnGraphicSystemChanged rebuilds the dictionary when markers change.
            MapHelper.DefaultPOITypesMarkerKeys = App.Current.AlertsManager.POITypes.ToDictionary(pt => pt.Key, pt => GraphicSystem.IconColorKey(pt.Value.ColorArgb, pt.Value.IconIndex));

            // These handlers are attached to a new helper each time, and the old helper is dropped
            // in SwitchMode, so handlers are not stacked up.
            MapHelper.CameraIdle += Map_CameraIdle;
            MapHelper.MapClick += Map_MapClick;
            MapHelper.CameraMoveStarted += Map_CameraMoveStarted;
            MapHelper.CameraMove += Map_CameraMove;
            MapHelper.MarkerClick += Map_MarkerClick;

            // When the last known location can be applied to the map source, the route and section
            // path are recalculated at once for the new map. Otherwise the camera moves to the
            // region's default position and zoom, if one is defined.
            if (App.Current.TrackingSystem.ApplyLastLocationToMapSource(await App.Current.LocProvider.GetLastKnownLocation()))
            {
                App.Current.DetectionSystem.ForceRouteUpdate(false);
                App.Current.WarningSystem.ForceSectionPathUpdate();
            }
            else
            {
                if (RegionalPreferences.DefaultPositions.TryGetValue(App.Current.RegionSystem.Region, out var dflt))
                {                    
                    map.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(dflt.Latitude, dflt.Longitude), dflt.Zoom));
                }
            }

            // The status bar stays dark over a dark map or while the toolbar is visible. Only a
            // light map with the toolbar hidden gets dark icons.
            MapCenterCross.DarkMode = mccDark;
            SetSystemStatusBarDark(mccDark || Toolbar.Visibility == ViewStates.Visible);
        }

        // All marks graphics as ready so SwitchMode skips its own rebuild. Marker and All refresh
        // the POI type marker keys on the current map, if one exists.
        private void OnGraphicSystemChanged(object sender, GraphicSystemChange e)
        {
            if (e == GraphicSystemChange.All)
            {
                GraphicsReady = true;
            }

            if (e == GraphicSystemChange.Marker || e == GraphicSystemChange.All)
            {
                if (MapHelper != null)
                {
                    MapHelper.DefaultPOITypesMarkerKeys = App.Current.AlertsManager.POITypes.ToDictionary(pt => pt.Key, pt => GraphicSystem.IconColorKey(pt.Value.ColorArgb, pt.Value.IconIndex));
                }
            }
        }

        // Runs on the UI thread because it touches map overlays. Markers are rebuilt only in map
        // mode, and the whole map content is refreshed together with the zoom label.
        private void OnSpeedtrapsChanged(object sender, System.EventArgs e)
        {
            RunOnUiThread(() =>
            {
                if (!DashboardMode)
                {
                    App.Current.GraphicSystem.CreateSpeedtrapMarkers(App.Current.DetectionSystem, App.Current.AlertsManager.POITypes);
                }

                if (MapHelper != null)
                {
                    MapHelper.UpdateContent(true, this, _Orientation);
                    UpdateZoomIndicator();
                }
            });
        }

        // Creates markers for the new speedtrap only in map mode, then adds it to the map if a map
        // exists. Unlike the bulk change, this does not switch to the UI thread.
        private void OnSpeedtrapAdded(object sender, Speedtrap e)
        {
            if (!DashboardMode)
            {
                App.Current.GraphicSystem.CreateSpeedtrapMarkers(e, App.Current.AlertsManager.POITypes);
            }

            MapHelper?.AddSpeedtrap(e, _Orientation);
        }

        private void OnSpeedtrapChanged(object sender, Speedtrap e)
        {
            if (!DashboardMode)
            {
                App.Current.GraphicSystem.CreateSpeedtrapMarkers(e, App.Current.AlertsManager.POITypes);
            }

            MapHelper?.UpdateSpeedtrap(e);
        }

        // Keeps at most one RadioWaves overlay, tied to the speedtrap being warned about. A
        // different speedtrap replaces the overlay. The same speedtrap only updates its alert
        // mode. Nothing happens without a map.
        private void OnWarningSystemMapVisualization(object sender, MapVisualizationEventArgs e)
        {
            if (MapHelper != null)
            {
                // Stopping and removing the old overlay before creating a new one ensures two
                // animations never run at once.
                if (e.Speedtrap != AnimatedSpeedtrap)
                {
                    if (RadioWaves != null)
                    {
                        RadioWaves.Stop();
                        MapFrame.RemoveView(RadioWaves);
                    }

                    if (e.Speedtrap != null && !e.Speedtrap.HideOnMap)
                    {
                        // The overlay is centred on the speedtrap's screen point and squashed to
                        // 0.75 high under auto-rotate. Speedtraps marked HideOnMap get no overlay,
                        // but are still recorded as the current one.
                        RadioWaves = new RadioWaves(this) { AlertMode = e.AlertMode, LayoutParameters = RadioWavesLayoutParams(e.Speedtrap), ScaleY = MapHelper.AutoRotateMode ? 0.75F : 1F };
                        MapFrame.AddView(RadioWaves);
                        RadioWaves.Start();
                    }
                    else
                    {
                        RadioWaves = null;
                    }

                    // The speedtrap is recorded even when it is null or hidden. Repeated events
                    // for it then take the cheap alert-mode path or do nothing.
                    AnimatedSpeedtrap = e.Speedtrap;
                }
                else
                {
                    if (e.Speedtrap != null && RadioWaves != null)
                        RadioWaves.AlertMode = e.AlertMode;
                }
            }
        }

        // Draws a path under the given id. ShowPIProperties uses a fixed id, so each new selection
        // replaces the previous outline.
        private void OnWarningSystemGeometryVisualization(object sender, GeometryVisualizationEventArgs e)
        {
            MapHelper?.ShowGeometry(e.Id, e.Path, e.StrokeColor);
        }

        // Moves the map's position continuously and, if the centre cross is showing, updates its
        // distance, time and bearing labels to the new location.
        private void TrackingSystem_MapUpdate(object sender, LocationTrackingSystem.TrackingSystemMapUpdateEventArgs e)
        {
            if (MapHelper != null)
            {
                MapHelper.UpdateMapPositionContinuous(e.NewLocation);

                if (MapCenterCross != null && MapCenterCross.Visibility == ViewStates.Visible)
                {
                    UpdateMapCenterCross();
                }
            }
        }

        // A lost signal tells the warning system and pushes the event's location to the map
        // source. A disabled provider shuts the warning system down. Both run on the UI thread.
        // Other event types are ignored.
        private void TrackingSystem_StateChanged(object sender, LocationTrackingSystem.TrackingSystemStateChangedEventArgs e)
        {
            if (e.EventType == LocationTrackingSystem.TrackingSystemEventType.NoSignalDetected)
            {
                RunOnUiThread(() =>
                {
                    App.Current.WarningSystem.OnSignalLost();
                    App.Current.TrackingSystem.MapSource.RaiseOnLocationChangedEvent(e.NewLocation);
                });
                return;
            }

            if (e.EventType == LocationTrackingSystem.TrackingSystemEventType.ProviderDisabled)
            {
                RunOnUiThread(() =>
                {
                    App.Current.WarningSystem.Shutdown();
                });
                return;
            }
        }

        // Reacts to tracking view-model changes: units update gauge labels and scale, day or night
        // switches themes where set to automatic, and speed changes refresh the gauge. SwitchMode
        // re-raises these properties after a mode change.
        private void TrackingSysViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                // A change of units also changes the scale maximum and the cross's distance units,
                // so both are refreshed.
                case nameof(ITrackingSystemProperties.Units):

                    DashboardGauge.UnitsLabel = App.Current.RegionSystem.SpeedUnits;
                    DashboardGauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;

                    if (MapCenterCross != null)
                    {
                        UpdateMapCenterCross();
                    }
                    break;

                case nameof(ITrackingSystemProperties.DayTime):

                    // In the dashboard only speedometer theme 2 follows the time of day. The sign
                    // copies the gauge's darkness.
                    if (DashboardMode)
                    {
                        if (App.Current.Settings.SpeedometerTheme == 2)
                        {
                            RunOnUiThread(() =>
                            {
                                DashboardGauge.DarkMode = !TrackingSysViewModel.DayTime;
                                SpeedLimit.DarkMode = DashboardGauge.DarkMode;
                            });
                        }
                    }
                    else if (App.Current.Settings.MapMode == 2)
                    {
                        // Only map mode 2 switches style with the time of day. The returned tuple
                        // sets the centre cross, the status bar and, under speedometer theme 2,
                        // the gauge and sign.
                        RunOnUiThread(() =>
                        {
                            var mode = MapHelper.SetMapMode(2, TrackingSysViewModel.DayTime);

                            if (MapCenterCross != null)
                            {
                                MapCenterCross.DarkMode = mode.DarkMapCenterCross;
                            }
                            SetSystemStatusBarDark(mode.DarkMapCenterCross);

                            if (App.Current.Settings.SpeedometerTheme == 2)
                            {
                                DashboardGauge.DarkMode = mode.DarkWidgets;
                                SpeedLimit.DarkMode = mode.DarkWidgets;
                            }
                        });
                    }

                    break;

                case nameof(ITrackingSystemProperties.SpeedFormatted):
                case nameof(ITrackingSystemProperties.AverageSpeedFormatted):

                    var warnings = App.Current.WarningSystem;

                    // The gauge takes speed in its display unit. Non-metric speed is multiplied by
                    // the miles-per-kilometre factor, so 100 becomes about 62.1. Alert flags and
                    // average-speed display come from the warning system.
                    DashboardGauge.SetTrackingValues(TrackingSysViewModel.Units == UnitsType.Metric ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427,
                        warnings.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, TrackingSysViewModel.AverageSpeedFormatted, warnings.GenericSpeedAlert, warnings.AvgSpeedAlert, warnings.DisplayAverageSpeed, TrackingSysViewModel.AverageIsGrowing);

                    // An empty formatted speed means there is no current speed, so the speed-limit
                    // sign's alert is cleared.
                    if (string.IsNullOrEmpty(TrackingSysViewModel.SpeedFormatted))
                    {
                        SpeedLimit.AlertLevel = AlertLevel.Zero;
                    }
                    break;

                case nameof(ITrackingSystemProperties.DynamicDataFail):

                    // The real-time failure icon appears only when real-time alerts are enabled.
                    // It is looked up by id on each change because it belongs to whichever layout
                    // is current.
                    RunOnUiThread(() =>
                    {
                        var icon = FindViewById<ImageView>(Resource.Id.rt_icon);
                        if (icon != null)
                        {
                            icon.Visibility = TrackingSysViewModel.DynamicDataFail && App.Current.Settings.UseRealtimeAlerts ? ViewStates.Visible : ViewStates.Invisible;
                        }
                    });
                    break;

                case nameof(ITrackingSystemProperties.AccuracyFullyFormatted):
                    break;

                case nameof(ITrackingSystemProperties.TotalDistanceFullyFormatted):
                    break;
            }
        }

        // Updates the speed-limit sign and the drawer header counters from the detection view
        // model, always on the UI thread.
        private void DetectionSysViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case nameof(IDetectionSystemProperties.MaxSpeedFormatted):

                    // The value is read before posting, so the UI applies the limit that was
                    // current when the event fired. An empty limit hides the sign.
                    string speed = DetectionSysViewModel.MaxSpeedFormatted;
                    RunOnUiThread(() =>
                    {
                        SpeedLimit.Visibility = string.IsNullOrEmpty(speed) ? ViewStates.Invisible : ViewStates.Visible;
                        SpeedLimit.SpeedLimit = speed;
                    });
                    break;

                case nameof(IDetectionSystemProperties.WayName):
                    break;

                case nameof(IDetectionSystemProperties.TotalSpeedtraps):

                    // Counters go into views in the drawer header that CreateMainUI inflated once,
                    // so they survive mode switches.
                    RunOnUiThread(() => { var t = NavigationHeader.FindViewById<TextView>(Resource.Id.nav_stat_total_data); t.Text = DetectionSysViewModel.TotalSpeedtraps.ToString(); });                    
                    break;

                case nameof(IDetectionSystemProperties.ActiveSpeedtraps):

                    RunOnUiThread(() => { var t = NavigationHeader.FindViewById<TextView>(Resource.Id.nav_act_total_data); t.Text = DetectionSysViewModel.ActiveSpeedtraps.ToString(); });
                    break;

                case nameof(IDetectionSystemProperties.ActiveRealtimes):

                    RunOnUiThread(() => { var t = NavigationHeader.FindViewById<TextView>(Resource.Id.nav_act_rtdata_data); t.Text = DetectionSysViewModel.ActiveRealtimes.ToString(); });
                    break;
            }
        }

        // Dims the screen while driving steadily without warnings. Brightness 0 means the darkest
        // override, and BrightnessOverrideNone (a negative value) means the system default, so
        // checks for 0 or more detect an active override. Nothing happens while the toolbar is
        // shown.
        private void WarningSystem_Visualization(object sender, VisualizationEventArgs e)
        {
            if (ManageBrightness)
            {
                // In the increased daytime state any override is removed and the counter is left
                // as it is.
                if (TrackingSysViewModel.IncreasedDayTime)
                {
                    WindowManagerLayoutParams layout = Window.Attributes;
                    if (layout.ScreenBrightness >= 0F)
                    {
                        layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
                        Window.Attributes = layout;
                    }
                }
                else
                {
                    // Dimming applies only in the dashboard or in map mode 2. In other map modes
                    // any override is removed.
                    bool screenControl = DashboardMode || App.Current.Settings.MapMode == 2;

                    WindowManagerLayoutParams layout = Window.Attributes;

                    if (screenControl)
                    {
                        // Any active warning restores normal brightness at once, whatever the
                        // counter value.
                        if (e.Warnings != null && e.Warnings.Count > 0)
                        {
                            if (layout.ScreenBrightness >= 0F)
                            {
                                layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
                                Window.Attributes = layout;
                            }
                        }
                        else
                        {
                            // Above 40 the counter climbs once per event, and dimming starts on
                            // the event after it reaches 5. For example, six events at 50 give
                            // counter values 1 to 5 and then brightness 0. Later events at 30
                            // count down 4, 3, 2, 1, 0 while staying dim, and the next event
                            // restores brightness.
                            float prevBrightness = layout.ScreenBrightness;
                            if (TrackingSysViewModel.Speed > 40F)
                            {
                                if (_BrightnessCounter < 5)
                                {
                                    _BrightnessCounter++;
                                }
                                else
                                {
                                    layout.ScreenBrightness = 0F;
                                }
                            }
                            else if (_BrightnessCounter > 0)
                            {
                                _BrightnessCounter--;
                            }
                            else
                            {
                                layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
                            }

                            // The window attributes are written back only when the value actually
                            // changed, which avoids a window update on every event.
                            if (prevBrightness != layout.ScreenBrightness)
                            {
                                Window.Attributes = layout;
                            }
                        }
                    }
                    else if (layout.ScreenBrightness >= 0F)
                    {
                        layout.ScreenBrightness = WindowManagerLayoutParams.BrightnessOverrideNone;
                        Window.Attributes = layout;
                    }
                }
            }
        }

        // Only Indication changes matter. They refresh the sign's alert level and the gauge's
        // alert flags with the same speed conversion as the speed handler.
        private void WarningSystem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(App.Current.WarningSystem.Indication))
            {
                var warnings = App.Current.WarningSystem;

                SpeedLimit.AlertLevel = warnings.SpeedLimitAlert;

                DashboardGauge.SetTrackingValues(TrackingSysViewModel.Units == UnitsType.Metric ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427,
                    warnings.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, TrackingSysViewModel.AverageSpeedFormatted, warnings.GenericSpeedAlert, warnings.AvgSpeedAlert, warnings.DisplayAverageSpeed, TrackingSysViewModel.AverageIsGrowing);
            }
        }

        // When limits are shown on the map, the route is split into polylines off the UI thread
        // and then drawn on it. When they are not shown, only a null route clears the drawn lines.
        // Nothing happens without a map.
        private void DetectionSystem_OSMRouteChanged(object sender, OSMRoadNetworkQueryResult e)
        {
            if (MapHelper != null)
            {
                if (App.Current.Settings.MaxSpeedShowOnMap)
                {
                    var polylines = OSMRouteToPolylines(e);
                    RunOnUiThread(() =>
                    {                        
                        MapHelper.UpdateMapPolylineWithLimits(polylines);
                    });
                }
                else
                {                    
                    if (e == null)
                        RunOnUiThread(() =>
                        {                            
                            MapHelper.UpdateMapPolylineWithLimits(null);
                        });
                }
            }
        }

        // Applies single settings changes by key. Map-related keys do nothing in dashboard mode
        // because MapHelper is null. Keys that need the last location await it, so this handler is
        // async void.
        private async void OnSettingsChanged(object sender, string e)
        {
            switch (e)
            {
                case "Screen_Keep_on":

                    // SetFlags with the KeepScreenOn mask sets or clears only that flag. Passing 0
                    // as the value clears it.
                    Window.SetFlags(App.Current.Settings.ScreenKeepOn ? WindowManagerFlags.KeepScreenOn : 0, WindowManagerFlags.KeepScreenOn);
                    break;

                case "LookAndFeel_Speedometer_Scale_Show":

                    DashboardGauge.ShowScale = App.Current.Settings.SpeedometerScaleShow  ;
                    break;

                case "LookAndFeel_Speedometer_Scale_Range":

                    DashboardGauge.ScaleValueMax = App.Current.Settings.SpeedometerScaleRangeValue;
                    break;

                // Recomputes gauge and sign darkness with the same rules SwitchMode uses for the
                // current mode.
                case "LookAndFeel_Speedometer_Theme":                   

                    if (DashboardMode)
                    {
                        int gt = App.Current.Settings.SpeedometerTheme;
                        bool darkTheme = gt == 1 || (gt == 2 && !App.Current.TrackingSystem.DayTime);
                        DashboardGauge.DarkMode = darkTheme;
                        SpeedLimit.DarkMode = darkTheme;
                    }
                    else
                    {                        
                        int gt = App.Current.Settings.SpeedometerTheme;
                        int mt = App.Current.Settings.MapMode;
                        bool darkWidgetsTheme = (mt == 1 || mt == 3 || (mt == 2 && !App.Current.TrackingSystem.DayTime));
                        DashboardGauge.DarkMode = gt == 1 || (gt == 2 && darkWidgetsTheme);
                        SpeedLimit.DarkMode = darkWidgetsTheme;
                    }
                    break;

                case "LookAndFeel_Map_Light_Theme":

                    // A result of 2 or more makes the centre cross dark. Without a map helper the
                    // result becomes -1, so the cross would be light, but the cross is null then
                    // anyway.
                    int res = MapHelper?.SetMapLightTheme(App.Current.Settings.MapLightTheme) ?? -1;
                    if (MapCenterCross != null)
                    {
                        MapCenterCross.DarkMode = res >= 2;
                    }
                    break;

                case "LookAndFeel_Map_Dark_Theme":

                    int res2 = MapHelper?.SetMapDarkTheme(App.Current.Settings.MapDarkTheme) ?? -1;
                    if (MapCenterCross != null)
                    {
                        MapCenterCross.DarkMode = res2 >= 2;
                    }
                    break;
                
                case "LookAndFeel_Map_Auto_Zoom":

                    MapHelper?.SetAutoZoomMode(App.Current.Settings.MapAutoZoom, await App.Current.LocProvider.GetLastKnownLocation());
                    break;

                case "LookAndFeel_Map_FollowMe_Sets_Zoom":

                    if (MapHelper != null) MapHelper.FollowMeSetsZoom = App.Current.Settings.MapFollowMeSetsZoom;
                    break;


                case "LookAndFeel_Map_Standard_Cursor":

                    if (MapHelper != null)
                    {
                        // After switching the cursor type, the last location is applied again so
                        // that the new cursor appears at once instead of waiting for the next fix.
                        MapHelper.SetPositionCursor(App.Current.Settings.MapStandardCursor, App.Current.TrackingSystem.MapSource);
                        App.Current.TrackingSystem.ApplyLastLocationToMapSource(await App.Current.LocProvider.GetLastKnownLocation());
                    }
                    break;
            }
        }

        //Dialog events 
        private void AllowLocationButton_Click(object sender, System.EventArgs e)
        {
            // The button is disabled so that repeated taps do not send duplicate requests while
            // the system dialog is open.
            AllowLocationButton.Enabled = false;
            ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.AccessFineLocation }, PERMISSIONS_REQUEST_CODE);
        }

        // Both buttons are disabled during the request. The result handler builds the main UI
        // whatever the answer.
        private void AllowBluetooth_Click(object sender, EventArgs e)
        {
            AllowBluetoothButton.Enabled = false;
            SkipBluetoothButton.Enabled = false;
            ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.BluetoothConnect }, PERMISSIONS_REQUEST_CODE);
        }

        private void SkipBluetooth_Click(object sender, EventArgs e)
        {
            // Skipping builds the main UI without Bluetooth permission. ActivityMode becomes 1,
            // and the permission-screen buttons are detached there.
            CreateMainUI(false);
        }

        // Switches the button icon to the active variant and re-enters track-me mode at the last
        // acquired location. The centre cross hides because the map will follow the user again.
        private void TrackMeButton_Click(object sender, System.EventArgs e)
        {
            TrackMeButton.SetImageResource(Resource.Drawable.trackme_48_gr);
            MapHelper.SetTrackMeMode(App.Current.TrackingSystem.LastAcquiredLocation);

            if (MapCenterCross != null)
            {
                MapCenterCross.Visibility = ViewStates.Invisible;
            }
        }

        // A successful zoom keeps the toolbar shown by cancelling any pending hide. A failed zoom
        // leaves any scheduled hide in place.
        private void ZoomPlusButton_Click(object sender, System.EventArgs e)
        {
            if (MapHelper.ZoomIn())
            {
                //Cancel hiding if we zoomed the map.
                CancelToolbarHiding();
            }
        }

        private void ZoomMinusButton_Click(object sender, EventArgs e)
        {
            if (MapHelper.ZoomOut())
            {
                //Cancel hiding if we zoomed the map.
                CancelToolbarHiding();
            }
        }

        // When the camera stops in track-me mode with the toolbar shown, a hide is scheduled in 5
        // s. The map content and zoom label are refreshed on every idle.
        private void Map_CameraIdle(object sender, System.EventArgs e)
        {
            if (SupportActionBar.IsShowing && MapHelper.TrackMeMode)
            {
                HideToolbar(5000);
            }

            MapHelper.UpdateContent(false, this, _Orientation);
            UpdateZoomIndicator();
        }

        private void Map_CameraMoveStarted(object sender, GoogleMap.CameraMoveStartedEventArgs e)
        {
            // Camera moves during track-me come from following the user and are ignored here. Any
            // other move counts as user panning: it shows the toolbar or keeps it shown, resets
            // the track-me icon and shows the centre cross.
            if (!MapHelper.TrackMeMode)
            {
                if (SupportActionBar.IsShowing)
                {
                    CancelToolbarHiding();
                }
                else
                {
                    ShowToolbar();
                }

                TrackMeButton.SetImageResource(Resource.Drawable.trackme_48);

                if (MapCenterCross != null)
                {
                    UpdateMapCenterCross();
                    MapCenterCross.Visibility = ViewStates.Visible;
                }
            }
        }

        // While the camera moves, the overlay follows its speedtrap's new screen point, and a
        // visible centre cross updates its labels.
        private void Map_CameraMove(object sender, System.EventArgs e)
        {
            if (RadioWaves != null)
            {
                UpdateRadioWavesLayoutParams(RadioWaves, AnimatedSpeedtrap);
            }

            if (MapCenterCross != null && MapCenterCross.Visibility == ViewStates.Visible)
            {
                UpdateMapCenterCross();
            }
        }

        // A tap while the toolbar shows cancels a pending hide. If none was pending, the toolbar
        // hides at once. A tap while it is hidden shows it.
        private void Map_MapClick(object sender, GoogleMap.MapClickEventArgs e)
        {
            if (SupportActionBar.IsShowing)
            {
                if (!CancelToolbarHiding())
                {
                    HideToolbar(0);
                }
            }
            else
            {
                ShowToolbar();
            }
        }

        private void Map_MarkerClick(object sender, SpeedtrapMapMarker e)
        {
            ShowPIProperties(e.Speedtrap);
        }

        // The dashboard's tap handler uses the same toggle rules as Map_MapClick.
        private void ContentFrame_Click(object sender, System.EventArgs e)
        {
            if (SupportActionBar.IsShowing)
            {
                if (!CancelToolbarHiding())
                {
                    HideToolbar(0);
                }
            }
            else
            {
                ShowToolbar();
            }
        }

        // A NotHere report with no text needs confirmation before sending. Any other report, or
        // NotHere with text, is sent directly through the map feedback method.
        private void SendFeedbackFromMap(Speedtrap speedtrap, SpeedtrapFeedbackType fbType, string text)
        {
            if (fbType == SpeedtrapFeedbackType.NotHere && string.IsNullOrEmpty(text))
            {
                AlertDialog dialog = null;
                AlertDialog.Builder tst = new AlertDialog.Builder(this).
                            SetTitle(Resources.GetString(Resource.String.dialog_title_warning)).
                            SetMessage(Resources.GetString(Resource.String.message_feedback_notice)).
                            SetPositiveButton(Resources.GetString(Resource.String.dialog_confirm), (dlg, ev) =>
                            {
                                dialog.Hide();                               
                                App.Current.SendSpeedtrapFeedback(speedtrap, fbType, SpeedtrapFeedbackMethod.Map, text);
                            }).
                            SetNegativeButton(Resources.GetString(Resource.String.dialog_cancel), (EventHandler<DialogClickEventArgs>)null);
                dialog = tst.Create();
                dialog.Show();
            }
            else
            {              
                App.Current.SendSpeedtrapFeedback(speedtrap, fbType, SpeedtrapFeedbackMethod.Map, text);
            }
        }

        // Shows a dialog with details for a tapped speedtrap and draws its path or section route
        // on the map. When the source supports it, the dialog fetches live feedback statistics and
        // updates itself. When feedback is allowed, it adds a Send button whose enabled state
        // follows the chosen feedback type and the text.
        private void ShowPIProperties(Speedtrap speedtrap)
        {
            // Called for each speedtrap whose feedback was updated. Type 5 gets the realtime
            // mobile type when its last like is newer than the region's lifetime in hours, or when
            // likes exceed dislikes with either a dislike or at least two likes. For example, 2
            // likes and 0 dislikes qualify, but 1 like and 0 dislikes without a recent like do
            // not. The speedtrap is always refreshed in detection.
            static void onFeedbackUpdated(GeoJsonSpeedtrapFeedback feedback, Speedtrap sp)
            {
                if (sp.SpeedtrapType == 5)
                {
                    if (DateTime.UtcNow.Subtract((feedback.LastLike ?? DateTimeOffset.MinValue).UtcDateTime).TotalHours < RegionalPreferences.MobileSpeedtrapLifetime(App.Current.RegionSystem.Region)
                        || sp.Likes > sp.Dislikes && (sp.Dislikes > 0 || sp.Likes > 1))
                    {
                        App.Current.AlertsManager.AssignRealtimeMobileType(sp);
                    }
                }

                App.Current.DetectionSystem.ForceSpeedtrapUpdate(sp);
            }

            double secondRoadSz = -1;
            // Section-camera starts and types 4 and 100014 get the full section route, which also
            // reports the second road length through secondRoadSz. Others use their own geometry
            // path, which may be null.
            IList<CartesianValue> routeToNode = (speedtrap.IsSectionCameraStart || speedtrap.SpeedtrapType == 4 || speedtrap.SpeedtrapType == 100014) ? App.Current.DetectionSystem.BuildFullSectionRoute(speedtrap, out secondRoadSz) : speedtrap.GeometryPath;
            if (routeToNode != null)
            {
                // The outline uses the alert colour when there is one, otherwise a fixed fallback
                // colour. With no route, the outline under the same id is cleared.
                MapHelper.ShowGeometry("#Default_Geometry#", routeToNode, speedtrap.Alert != null ? (uint)speedtrap.Alert.ColorArgb : 0xD0D50000);
            }
            else
            {                
                MapHelper.ShowGeometry("#Default_Geometry#", null, 0);
            }

            View view = LayoutInflater.From(this).Inflate(Resource.Layout.dialog_pi1, null);

            // The title is the alert name. Without an alert, the POI type name is used, and "POI"
            // if that name is empty.
            string dialogTitle = null;
            if (speedtrap.Alert != null)
            {
                dialogTitle = speedtrap.Alert.Name;
            }
            else if (string.IsNullOrEmpty(dialogTitle = POIType.POITypeName(speedtrap.SpeedtrapType, App.Current.RegionSystem.Language)))
            {
                dialogTitle = "POI";
            }

            // A second direction of 0 or more adds a translated marker to the title. A second road
            // length above 0 adds that distance between arrows.
            if (speedtrap.SecondDir >= 0)
            {
                dialogTitle += " " + MultilanguageText.Translate(40, App.Current.RegionSystem.Language);
            }

            if (secondRoadSz > 0)
            {
                dialogTitle += " ↑" + App.Current.RegionSystem.ConvertAndFormatDistance(secondRoadSz, true, ' ') + "↑";
            }

            // Reads the spinner position and maps it by index to a feedback type. Empty text
            // blocks WrongLimit and OtherProblem reports, which need a description.
            EventHandler<DialogClickEventArgs> onSend = (sender, e) =>
            {
                string text = view.FindViewById<EditText>(Resource.Id.pi_meta_input)?.Text;
                Spinner spinner = view.FindViewById<Spinner>(Resource.Id.pi_feedback_type);
                // Spinner positions 0 to 4 map to NotHere, WrongLimit, BadLocation, OtherProblem
                // and Confirmed. The layout's spinner entries must stay in that order.
                SpeedtrapFeedbackType feedbackType = new SpeedtrapFeedbackType[] { SpeedtrapFeedbackType.NotHere, SpeedtrapFeedbackType.WrongLimit, SpeedtrapFeedbackType.BadLocation, SpeedtrapFeedbackType.OtherProblem, SpeedtrapFeedbackType.Confirmed }[spinner.SelectedItemPosition];
                if (!(string.IsNullOrEmpty(text) && (feedbackType == SpeedtrapFeedbackType.WrongLimit || feedbackType == SpeedtrapFeedbackType.OtherProblem)))
                {
                    SendFeedbackFromMap(speedtrap, feedbackType, text);
                }
            };

            AlertDialog.Builder tst = new AlertDialog.Builder(this).
                        SetTitle(dialogTitle).
                        SetView(view).
                        SetNegativeButton(Resources.GetString(Resource.String.dialog_close), (EventHandler<DialogClickEventArgs>)null);

            // Declared before refreshStats and the spinner handler so that they can capture it. It
            // is only assigned after tst.Create, which is why refreshStats is called after that
            // point.
            AlertDialog dialog = null;

            // Requests feedback statistics for this speedtrap with authentication. On a non-empty
            // successful reply it updates counters, comments and lifetime in the open dialog.
            // Dismissing the dialog cancels the request.
            void refreshStats()
            {
                var client = new SimpleCommClient
                {
                    Method = System.Net.Http.HttpMethod.Get,
                    AuthRequired = true,
                    Url = $"https://{App.Current.APIHost}/v1/poi/feedback?id={speedtrap.Id}"
                };

                client.OperationCompleted += (sender, e) =>
                {
                    if (e.CompleteStatus == CommunicationStatus.Success && !string.IsNullOrWhiteSpace(e.Result))
                    {
                        // UpdateStats runs onFeedbackUpdated for the speedtrap, so its type and
                        // detection state may change before the labels are refreshed.
                        SpeedtrapStats.UpdateStats([speedtrap], SpeedtrapStats.GetFeedbacks(e.Result), onFeedbackUpdated);

                        view.FindViewById<TextView>(Resource.Id.pi_meta_likes_value).Text = speedtrap.Likes.ToString();
                        view.FindViewById<TextView>(Resource.Id.pi_meta_dislikes_value).Text = speedtrap.Dislikes.ToString();
                        // The custom format's positive section gives a percentage, and the
                        // negative and zero sections print the literal "0 %". For example, 0.85
                        // shows as "85%" and -0.2 as "0 %".
                        view.FindViewById<TextView>(Resource.Id.pi_meta_reliability_value).Text = speedtrap.Reliability.ToString("#%;\\0 \\%;\\0 \\%");
                        var comment = speedtrap.CommentsFormatted;
                        if (!string.IsNullOrEmpty(comment))
                        {
                            var commentBox = view.FindViewById<TextView>(Resource.Id.pi_meta_comment_value);
                            commentBox.Visibility = ViewStates.Visible;
                            commentBox.Text = comment;
                        }
                        if (speedtrap.IsRealtime)
                        {
                            // Realtime age is shown as days.hours:minutes. For example, 1 day, 3
                            // hours and 5 minutes shows as "1.03:05".
                            view.FindViewById<TextView>(Resource.Id.pi_livetime_value).Text = DateTime.UtcNow.Subtract(speedtrap.Lifetime).ToString(@"d\.hh\:mm");
                        }
                    }
                };

                // Subscribing here requires that dialog is already created, which the call order
                // at the end of the method ensures.
                dialog.DismissEvent += delegate
                {
                    client.CancelCommunication();
                };

                App.Current.CommSystem.AddClient(client);
            }

            RadarSource radarSource = App.Current.RadarSourcesManager.FindRadarSource(speedtrap.Source);

            View vw;
            TextView vwin;
            // DirType 0 shows "-". A second direction of 0 or more shows Direction as stored and
            // SecondDir converted from radians, so 90 and π give "90, 180". DirType above 1 shows
            // the direction and its opposite, otherwise a single direction. A rear-facing
            // speedtrap gets a translated suffix.
            var directionStr = (speedtrap.DirType == 0 ? "-" : (speedtrap.SecondDir >= 0 ? string.Format("{0:F0}, {1:F0}", speedtrap.Direction, speedtrap.SecondDir * 180 / Math.PI) :
                                        ((speedtrap.DirType > 1) ? string.Format("{0:F0}, {1:F0}", speedtrap.Direction, speedtrap.OppositeDirection) : speedtrap.Direction.ToString("F0")))) +
                                (speedtrap.RearFacing ? " " + MultilanguageText.Translate(50, App.Current.RegionSystem.Language) : "");

            // Regions that hide coordinates show "-" for latitude and longitude and omit the id
            // line. The format arguments keep their positions either way.
            bool displayCoordinates = RegionalPreferences.DisplayPOICoordinate(App.Current.RegionSystem.Region);
            var sourceName = radarSource != null ? radarSource.Name : "-";
            var mapLink = radarSource?.MapLink(speedtrap.Longitude, speedtrap.Latitude, speedtrap.Id);
            string units = App.Current.RegionSystem.SpeedUnits;
            // A limit of 0 or less shows "-". A second limit is appended, giving for example "50
            // km/h, 70 km/h" with the region's unit label.
            var limitStr = speedtrap.SpeedLimit > 0 ? speedtrap.SpeedLimit.ToString("F0") + " " + units : "-";
            if (speedtrap.ExtraInfo != null && speedtrap.ExtraInfo.Speed2 > 0)
            {
                limitStr += ", " + speedtrap.ExtraInfo.Speed2.ToString("F0") + " " + units;
            }
           
            vwin = view.FindViewById<TextView>(Resource.Id.pi_meta_general);
            // With a map link, the HTML template makes the link clickable through
            // LinkMovementMethod. Without one, the plain template is used with line breaks instead
            // of br tags.
            if (!string.IsNullOrEmpty(mapLink))
            {              
                vwin.SetText(Html.FromHtml(string.Format(App.Context.GetString(Resource.String.pi_meta_general_3),
                                                        displayCoordinates ? ("Id : " + speedtrap.Id + "<br/>") : null,
                                                        displayCoordinates ? speedtrap.Latitude.ToString("F6") : "- ",
                                                        displayCoordinates ? speedtrap.Longitude.ToString("F6") : "-",
                                                        speedtrap.SpeedtrapType,
                                                        directionStr, limitStr, sourceName, mapLink), FromHtmlOptions.ModeLegacy), TextView.BufferType.Spannable);
                vwin.MovementMethod = LinkMovementMethod.Instance;
            }
            else
            {
                vwin.Text = string.Format(App.Context.GetString(Resource.String.pi_meta_general),
                                                        displayCoordinates ? ("Id : " + speedtrap.Id + "\n") : null,
                                                        displayCoordinates ? speedtrap.Latitude.ToString("F6") : "- ",
                                                        displayCoordinates ? speedtrap.Longitude.ToString("F6") : "-",
                                                        speedtrap.SpeedtrapType,
                                                        directionStr, limitStr, sourceName);
            }

            vw = view.FindViewById<LinearLayout>(Resource.Id.piCommentBox);
            if (!string.IsNullOrWhiteSpace(speedtrap.Description))
            {
                vwin = view.FindViewById<TextView>(Resource.Id.pi_comment);
                vwin.Text = speedtrap.Description;
            }
            else
            {
                vw.Visibility = ViewStates.Gone;
            }

            vw = view.FindViewById<LinearLayout>(Resource.Id.piDeviceModelBox);
            if (speedtrap.ExtraInfo != null && !string.IsNullOrWhiteSpace(speedtrap.ExtraInfo.DeviceModel))
            {
                vwin = view.FindViewById<TextView>(Resource.Id.pi_device_model);
                vwin.Text = speedtrap.ExtraInfo.DeviceModel;
            }
            else
            {
                vw.Visibility = ViewStates.Gone;
            }

            vwin = view.FindViewById<TextView>(Resource.Id.default_icon_like);
            vwin.SetTypeface(App.IconFont, global::Android.Graphics.TypefaceStyle.Normal);

            vwin = view.FindViewById<TextView>(Resource.Id.default_icon_dislike);
            vwin.SetTypeface(App.IconFont, global::Android.Graphics.TypefaceStyle.Normal);

            vwin = view.FindViewById<TextView>(Resource.Id.pi_meta_reliability_value);
            // Initial values come from the speedtrap already in memory. refreshStats may replace
            // them once the request completes.
            vwin.Text = speedtrap.Reliability.ToString("#%;\\0 \\%;\\0 \\%");

            vwin = view.FindViewById<TextView>(Resource.Id.pi_meta_likes_value);
            vwin.Text = speedtrap.Likes.ToString();

            vwin = view.FindViewById<TextView>(Resource.Id.pi_meta_dislikes_value);
            vwin.Text = speedtrap.Dislikes.ToString();

            vw = view.FindViewById<LinearLayout>(Resource.Id.piMetaTimeLiveBox);
            if (speedtrap.IsRealtime)
            {
                vwin = view.FindViewById<TextView>(Resource.Id.pi_livetime_value);
                vwin.Text = DateTime.UtcNow.Subtract(speedtrap.Lifetime).ToString(@"d\.hh\:mm");
            }
            else
            {
                vw.Visibility = ViewStates.Gone;
            }


            vw = view.FindViewById<LinearLayout>(Resource.Id.schedule_layout);
            if (speedtrap.IsScheduled)
            {
                vwin = view.FindViewById<TextView>(Resource.Id.pi_schedule_value);
                vwin.Text = speedtrap.SchedulesFormatted(App.Context.GetString(Resource.String.pi_schedule_short), units);
            }
            else
            {
                vw.Visibility = ViewStates.Gone;
            }

            vw = view.FindViewById<LinearLayout>(Resource.Id.pi_feedback_layout);
            // Send exists only for speedtraps that accept map feedback. Otherwise the feedback
            // section is hidden and no Send button is added.
            if (speedtrap.AllowFeedbackFromMap)
            {
                tst = tst.SetNeutralButton(Resources.GetString(Resource.String.dialog_send), onSend);
                view.FindViewById<Spinner>(Resource.Id.pi_feedback_type).ItemSelected +=
                    new EventHandler<AdapterView.ItemSelectedEventArgs>(
                        (sender, e) =>
                        {
                            var text = view.FindViewById<EditText>(Resource.Id.pi_meta_input);

                            // Positions 0, 2 and 4 always enable Send. Positions 1 and 3 need
                            // non-blank text, matching the check in onSend.
                            switch (e.Position)
                            {
                                //not here, bad location, confirmed
                                case 0:
                                case 2:
                                case 4:
                                    text.Hint = Resources.GetString(Resource.String.pi_feedback_description);
                                    dialog.GetButton(((int)DialogButtonType.Neutral)).Enabled = true;
                                    break;

                                //wrong limit
                                case 1:
                                    text.Hint = Resources.GetString(Resource.String.pi_feedback_wrong_limit);
                                    dialog.GetButton(((int)DialogButtonType.Neutral)).Enabled = !string.IsNullOrWhiteSpace(text.Text);
                                   break;

                                //other
                                case 3:
                                    text.Hint = Resources.GetString(Resource.String.pi_feedback_other);
                                    dialog.GetButton(((int)DialogButtonType.Neutral)).Enabled = !string.IsNullOrWhiteSpace(text.Text);
                                    break;
                            }
                        });

                // On text changes, any text enables Send. Empty text keeps it enabled only for
                // positions 0 and 2.
                view.FindViewById<EditText>(Resource.Id.pi_meta_input).AfterTextChanged += delegate (object sender, Android.Text.AfterTextChangedEventArgs e)
                        {
                            bool enabled;
                            if (TextUtils.IsEmpty(e.Editable))
                            {
                                var idx = view.FindViewById<Spinner>(Resource.Id.pi_feedback_type).SelectedItemPosition;
                                enabled = idx == 0 || idx == 2;
                            }
                            else
                            {
                                enabled = true;
                            }
                            dialog.GetButton(((int)DialogButtonType.Neutral)).Enabled = enabled;
                        };
            }
            else
            {
                vw.Visibility = ViewStates.Gone;
            }

            // The dialog is created before refreshStats runs, because the request handler
            // subscribes to the dialog's dismiss event.
            dialog = tst.Create();

            //refresh stats
            if (radarSource != null && radarSource.SupportsStatsUpdate)
            {
                // Statistics are requested only when the speedtrap's source is known and supports
                // stats updates. Other dialogs show the stored values.
                refreshStats();
            }

            dialog.Show();
        }

        // Lets the user pick map mode 0 to 3 and toggle auto zoom. Apply changes only what differs
        // from current settings and restyles the gauge, sign, cross and status bar to the new
        // mode.
        private void ShowMapModeDialog()
        {
            View view = LayoutInflater.From(this).Inflate(Resource.Layout.dialog_mapmode1, null);

            // Radio button order is the map mode number: the button at index i is mode i.
            int[] buttons = new int[] { Resource.Id.mapmode_0_RadioButton, Resource.Id.mapmode_1_RadioButton, Resource.Id.mapmode_2_RadioButton, Resource.Id.mapmode_3_RadioButton };
            int mapMode = App.Current.Settings.MapMode;
            // An out-of-range stored mode leaves no button checked. Apply then changes no mode.
            if (mapMode >= 0 && mapMode < buttons.Length)
            {
                var mapModeButton = view.FindViewById<RadioButton>(buttons[mapMode]);
                if (mapModeButton != null)
                {
                    mapModeButton.Checked = true;
                }
            }

            CheckBox cb1 = view.FindViewById<CheckBox>(Resource.Id.mapAutoZoom);
            if (cb1 != null)
            {
                cb1.Checked = App.Current.Settings.MapAutoZoom;
            }

            EventHandler<DialogClickEventArgs> onSend = async (sender, e) =>
            {
                for (int i = 0; i < buttons.Length; i++)
                {
                    var button = view.FindViewById<RadioButton>(buttons[i]);
                    if (button != null && button.Checked)
                    {
                        // Only the first checked button is used. Choosing the current mode again
                        // skips the restyle.
                        if (App.Current.Settings.MapMode != i)
                        {
                            App.Current.Settings.MapMode = i;
                            (bool darkWidgets, bool mccDark) = MapHelper.SetMapMode(i, App.Current.TrackingSystem.DayTime);

                            // The gauge follows map darkness only under speedometer theme 2, while
                            // the sign always follows it.
                            if (App.Current.Settings.SpeedometerTheme == 2)
                            {
                                DashboardGauge.DarkMode = darkWidgets;
                            }
                            SpeedLimit.DarkMode = darkWidgets;

                            if (MapCenterCross != null)
                            {
                                MapCenterCross.DarkMode = mccDark;
                            }
                            SetSystemStatusBarDark(mccDark || Toolbar.Visibility == ViewStates.Visible);

                        }

                        break;
                    }
                }

                // Auto zoom is stored and applied with the last known location, so the change
                // takes effect immediately.
                if (cb1 != null && cb1.Checked != App.Current.Settings.MapAutoZoom)
                {
                    App.Current.Settings.MapAutoZoom = cb1.Checked;
                    MapHelper.SetAutoZoomMode(App.Current.Settings.MapAutoZoom, await App.Current.LocProvider.GetLastKnownLocation());
                }
            };

            AlertDialog dialog = new AlertDialog.Builder(this).
                        SetTitle(Resources.GetString(Resource.String.navigation_camera_options)).
                        SetView(view).
                        SetPositiveButton(Resources.GetString(Resource.String.dialog_apply), onSend).
                        SetNegativeButton(Resources.GetString(Resource.String.dialog_cancel), (EventHandler<DialogClickEventArgs>)null).
                        Create();
            dialog.Show();
        }

        // Builds a square of radiowaves_size centred on the speedtrap's screen point by offsetting
        // the top-left margins by half the size. For example, size 200 at point (500, 300) gives
        // margins (400, 200).
        private FrameLayout.LayoutParams RadioWavesLayoutParams(Speedtrap speedtrap)
        {
            Android.Graphics.Point sPoint = MapHelper.ToScreenLocation(new LatLng(speedtrap.Latitude, speedtrap.Longitude));
            int nsize = this.Resources.GetDimensionPixelSize(Resource.Dimension.radiowaves_size) ;
            FrameLayout.LayoutParams layoutParams = new FrameLayout.LayoutParams(nsize, nsize)
                {
                    Gravity = GravityFlags.Top | GravityFlags.Left
                };
            layoutParams.SetMargins(sPoint.X - nsize / 2, sPoint.Y - nsize / 2, 0, 0);
            return layoutParams;
        }

        // Reuses the existing layout parameters and re-centres them on the speedtrap's current
        // screen point. A null speedtrap or other parameter type is left unchanged.
        private void UpdateRadioWavesLayoutParams(RadioWaves radioWaves, Speedtrap speedtrap)
        {
            if (speedtrap != null)
            {
                if (radioWaves.LayoutParameters is FrameLayout.LayoutParams layoutParams)
                {
                    Android.Graphics.Point sPoint = MapHelper.ToScreenLocation(new LatLng(speedtrap.Latitude, speedtrap.Longitude));
                    layoutParams.SetMargins(sPoint.X - layoutParams.Width / 2, sPoint.Y - layoutParams.Height / 2, 0, 0);
                    radioWaves.LayoutParameters = layoutParams;
                }
            }
        }

        // Splits a route into consecutive polylines with equal speed limits, each tagged with its
        // limit, units and first point. Routes that are null or have fewer than two points give
        // null, which clears the map lines.
        private static List<MapRouteWithLimits> OSMRouteToPolylines(OSMRoadNetworkQueryResult query)
        {
            if (query == null || query.RoutePolyline == null || query.RoutePolyline.Length < 2)
                return null;

            List<MapRouteWithLimits> task = new List<MapRouteWithLimits>();
            int limit;
            int e1, e2;
            Java.Util.ArrayList points;

            int sz = query.RoutePolyline.Length;
            // The limit of each point's way is read in that point's direction of travel, so one
            // way can give different limits going each way.
            limit = query.RoutePolyline[0].Way.MaxSpeedInt(query.RoutePolyline[0].WayForwardOrientation);
            e1 = 1;
            e2 = 0;
            while (e1 < sz)
            {
                // At each limit change, the run ending there includes the changing point, so
                // adjacent polylines share a vertex and leave no gap. For limits [50, 50, 70, 70,
                // 70], the runs are points 0 to 2 at 50 and then 2 to 4 at 70.
                if (limit != query.RoutePolyline[e1].Way.MaxSpeedInt(query.RoutePolyline[e1].WayForwardOrientation))
                {
                    //Add another polyline
                    points = new Java.Util.ArrayList();
                    for (int j = e2; j <= e1; j++)
                    {
                        points.Add(new LatLng(query.RoutePolyline[j].Latitude(), query.RoutePolyline[j].Longitude()));
                    }

                    // Units value 0 counts as metric, read from the run's first way.
                    task.Add(new MapRouteWithLimits { Limit = limit, MetricUnits = query.RoutePolyline[e2].Way.Units == 0, Path = points, Location = new LatLng(query.RoutePolyline[e2].Latitude(), query.RoutePolyline[e2].Longitude()) });

                    // The next run starts at the changing point, which is why the closing segment
                    // below begins at e2.
                    e2 = e1;
                    limit = query.RoutePolyline[e1].Way.MaxSpeedInt(query.RoutePolyline[e1].WayForwardOrientation);
                }

                e1++;
            }

            // The last run is added only when it spans at least two points. For [50, 70] the
            // change at the last point produces points 0 to 1 at 50, and the lone final point gets
            // no line of its own.
            if (e1 > e2 + 1)
            {
                //Add another polyline
                points = new Java.Util.ArrayList();
                for (int j = e2; j < e1; j++)
                {
                    points.Add(new LatLng(query.RoutePolyline[j].Latitude(), query.RoutePolyline[j].Longitude()));
                }

                task.Add(new MapRouteWithLimits() { Limit = limit, MetricUnits = query.RoutePolyline[e2].Way.Units == 0, Path = points, Location = new LatLng(query.RoutePolyline[e2].Latitude(), query.RoutePolyline[e2].Longitude()) });
            }

            return task;
        }



        // Labels the centre cross with distance, estimated time and relative bearing from the map
        // centre to the last acquired location. Without a location or map centre it passes NaN and
        // a negative time span, so the formatters get a no-value input.
        private void UpdateMapCenterCross()
        {
            if (MapCenterCross == null) return;

            //Use last gps provider location.
            AleLocation lastTrackingLocation = App.Current.TrackingSystem.LastAcquiredLocation;

            double distanceTo, bearingTo;
            TimeSpan timeTo;
            // Bearing is measured from the map centre towards the user. The camera bearing,
            // converted from degrees to radians, is then subtracted, so the arrow points correctly
            // on a rotated map.
            if (lastTrackingLocation != null && MapHelper.MapCenter.HasValue)
            {
                bearingTo = MapHelper.MapCenter.Value.BearingTo(lastTrackingLocation);
                distanceTo = MapHelper.MapCenter.Value.DistanceTo(lastTrackingLocation);
                timeTo = App.Current.TrackingSystem.EstimatedTimeTo(MapHelper.MapCenter.Value);

                // Imperial1 multiplies by the feet-per-metre factor and Imperial2 by the
                // yards-per-metre factor. For example, 1000 becomes about 3281 or 1094 before
                // FormatDistance.
                if (App.Current.RegionSystem.Units == UnitsType.Imperial1)
                {
                    distanceTo *= 3.280839895013123;
                }
                else if (App.Current.RegionSystem.Units == UnitsType.Imperial2)
                {
                    distanceTo *= 1.0936132983377076;
                }

                //Relative bearing
                bearingTo -= MapHelper.Map.CameraPosition.Bearing * Math.PI / 180;
            }
            else
            {
                bearingTo = distanceTo = double.NaN;
                timeTo = new TimeSpan(-1);
            }

            MapCenterCross.SetLabelsAndDirection(App.Current.RegionSystem.FormatDistance(distanceTo, ' '), App.Current.RegionSystem.FormatTime(timeTo), bearingTo);
        }

        // The zoom label is looked up on each call because it belongs to the current layout. It is
        // missing in dashboard mode, where MapHelper is null.
        private void UpdateZoomIndicator()
        {
            TextView zoomValue = FindViewById<TextView>(Resource.Id.zoom_indicator);
            if (zoomValue != null && MapHelper != null)
            {
                zoomValue.Text = MapHelper.ZoomFormatted;
            }
        }

        // Reloads only sources that are both active and online. Their speedtraps are removed from
        // detection before the sources are queued for download, so the downloaded data starts from
        // an empty set. With no such sources nothing happens.
        private static void UpdateDatabases()
        {
            RadarSource[] sources = App.Current.RadarSourcesManager.Sources.Where(s => s.Active && s.OnlineSource).ToArray();

            if (sources.Length > 0)
            {
                App.Current.DetectionSystem.RemoveSpeedtraps(sources);
                App.Current.CommSystem.AddClient(sources);
            }
        }
    }
}
