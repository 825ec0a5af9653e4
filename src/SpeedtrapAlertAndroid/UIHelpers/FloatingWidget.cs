/*
 * Shows a draggable overlay window above other apps that holds a speed display or a logo, plus an
 * optional speed-limit sign, and keeps it in step with tracking, warning and detection view
 * models. A Create factory measures the screen, restores the position saved for the current
 * orientation, inflates and adds the view, and then wires property-change handlers and a
 * TouchListener; it returns null if adding the view throws. TouchListener turns raw touches into
 * Down, Click and LongTap events and drag-end callbacks. A drag end saves the position, and a long
 * tap opens a small action window that closes after five seconds or on the next touch.
 * SpeedLimitState, shared by the layout methods, records whether the sign sits above or below and
 * left or right, and RemoveWidget detaches the handlers and removes the windows.
 */
using System;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Runtime;
using System.Threading;
using SpeedtrapAlertAndroid.ViewModel;
using System.ComponentModel;
using BraveRia.SpeedtrapAlert;
using SpeedtrapAlertAndroid.Warning;
using BraveRia.SpeedtrapAlert.ViewModel;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.Display;
using AndroidX.Preference;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class FloatingWidget
    {
        /// <summary>
        /// Saved widget positions are kept separately for portrait and landscape in the default
        /// shared preferences; a missing or negative value means no position has been saved.
        /// </summary>
        protected const string PREFERENCES_KEY_FW_POSITION_PORTRAIT_X = "BackgroundMode_FloatingWidget_Position_Portrait_X";
        protected const string PREFERENCES_KEY_FW_POSITION_PORTRAIT_Y = "BackgroundMode_FloatingWidget_Position_Portrait_Y";
        protected const string PREFERENCES_KEY_FW_POSITION_LANDSCAPE_X = "BackgroundMode_FloatingWidget_Position_Landscape_X";
        protected const string PREFERENCES_KEY_FW_POSITION_LANDSCAPE_Y = "BackgroundMode_FloatingWidget_Position_Landscape_Y";
        protected const int ACTION_BUTTON_SIZE = 40; //DP

        #region Properties

        protected Context Context { get; set; }
        public IWindowManager WindowManager { get; protected set; }
        /// <summary>
        /// True when the display rotation was 0 or 180 degrees at creation or at the last
        /// AdjustScreenOrientation call; it selects which pair of preference keys OnDragFinished
        /// writes and GetPosition reads.
        /// </summary>
        protected bool Portrait;
        protected ISharedPreferences Preferences;

        public TrackingSystemViewModel TrackingSysViewModel { get; set; }
        public DetectionSystemViewModel DetectionSysViewModel { get; set; }

        public WarningSystem WarningSystem { get; set; }
        public View Layout { get; set; }
        public DashboardGauge DashboardGauge { get; set; }
        public Speedometer Speedometer { get; set; }
        public Averagemeter Averagemeter { get; set; }
        public ImageView Logo { get; set; }
        public SpeedLimitSign SpeedLimit { get; set; }
        /// <summary>
        /// Size in dp of the square widget; every pixel size is derived as WidgetSize * Density,
        /// e.g. 100 dp at density 2.0 gives 200 px.
        /// </summary>
        public int WidgetSize { get; set; }

        /// <summary>
        /// The action window opened by a long tap, or null when none is shown; OnLongTap opens a
        /// new one only while this is null.
        /// </summary>
        protected View ActionLayout;
        protected TouchListener WidgetTouchListener;
        /// <summary>
        /// Cancels the five-second wait in OnLongTap so the action window closes early; it is null
        /// whenever no action window is waiting.
        /// </summary>
        protected CancellationTokenSource cancelToken;
        /// <summary>
        /// Encodes where the speed-limit sign sits: 0 hidden, 1 below and left, 2 below and right,
        /// 3 above and left, 4 above and right. A value of 3 or more means the window was extended
        /// upward.
        /// </summary>
        protected int SpeedLimitState;
        public bool AutoDarkMode { get; set; }
        public int ActionLightLayoutId { get; set; }
        public int ActionDarkLayoutId { get; set; }

        /// <summary>
        /// Reports the dark mode of whichever display exists, checked in the order gauge,
        /// speedometer, averagemeter; a logo-only widget reports false. OnLongTap uses it to pick
        /// the action window layout.
        /// </summary>
        public bool IsDark
        {
            get
            {
                if (DashboardGauge != null)
                    return DashboardGauge.DarkMode;
                if (Speedometer != null)
                    return Speedometer.DarkMode;
                return Averagemeter?.DarkMode == true;
            }
        }

        #endregion

        public event EventHandler Click;
        public event EventHandler LongTap;
        public event EventHandler StopService;
        public event EventHandler ReturnToMap;
        
        /// <summary>
        /// Returns the top-left window position saved for the given orientation, or a default when
        /// either saved coordinate is missing or negative.
        /// </summary>
        protected static (int x, int y) GetPosition(int widgetSizePx, bool portrait, ISharedPreferences preferences, Metrics metrics)
        {
            int x, y;
            if (portrait)
            {
                x = preferences.GetInt(PREFERENCES_KEY_FW_POSITION_PORTRAIT_X, -1);
                y = preferences.GetInt(PREFERENCES_KEY_FW_POSITION_PORTRAIT_Y, -1);
            }
            else
            {
                x = preferences.GetInt(PREFERENCES_KEY_FW_POSITION_LANDSCAPE_X, -1);
                y = preferences.GetInt(PREFERENCES_KEY_FW_POSITION_LANDSCAPE_Y, -1);
            }

            if (x < 0 || y < 0)
            {
                // Default is the right edge with a 20 px margin, vertically centred; e.g. a
                // 1080x1920 screen and a 200 px widget give (860, 860).
                x = metrics.WidthPixels - widgetSizePx - 20;
                y = (metrics.HeightPixels - widgetSizePx) / 2;
            }
            else
            {
                // A saved position is pulled back so the whole widget stays on screen, e.g. x 1000
                // on a 1080 px wide screen with a 200 px widget becomes 880. Only the far edges
                // are clamped, because negative values already took the default branch.
                if (x + widgetSizePx > metrics.WidthPixels)
                    x = metrics.WidthPixels - widgetSizePx;
                if (y + widgetSizePx > metrics.HeightPixels)
                    y = metrics.HeightPixels - widgetSizePx;
            }
            return (x, y);
        }

        /// <summary>
        /// Builds a gauge widget. The view is added to the window manager first, and the
        /// FloatingWidget is constructed and wired only if that succeeds, so a null result leaves
        /// no handlers registered.
        /// </summary>
        public static FloatingWidget CreateGauge(int resId, Context context, LocationTrackingSystem.TrackingSystem trackingSystem, WarningSystem warningSystem, IRegionSystem regionSystem, int widgetSize)
        {
            IWindowManager windowManager = context.GetSystemService("window").JavaCast<IWindowManager>();
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(context);
            Metrics metrics = new Metrics(context, windowManager);

            // widgetSize is in dp and is scaled here to physical pixels for the square window.
            int sizePx = (int)(widgetSize * metrics.Density);
            // Rotations 0 and 180 count as portrait and 90 and 270 as landscape, which chooses the
            // set of saved position keys.
            bool portrait = windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation0 || windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation180;
            var position = GetPosition(sizePx, portrait, preferences, metrics);

            View layout = LayoutInflater.From(context).Inflate(resId, null);
            DashboardGauge dashboardGauge = layout.FindViewById<DashboardGauge>(Resource.Id.dashboardGaugeView);
            dashboardGauge.UnitsLabel = regionSystem.SpeedUnits;
            dashboardGauge.Transparency = true;
            SpeedLimitSign speedLimit = layout.FindViewById<SpeedLimitSign>(Resource.Id.speedLimitSign);
            // The transparent sign themes match the transparent gauge background, and the initial
            // alert level is copied from the warning system.
            speedLimit.LightTheme = SpeedLimitSignTheme.DefaultTransparentLightTheme();
            speedLimit.DarkTheme = SpeedLimitSignTheme.DefaultTransparentDarkTheme();
            speedLimit.AlertLevel = warningSystem.SpeedLimitAlert;

            // An application overlay that never takes focus, so key input keeps going to the app
            // in front. Top|Left gravity makes X and Y offsets from the screen's top-left corner.
            var layoutParamsWidget = new WindowManagerLayoutParams(sizePx, sizePx, WindowManagerTypes.ApplicationOverlay, WindowManagerFlags.NotFocusable, Android.Graphics.Format.Translucent)
            {
                X = position.x,
                Y = position.y,
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            // Any exception from AddView is swallowed and the factory returns null, so callers
            // must check the result.
            try
            {
                windowManager.AddView(layout, layoutParamsWidget);
            }
            catch
            {
                return null;
            }

            FloatingWidget widget = new FloatingWidget
            {
                Context = context,
                WindowManager = windowManager,
                TrackingSysViewModel = new TrackingSystemViewModel { RegionSystem = regionSystem },
                DetectionSysViewModel = new DetectionSystemViewModel(),
                WarningSystem = warningSystem,
                WidgetSize = widgetSize,
                Portrait = portrait,
                Preferences = preferences,
                Layout = layout,
                DashboardGauge = dashboardGauge,
                SpeedLimit = speedLimit
            };
            // Handlers are attached before DataContext is assigned, so any notification raised by
            // the assignment already reaches the widget.
            widget.DetectionSysViewModel.PropertyChanged += widget.DetectionSysViewModelPropertyChanged;
            widget.DetectionSysViewModel.DataContext = warningSystem.DetectionSystem;
            widget.TrackingSysViewModel.PropertyChanged += widget.OnTrackingSysViewModelPropertyChanged;
            widget.TrackingSysViewModel.DataContext = trackingSystem;
            widget.WarningSystem.PropertyChanged += widget.OnWarningSystemPropertyChanged;

            // The listener moves this window during drags and reports the final position to
            // OnDragFinished, which stores it.
            TouchListener touchListener = new TouchListener
            {
                WindowManager = windowManager,
                Metrics = metrics,
                WidgetLayout = widget.Layout,
                OnDragFinished = widget.OnDragFinished
            };
            touchListener.Down += widget.OnDown;
            touchListener.Click += widget.OnClick;
            touchListener.LongTap += widget.OnLongTap;

            // The listener is also kept in WidgetTouchListener so AdjustScreenOrientation can hand
            // it fresh screen metrics.
            widget.Layout.SetOnTouchListener(widget.WidgetTouchListener = touchListener);

            return widget;
        }

        /// <summary>
        /// Same sequence as CreateGauge with a Speedometer view; the handlers update it on
        /// SpeedFormatted and Indication changes only.
        /// </summary>
        public static FloatingWidget CreateSpeedometer(int resId, Context context, LocationTrackingSystem.TrackingSystem trackingSystem, WarningSystem warningSystem, IRegionSystem regionSystem, int widgetSize)
        {
            IWindowManager windowManager = context.GetSystemService("window").JavaCast<IWindowManager>();
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(context);
            Metrics metrics = new Metrics(context, windowManager);

            int sizePx = (int)(widgetSize * metrics.Density);
            bool portrait = windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation0 || windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation180;
            var position = GetPosition(sizePx, portrait, preferences, metrics);

            View layout = LayoutInflater.From(context).Inflate(resId, null);
            Speedometer speedometer = layout.FindViewById<Speedometer>(Resource.Id.speedometerView);
            speedometer.UnitsLabel = regionSystem.SpeedUnits;
            speedometer.Transparency = true;
            SpeedLimitSign speedLimit = layout.FindViewById<SpeedLimitSign>(Resource.Id.speedLimitSign);
            speedLimit.LightTheme = SpeedLimitSignTheme.DefaultTransparentLightTheme();
            speedLimit.DarkTheme = SpeedLimitSignTheme.DefaultTransparentDarkTheme();
            speedLimit.AlertLevel = warningSystem.SpeedLimitAlert;

            var layoutParamsWidget = new WindowManagerLayoutParams(sizePx, sizePx, WindowManagerTypes.ApplicationOverlay, WindowManagerFlags.NotFocusable, Android.Graphics.Format.Translucent)
            {
                X = position.x,
                Y = position.y,
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            try
            {
                windowManager.AddView(layout, layoutParamsWidget);
            }
            catch
            {
                return null;
            }

            FloatingWidget widget = new FloatingWidget
            {
                Context = context,
                WindowManager = windowManager,
                TrackingSysViewModel = new TrackingSystemViewModel { RegionSystem = regionSystem },
                DetectionSysViewModel = new DetectionSystemViewModel(),
                WarningSystem = warningSystem,
                WidgetSize = widgetSize,
                Portrait = portrait,
                Preferences = preferences,
                Layout = layout,
                Speedometer = speedometer,
                SpeedLimit = speedLimit
            };
            widget.DetectionSysViewModel.PropertyChanged += widget.DetectionSysViewModelPropertyChanged;
            widget.DetectionSysViewModel.DataContext = warningSystem.DetectionSystem;
            widget.TrackingSysViewModel.PropertyChanged += widget.OnTrackingSysViewModelPropertyChanged;
            widget.TrackingSysViewModel.DataContext = trackingSystem;
            widget.WarningSystem.PropertyChanged += widget.OnWarningSystemPropertyChanged;

            TouchListener touchListener = new TouchListener
            {
                WindowManager = windowManager,
                Metrics = metrics,
                WidgetLayout = widget.Layout,
                OnDragFinished = widget.OnDragFinished
            };
            touchListener.Down += widget.OnDown;
            touchListener.Click += widget.OnClick;
            touchListener.LongTap += widget.OnLongTap;

            widget.Layout.SetOnTouchListener(widget.WidgetTouchListener = touchListener);

            return widget;
        }

        /// <summary>
        /// Same sequence as CreateGauge with an Averagemeter view; the tracking handler updates it
        /// only on AverageSpeedFormatted changes.
        /// </summary>
        public static FloatingWidget CreateAveragemeter(int resId, Context context, LocationTrackingSystem.TrackingSystem trackingSystem, WarningSystem warningSystem, IRegionSystem regionSystem, int widgetSize)
        {
            IWindowManager windowManager = context.GetSystemService("window").JavaCast<IWindowManager>();
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(context);
            Metrics metrics = new Metrics(context, windowManager);

            int sizePx = (int)(widgetSize * metrics.Density);
            bool portrait = windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation0 || windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation180;
            var position = GetPosition(sizePx, portrait, preferences, metrics);

            View layout = LayoutInflater.From(context).Inflate(resId, null);
            Averagemeter averagemeter = layout.FindViewById<Averagemeter>(Resource.Id.averagemeterView);
            averagemeter.UnitsLabel = regionSystem.SpeedUnits;
            averagemeter.Transparency = true;
            SpeedLimitSign speedLimit = layout.FindViewById<SpeedLimitSign>(Resource.Id.speedLimitSign);
            speedLimit.LightTheme = SpeedLimitSignTheme.DefaultTransparentLightTheme();
            speedLimit.DarkTheme = SpeedLimitSignTheme.DefaultTransparentDarkTheme();
            speedLimit.AlertLevel = warningSystem.SpeedLimitAlert;

            var layoutParamsWidget = new WindowManagerLayoutParams(sizePx, sizePx, WindowManagerTypes.ApplicationOverlay, WindowManagerFlags.NotFocusable, Android.Graphics.Format.Translucent)
            {
                X = position.x,
                Y = position.y,
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            try
            {
                windowManager.AddView(layout, layoutParamsWidget);
            }
            catch
            {
                return null;
            }

            FloatingWidget widget = new FloatingWidget
            {
                Context = context,
                WindowManager = windowManager,
                TrackingSysViewModel = new TrackingSystemViewModel { RegionSystem = regionSystem },
                DetectionSysViewModel = new DetectionSystemViewModel(),
                WarningSystem = warningSystem,
                WidgetSize = widgetSize,
                Portrait = portrait,
                Preferences = preferences,
                Layout = layout,
                Averagemeter = averagemeter,
                SpeedLimit = speedLimit
            };
            widget.DetectionSysViewModel.PropertyChanged += widget.DetectionSysViewModelPropertyChanged;
            widget.DetectionSysViewModel.DataContext = warningSystem.DetectionSystem;
            widget.TrackingSysViewModel.PropertyChanged += widget.OnTrackingSysViewModelPropertyChanged;
            widget.TrackingSysViewModel.DataContext = trackingSystem;
            widget.WarningSystem.PropertyChanged += widget.OnWarningSystemPropertyChanged;

            TouchListener touchListener = new TouchListener
            {
                WindowManager = windowManager,
                Metrics = metrics,
                WidgetLayout = widget.Layout,
                OnDragFinished = widget.OnDragFinished
            };
            touchListener.Down += widget.OnDown;
            touchListener.Click += widget.OnClick;
            touchListener.LongTap += widget.OnLongTap;

            widget.Layout.SetOnTouchListener(widget.WidgetTouchListener = touchListener);

            return widget;
        }

        /// <summary>
        /// Builds a widget that shows only an image. No view models or warning system are attached,
        /// so no speed or sign handler is subscribed and every display property stays null.
        /// </summary>
        public static FloatingWidget CreateLogo(int resId, Context context, int widgetSize)
        {
            IWindowManager windowManager = context.GetSystemService("window").JavaCast<IWindowManager>();
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(context);
            Metrics metrics = new Metrics(context, windowManager);

            int sizePx = (int)(widgetSize * metrics.Density);
            bool portrait = windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation0 || windowManager.DefaultDisplay.Rotation == SurfaceOrientation.Rotation180;
            var position = GetPosition(sizePx, portrait, preferences, metrics);

            View layout = LayoutInflater.From(context).Inflate(resId, null);
            ImageView logo = layout.FindViewById<ImageView>(Resource.Id.logoView);

            var layoutParamsWidget = new WindowManagerLayoutParams(sizePx, sizePx, WindowManagerTypes.ApplicationOverlay, WindowManagerFlags.NotFocusable, Android.Graphics.Format.Translucent)
            {
                X = position.x,
                Y = position.y,
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            try
            {
                windowManager.AddView(layout, layoutParamsWidget);
            }
            catch
            {
                return null;
            }

            FloatingWidget widget = new FloatingWidget
            {
                Context = context,
                WindowManager = windowManager,
                WidgetSize = widgetSize,
                Portrait = portrait,
                Preferences = preferences,
                Layout = layout,
                Logo = logo
            };

            TouchListener touchListener = new TouchListener
            {
                WindowManager = windowManager,
                Metrics = metrics,
                WidgetLayout = widget.Layout,
                OnDragFinished = widget.OnDragFinished
            };
            touchListener.Down += widget.OnDown;
            touchListener.Click += widget.OnClick;
            touchListener.LongTap += widget.OnLongTap;

            widget.Layout.SetOnTouchListener(widget.WidgetTouchListener = touchListener);

            return widget;
        }

        /// <summary>
        /// Applies settings to whichever display view exists, in the order gauge, speedometer,
        /// averagemeter; the speedometer takes no average label. autoDark only sets AutoDarkMode,
        /// which later lets DayTime changes override the dark flag given here.
        /// </summary>
        public void ApplySettings(bool dark, bool autoDark, string units, string avgLabel, bool showScale, double scaleValueMax)
        {
            AutoDarkMode = autoDark;
            if (DashboardGauge != null)
            {
                DashboardGauge.SetSettings(dark, units, avgLabel);
                DashboardGauge.ShowScale = showScale;
                DashboardGauge.ScaleValueMax = scaleValueMax;
            }
            else if (Speedometer != null)
            {
                Speedometer.SetSettings(dark, units);
                Speedometer.ShowScale = showScale;
                Speedometer.ScaleValueMax = scaleValueMax;
            }
            else if (Averagemeter != null)
            {
                Averagemeter.SetSettings(dark, units, avgLabel);
                Averagemeter.ShowScale = showScale;
                Averagemeter.ScaleValueMax = scaleValueMax;
            }
            if (SpeedLimit != null)
                SpeedLimit.DarkMode = dark;
        }

        /// <summary>
        /// Tears the widget down. Display references are cleared first so handlers and posted
        /// callbacks that test them for null stop touching views; then handlers are detached, view
        /// models are unbound and the overlay is removed.
        /// </summary>
        public void RemoveWidget()
        {
            SpeedLimit = null;
            DashboardGauge = null;
            Speedometer = null;
            Averagemeter = null;
            Logo = null;
            // The null checks cover logo widgets, which have no view models and no warning system.
            if (DetectionSysViewModel != null)
            {
                DetectionSysViewModel.PropertyChanged -= DetectionSysViewModelPropertyChanged;
                DetectionSysViewModel.DataContext = null;
                DetectionSysViewModel = null;
            }
            if (WarningSystem != null)
                WarningSystem.PropertyChanged -= OnWarningSystemPropertyChanged;
            if (TrackingSysViewModel != null)
            {
                TrackingSysViewModel.PropertyChanged -= OnTrackingSysViewModelPropertyChanged;
                TrackingSysViewModel.DataContext = null;
                TrackingSysViewModel = null;
            }
            // RemoveActionWindow only cancels the wait. The pending OnLongTap continuation removes
            // the action window through its own copy of the window manager, so WindowManager can
            // be cleared right after.
            WindowManager.RemoveView(Layout);
            Layout = null;
            RemoveActionWindow();
            WindowManager = null;
        }

        /// <summary>
        /// Call after a rotation. The touch listener gets new metrics so drag bounds match the new
        /// screen, and the widget moves to the position saved for the new orientation.
        /// </summary>
        public void AdjustScreenOrientation(bool portrait)
        {
            Portrait = portrait;
            Metrics metrics = new Metrics(Context, WindowManager);
            WidgetTouchListener.Metrics = metrics;
            int sizePx = (int)(WidgetSize * metrics.Density);
            var position = GetPosition(sizePx, portrait, Preferences, metrics);

            WindowManagerLayoutParams lp = (WindowManagerLayoutParams)Layout.LayoutParameters;
            lp.X = position.x;
            lp.Y = position.y;
            // Saved positions refer to the display, not the window. When the sign sits above, the
            // window top is 9/16 of the width higher, e.g. 112 px for a 200 px widget.
            if (SpeedLimitState >= 3)
                lp.Y -= lp.Width * 9 / 16;
            AdjustSpeedLimitHorizontalPosition(lp.X, lp.Width, metrics.WidthPixels);
            WindowManager.UpdateViewLayout(Layout, lp);
        }

        /// <summary>
        /// Moves the sign to the side of the screen the widget is nearer to while keeping its above
        /// or below placement. The test x*2 &gt; screenWidth - width means the widget centre is
        /// right of the screen centre; screen 1080 and width 200 put the switch at x 440. It does
        /// nothing while the sign is hidden, so SpeedLimitState stays 0.
        /// </summary>
        protected void AdjustSpeedLimitHorizontalPosition(int x, int width, int screenWidth)
        {
            if (SpeedLimit?.Visibility == ViewStates.Visible)
            {
                var layoutParams = (FrameLayout.LayoutParams)SpeedLimit.LayoutParameters;
                layoutParams.Gravity = SpeedLimitState >= 3 ? GravityFlags.Top : GravityFlags.Bottom;
                if (x * 2 > screenWidth - width)
                {
                    layoutParams.Gravity |= GravityFlags.Right;
                    SpeedLimitState = SpeedLimitState >= 3 ? 4 : 2;
                }
                else
                {
                    layoutParams.Gravity |= GravityFlags.Left;
                    SpeedLimitState = SpeedLimitState >= 3 ? 3 : 1;
                }
                SpeedLimit.LayoutParameters = layoutParams;
            }
        }

        /// <summary>
        /// Changes only the average label and keeps the current dark mode and units; the
        /// speedometer is reset with the same units because it takes no average label.
        /// </summary>
        public void ChangeLabels(string avgLabel)
        {
            if (DashboardGauge != null)
                DashboardGauge.SetSettings(DashboardGauge.DarkMode, TrackingSysViewModel.RegionSystem.SpeedUnits, avgLabel);
            else if (Speedometer != null)
                Speedometer.SetSettings(Speedometer.DarkMode, TrackingSysViewModel.RegionSystem.SpeedUnits);
            else if (Averagemeter != null)
                Averagemeter.SetSettings(Averagemeter.DarkMode, TrackingSysViewModel.RegionSystem.SpeedUnits, avgLabel);
        }

        /// <summary>
        /// Creates the overlay column that holds the action buttons, one button wide and two and a
        /// half buttons tall, placed beside the widget and vertically centred on it. It returns
        /// null if the window manager rejects the view.
        /// </summary>
        protected View CreateActionWindow(int resId)
        {
            View layout = LayoutInflater.From(Layout.Context).Inflate(resId, null);
            Metrics metrics = new Metrics(Context, WindowManager);

            int sizePx = (int)(WidgetSize * metrics.Density);
            int actionButtonSizePx = (int)(ACTION_BUTTON_SIZE * metrics.Density);
            var widgetParams = (WindowManagerLayoutParams)Layout.LayoutParameters;
            int actionWindowX;
            // The column goes left of the widget with half a button of gap when there are more
            // than two buttons of room; otherwise it goes to the right. At density 2, with 80 px
            // buttons and a 200 px widget at X 860, this gives 860 - 80 - 40 = 740.
            if (widgetParams.X > (actionButtonSizePx * 2))
                actionWindowX = widgetParams.X - actionButtonSizePx - actionButtonSizePx / 2;
            else
                actionWindowX = widgetParams.X + sizePx + actionButtonSizePx / 2;
            // Centres the 2.5-button column on the widget. With the widget at Y 860, the 100 px
            // half column and the 100 px half widget cancel, so Y stays 860; the result is then
            // clamped inside the screen height.
            int actionWindowY = widgetParams.Y - ((actionButtonSizePx * 5 / 4) - sizePx / 2);
            if (actionWindowY + actionButtonSizePx * 5 / 2 > metrics.HeightPixels)
                actionWindowY = metrics.HeightPixels - actionButtonSizePx * 5 / 2;
            else if (actionWindowY < 0)
                actionWindowY = 0;

            var layoutParams = new WindowManagerLayoutParams(actionButtonSizePx, actionButtonSizePx * 5 / 2, WindowManagerTypes.ApplicationOverlay, WindowManagerFlags.NotFocusable, Android.Graphics.Format.Translucent)
            {
                X = actionWindowX,
                Y = actionWindowY,
                Gravity = GravityFlags.Top | GravityFlags.Left
            };
            try
            {
                WindowManager.AddView(layout, layoutParams);
            }
            catch
            {
                return null;
            }

            // Either button may be absent from the chosen layout, and only the buttons found get
            // click handlers.
            ImageButton ib = layout.FindViewById<ImageButton>(Resource.Id.returnToMapButton);
            if (ib != null)
                ib.Click += OnReturnToMapClick;
            ib = layout.FindViewById<ImageButton>(Resource.Id.stopServiceButton);
            if (ib != null)
                ib.Click += OnStopServiceClick;

            return layout;
        }

        /// <summary>
        /// Only signals the pending delay in OnLongTap; that method's continuation removes the
        /// window itself.
        /// </summary>
        protected void RemoveActionWindow()
        {
            if (cancelToken != null)
                cancelToken.Cancel();
        }

        /// <summary>
        /// Shows or hides the sign by growing or shrinking the window by 9/16 of the widget size.
        /// When there is room above, the window moves up by that amount so the display stays in
        /// place and the sign sits at the top; otherwise the window grows downward and the sign
        /// sits at the bottom.
        /// </summary>
        protected void ShowSpeedLimit(bool show)
        {
            Metrics metrics = new Metrics(Context, WindowManager);
            WindowManagerLayoutParams widgetParams = (WindowManagerLayoutParams)Layout.LayoutParameters;
            int sizePx = (int)(WidgetSize * metrics.Density);
            if (show)
            {
                // Example: a 200 px widget at Y 50 gives signPosY 50 - 112 = -62, so the sign goes
                // below and the state starts at 1.
                int signPosY = widgetParams.Y - (sizePx * 9 / 16);
                widgetParams.Height += sizePx * 9 / 16;
                bool signUp = signPosY >= 0;
                if (signUp)
                {
                    widgetParams.Y = signPosY;
                    SpeedLimitState = 3;
                }
                else
                {
                    SpeedLimitState = 1;
                }
                FrameLayout.LayoutParams flp = (FrameLayout.LayoutParams)SpeedLimit.LayoutParameters;
                flp.Gravity = signUp ? GravityFlags.Top : GravityFlags.Bottom;
                // The sign is a square three quarters of the widget size, 150 px for a 200 px
                // widget.
                flp.Width = sizePx * 3 / 4;
                flp.Height = flp.Width;
                // This is the same centre test as in AdjustSpeedLimitHorizontalPosition; the
                // increment turns 1 into 2, or 3 into 4, for the right side.
                if (widgetParams.X * 2 > metrics.WidthPixels - widgetParams.Width)
                {
                    flp.Gravity = flp.Gravity | GravityFlags.Right;
                    SpeedLimitState++;
                }
                SpeedLimit.LayoutParameters = flp;

                // The display is pinned to the edge opposite the sign so the two share the taller
                // window without overlapping.
                if (DashboardGauge != null)
                {
                    flp = (FrameLayout.LayoutParams)DashboardGauge.LayoutParameters;
                    flp.Gravity = signUp ? GravityFlags.Bottom : GravityFlags.Top;
                    DashboardGauge.LayoutParameters = flp;
                }
                else if (Speedometer != null)
                {
                    flp = (FrameLayout.LayoutParams)Speedometer.LayoutParameters;
                    flp.Gravity = signUp ? GravityFlags.Bottom : GravityFlags.Top;
                    Speedometer.LayoutParameters = flp;
                }
                else if (Averagemeter != null)
                {
                    flp = (FrameLayout.LayoutParams)Averagemeter.LayoutParameters;
                    flp.Gravity = signUp ? GravityFlags.Bottom : GravityFlags.Top;
                    Averagemeter.LayoutParameters = flp;
                }

                SpeedLimit.Visibility = ViewStates.Visible;

                WindowManager.UpdateViewLayout(Layout, widgetParams);
            }
            else
            {
                SpeedLimit.Visibility = ViewStates.Gone;
                SpeedLimitState = 0;
                FrameLayout.LayoutParams flp = (FrameLayout.LayoutParams)SpeedLimit.LayoutParameters;
                // Bottom gravity means the sign was below and the window grew downward. Otherwise
                // the sign was above, and Y moves back down by the same 9/16 so the display keeps
                // its place.
                bool signAbove = (flp.Gravity & GravityFlags.Bottom) == GravityFlags.Bottom;
                widgetParams.Height = sizePx;
                if (!signAbove)
                    widgetParams.Y += sizePx * 9 / 16;
                WindowManager.UpdateViewLayout(Layout, widgetParams);
            }
        }

        /// <summary>
        /// Refreshes the displays from the tracking view model. Speed is passed unchanged when
        /// Units is zero and is otherwise multiplied by 0.621427, so 100 becomes 62.1427.
        /// </summary>
        protected void OnTrackingSysViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            switch (e.PropertyName)
            {
                case "SpeedFormatted":
                    if (DashboardGauge != null)
                        DashboardGauge.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, WarningSystem.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, TrackingSysViewModel.AverageSpeedFormatted, WarningSystem.GenericSpeedAlert, WarningSystem.AvgSpeedAlert, WarningSystem.DisplayAverageSpeed, TrackingSysViewModel.AverageIsGrowing);
                    else if (Speedometer != null)
                        Speedometer.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, WarningSystem.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, WarningSystem.GenericSpeedAlert);
                    // An empty formatted speed resets the sign's alert level to zero.
                    if (SpeedLimit != null && string.IsNullOrEmpty(TrackingSysViewModel.SpeedFormatted))
                        SpeedLimit.AlertLevel = BraveRia.SpeedtrapAlert.AlertLevel.Zero;
                    break;
                // The speedometer has no average display, so it ignores this change; the
                // averagemeter also receives the no-signal flag.
                case "AverageSpeedFormatted":
                    if (DashboardGauge != null)
                        DashboardGauge.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, WarningSystem.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, TrackingSysViewModel.AverageSpeedFormatted, WarningSystem.GenericSpeedAlert, WarningSystem.AvgSpeedAlert, WarningSystem.DisplayAverageSpeed, TrackingSysViewModel.AverageIsGrowing);
                    else if (Averagemeter != null)
                        Averagemeter.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, TrackingSysViewModel.AverageSpeedFormatted, WarningSystem.AvgSpeedAlert, WarningSystem.GenericSpeedAlert, TrackingSysViewModel.AverageIsGrowing, TrackingSysViewModel.NoGPSSignal);
                    break;
                // Only in auto dark mode, where night turns on dark mode. The update is posted to
                // the layout's queue, and the posted code rechecks each reference because
                // RemoveWidget may clear them before it runs.
                case "DayTime":
                    if (AutoDarkMode)
                    {
                        if (DashboardGauge != null)
                            Layout.Post(() =>
                            {
                                if (TrackingSysViewModel != null)
                                {
                                    bool dark = !TrackingSysViewModel.DayTime;
                                    if (DashboardGauge != null)
                                        DashboardGauge.DarkMode = dark;
                                    if (SpeedLimit != null)
                                        SpeedLimit.DarkMode = dark;
                                }
                            });
                        else if (Speedometer != null)
                            Layout.Post(() =>
                            {
                                if (TrackingSysViewModel != null)
                                {
                                    bool dark = !TrackingSysViewModel.DayTime;
                                    if (Speedometer != null)
                                        Speedometer.DarkMode = dark;
                                    if (SpeedLimit != null)
                                        SpeedLimit.DarkMode = dark;
                                }
                            });
                        else if (Averagemeter != null)
                            Layout.Post(() =>
                            {
                                if (TrackingSysViewModel != null)
                                {
                                    bool dark = !TrackingSysViewModel.DayTime;
                                    if (Averagemeter != null)
                                        Averagemeter.DarkMode = dark;
                                    if (SpeedLimit != null)
                                        SpeedLimit.DarkMode = dark;
                                }
                            });
                    }
                    break;
            }
        }

        /// <summary>
        /// An Indication change refreshes the sign's alert level and redraws the gauge or
        /// speedometer with the new alert flags; the averagemeter is not updated here.
        /// </summary>
        protected void OnWarningSystemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Indication")
            {
                if (SpeedLimit != null)
                    SpeedLimit.AlertLevel = WarningSystem.SpeedLimitAlert;
                if (DashboardGauge != null)
                    DashboardGauge.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, WarningSystem.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, TrackingSysViewModel.AverageSpeedFormatted, WarningSystem.GenericSpeedAlert, WarningSystem.AvgSpeedAlert, WarningSystem.DisplayAverageSpeed, TrackingSysViewModel.AverageIsGrowing);
                else if (Speedometer != null)
                    Speedometer.SetTrackingValues((int)TrackingSysViewModel.Units == 0 ? TrackingSysViewModel.Speed : TrackingSysViewModel.Speed * 0.621427, WarningSystem.UnsafeSpeed, TrackingSysViewModel.SpeedFormatted, WarningSystem.GenericSpeedAlert);
            }
        }

        /// <summary>
        /// A non-empty maximum speed is copied into the sign and shows it if hidden; an empty one
        /// hides a visible sign. The string is read before posting, so the posted code uses the
        /// value from this notification.
        /// </summary>
        protected void DetectionSysViewModelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "MaxSpeedFormatted")
            {
                string speed = DetectionSysViewModel.MaxSpeedFormatted;
                if (!string.IsNullOrEmpty(speed))
                    Layout.Post(() =>
                    {
                        if (SpeedLimit != null)
                        {
                            SpeedLimit.SpeedLimit = speed;
                            if (SpeedLimit.Visibility != ViewStates.Visible)
                                ShowSpeedLimit(true);
                        }
                    });
                else
                    Layout.Post(() =>
                    {
                        if (SpeedLimit != null && SpeedLimit.Visibility == ViewStates.Visible)
                            ShowSpeedLimit(false);
                    });
            }
        }

        /// <summary>
        /// Receives the window's final position and size from the touch listener. With the sign
        /// above, y is shifted down by 9/16 of the width so the stored value is the display's
        /// position, the same convention AdjustScreenOrientation reads back. Commit writes
        /// synchronously.
        /// </summary>
        protected void OnDragFinished(int x, int y, int w, int h)
        {
            if (SpeedLimitState >= 3)
                y += w * 9 / 16;
            Metrics metrics = new Metrics(Context, WindowManager);
            AdjustSpeedLimitHorizontalPosition(x, w, metrics.WidthPixels);
            var editor = Preferences.Edit();
            if (Portrait)
            {
                editor.PutInt(PREFERENCES_KEY_FW_POSITION_PORTRAIT_X, x);
                editor.PutInt(PREFERENCES_KEY_FW_POSITION_PORTRAIT_Y, y);
            }
            else
            {
                editor.PutInt(PREFERENCES_KEY_FW_POSITION_LANDSCAPE_X, x);
                editor.PutInt(PREFERENCES_KEY_FW_POSITION_LANDSCAPE_Y, y);
            }
            editor.Commit();
        }

        /// <summary>
        /// Any new press on the widget closes an open action window.
        /// </summary>
        protected void OnDown(object sender, EventArgs e)
        {
            RemoveActionWindow();
        }

        protected void OnClick(object sender, EventArgs e)
        {
            RaiseClickEvent();
        }

        /// <summary>
        /// Raises LongTap, then opens the action window if none is open and keeps it for five
        /// seconds, or less if a press, a button or RemoveWidget cancels the wait. The window
        /// manager is copied first because RemoveWidget clears the property before this
        /// continuation removes the view.
        /// </summary>
        protected async void OnLongTap(object sender, EventArgs e)
        {
            RaiseLongTapEvent();
            if(ActionLayout == null)
            {
                ActionLayout = CreateActionWindow(IsDark ? ActionDarkLayoutId : ActionLightLayoutId);
                if (ActionLayout != null)
                {
                    IWindowManager windowManager = WindowManager;
                    cancelToken = new CancellationTokenSource();
                    try
                    {
                        // The cancellation exception is swallowed, so a cancelled wait and an
                        // expired wait both end in the removal below.
                        await System.Threading.Tasks.Task.Delay(5000, cancelToken.Token);
                    }
                    catch { }
                    finally
                    {
                        // Clearing the source after the wait turns any later RemoveActionWindow
                        // call into a no-op.
                        cancelToken.Dispose();
                        cancelToken = null;
                    }
                    windowManager.RemoveView(ActionLayout);
                    ActionLayout = null;
                }
            }
        }

        protected void OnReturnToMapClick(object sender, EventArgs e)
        {
            RemoveActionWindow();
            RaiseReturnToMapEvent();
        }

        protected void OnStopServiceClick(object sender, EventArgs e)
        {
            RemoveActionWindow();
            RaiseStopServiceEvent();
        }

        protected void RaiseClickEvent()
        {
            Click?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseLongTapEvent()
        {
            LongTap?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseStopServiceEvent()
        {
            StopService?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseReturnToMapEvent()
        {
            ReturnToMap?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Turns raw touch events on the widget into Down, Click and LongTap events and moves the
        /// window while it is dragged.
        /// </summary>
        protected class TouchListener : Java.Lang.Object, View.IOnTouchListener
        {
            /// <summary>
            /// A release counts as a click only if it comes within this many milliseconds of the
            /// press.
            /// </summary>
            private const double TAP_INTERVAL = 250; //Milliseconds
            private float mDx, mDy;
            /// <summary>
            /// NoNextClick suppresses the click of the gesture that follows a long tap; it copies
            /// LongTapped at the next press.
            /// </summary>
            private bool Dragged, LongTapped, NoNextClick;
            private DateTime DownTime = DateTime.MinValue;
            CancellationTokenSource cancelToken;

            public event EventHandler Down, Click, LongTap;
            public IWindowManager WindowManager { get; set; }
            public Metrics Metrics { get; set; }
            public View WidgetLayout { get; set; }
            public Action<int, int, int, int> OnDragFinished { get; set; }

            /// <summary>
            /// Returns true for every event, so all touches on the widget are consumed here.
            /// </summary>
            public bool OnTouch(View v, MotionEvent e)
            {
                var action = e.Action;
                if (action == MotionEventActions.Move)
                {
                    WindowManagerLayoutParams lp = (WindowManagerLayoutParams)WidgetLayout.LayoutParameters;
                    // mDx and mDy, set on Down, hold the finger's offset inside the window, so the
                    // window keeps the same spot under the finger.
                    int newX = (int)(e.RawX - mDx);
                    int newY = (int)(e.RawY - mDy);
                    int maxX = Metrics.WidthPixels - lp.Width;
                    // X is limited to the screen width, and the bottom limit keeps an extra 24 dp
                    // margin above the screen bottom.
                    int maxY = Metrics.HeightPixels - lp.Height - (int)(24 * Metrics.Density);
                    if (newX >= maxX)
                        newX = maxX;
                    else if (newX < 0)
                        newX = 0;
                    if (newY >= maxY)
                        newY = maxY;
                    else if (newY < 0)
                        newY = 0;

                    int deltaX = lp.X - newX;
                    int deltaY = lp.Y - newY;
                    if (deltaX < 0)
                        deltaX = -deltaX;
                    if (deltaY < 0)
                        deltaY = -deltaY;
                    // Small moves are ignored at first: the window follows only after more than 16
                    // px of movement on either axis, or from 500 ms after the press onward. For
                    // example, a 10 px wobble 200 ms into a tap keeps it a tap.
                    if (deltaX > 16 || deltaY > 16 || DateTime.Now.Subtract(DownTime).TotalMilliseconds > 500)
                    {
                        // Once set, Dragged stays true until the next press; after a long tap has
                        // fired, the window no longer moves.
                        Dragged = Dragged || deltaX != 0 || deltaY != 0;
                        if (Dragged && !LongTapped)
                        {
                            lp.X = newX;
                            lp.Y = newY;
                            WindowManager.UpdateViewLayout(WidgetLayout, lp);
                        }
                    }
                }
                else if (action == MotionEventActions.Down)
                {
                    WindowManagerLayoutParams lp = (WindowManagerLayoutParams)WidgetLayout.LayoutParameters;
                    mDx = e.RawX - lp.X;
                    mDy = e.RawY - lp.Y;
                    Dragged = false;
                    DownTime = DateTime.Now;
                    // Carries whether the previous gesture ended as a long tap, then resets the
                    // flag for this gesture.
                    NoNextClick = LongTapped;
                    LongTapped = false;
                    RaiseDownEvent();
                    // Started without awaiting, so the timer runs while further touch events
                    // arrive.
                    CheckLongTap();
                }
                else if (action == MotionEventActions.Up)
                {
                    // Cancelling the timer on release stops a long tap from firing after the
                    // finger is lifted.
                    cancelToken?.Cancel();
                    if (Dragged)
                    {
                        WindowManagerLayoutParams lp = (WindowManagerLayoutParams)WidgetLayout.LayoutParameters;
                        OnDragFinished?.Invoke(lp.X, lp.Y, lp.Width, lp.Height);
                    }
                    else
                    {
                        // A press that was not dragged counts as a click only if it is released
                        // within 250 ms and does not directly follow a long tap.
                        if (DateTime.Now.Subtract(DownTime).TotalMilliseconds <= TAP_INTERVAL && !NoNextClick)
                            RaiseClickEvent();
                    }
                    NoNextClick = false;
                    DownTime = DateTime.MinValue;
                }

                return true;
            }

            /// <summary>
            /// Waits 500 ms and raises LongTap if the press was neither released nor dragged in
            /// that time. Only one timer runs at a time: a press while one is pending starts no new
            /// timer.
            /// </summary>
            protected async System.Threading.Tasks.Task CheckLongTap()
            {
                if (cancelToken != null)
                    return;

                cancelToken = new CancellationTokenSource();
                bool cancelled = false;
                try
                {
                    await System.Threading.Tasks.Task.Delay(500, cancelToken.Token);
                }
                catch
                {
                    // Any exception from the delay is treated as cancellation.
                    cancelled = true;
                }
                finally
                {
                    // Cleared in finally so the next press can start a new timer.
                    cancelToken.Dispose();
                    cancelToken = null;
                }
                if (!Dragged && !cancelled)
                {
                    LongTapped = true;
                    RaiseLongTapEvent();
                }
            }

            protected void RaiseDownEvent()
            {
                Down?.Invoke(this, EventArgs.Empty);
            }

            protected void RaiseClickEvent()
            {
                Click?.Invoke(this, EventArgs.Empty);
            }

            protected void RaiseLongTapEvent()
            {
                LongTap?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
