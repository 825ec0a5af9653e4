/*
 * Shows a floating overlay window with a speed trap warning. Create picks a window type from the
 * warning's alert and computes the window's size (block counts in dp times screen density) and its
 * position (saved or default, kept within the display). It puts the inflated layout inside a
 * FrameLayout with a rounded GradientDrawable background, adds that container as an
 * ApplicationOverlay, looks up the child views the type provides, and fades it in. The nested
 * TouchListener drags the window and reports taps: the first tap shows a close overlay for one
 * second, and a second tap in that second raises Cancelled. RemoveWindow detaches everything and
 * must come last.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.Display;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>
    /// Отображение информации об опасной зоне
    /// </summary>
    public class WarningWindow
    {
        /// <summary>
        /// All sizes here are in dp; GetWindowSize and the position code multiply them by
        /// metrics.Density to get pixels.
        /// </summary>
        public const int BASIC_BLOCK_SIZE = 88; //диаметр круга индикации предупреждения об опасном участке
        /// <summary>
        /// Gap between blocks and around the edges, and also the corner radius of the background.
        /// </summary>
        public const int BASIC_INDENT = 8;
        /// <summary>
        /// Extra height of the name row in the WithText window.
        /// </summary>
        public const int BASIC_NAME_HEIGHT = 28;
        /// <summary>
        /// Number of secondary alert slots (Alert0 and Alert1) that ClearSecondaryAlerts walks
        /// through.
        /// </summary>
        public const int MAX_SECONDARY_ALERTS = 2;

        protected Context? Context;
        public IWindowManager? WindowManager { get; set; } = null;
        public View? Layout { get; set; }
        /// <summary>
        /// Starts false, which matches the background colors Create builds.
        /// </summary>
        protected bool _AlertState = false;
        protected int _StrokeWidth;
        public SpeedtrapWarning? PrimaryWarning { get; set; } = null;
        public Alert? DemoModeAlert { get; set; } = null;
        public WarningWindowType WindowType { get; protected set; }
        /// <summary>
        /// Zero means a translucent black fill with no frame; any other value gives a fill and
        /// frame derived from this color.
        /// </summary>
        public uint DefaultColor { get; protected set; } = 0;
        /// <summary>
        /// In pixels: 2 dp times density when DefaultColor is nonzero, otherwise 0.
        /// </summary>
        public int FrameThickness { get; protected set; } = 0;
        /// <summary>
        /// The same drawable object is the container's background, so changing it through
        /// AlertState recolors the live window.
        /// </summary>
        public GradientDrawable? Background { get; protected set; } = null;
        public float Scale { get; protected set; }

        public DoubleTextView? AlertName { get; protected set; } = null;
        public Pictogram? Pictogram { get; protected set; } = null;
        public SpeedPictogram? AvgSpeed { get; protected set; } = null;
        public ImageView? SmallPictogram { get; protected set; } = null;
        public SpeedLimitSign? SpeedLimit { get; protected set; } = null;
        public DistanceLabel? Distance { get; protected set; } = null;
        /// <summary>
        /// Only found for the Basic, WithText, Horizontal and Vertical types; in small windows both
        /// stay null and SetSecondaryAlert does nothing.
        /// </summary>
        protected IconDistanceLabel? Alert0;
        protected IconDistanceLabel? Alert1;
        public BarIndicator? Progress { get; protected set; } = null;
        public LinearLayout? SecondaryAlerts { get; protected set; } = null;

        protected TouchListener? Touch;
        /// <summary>
        /// Chooses which stored position SavePosition writes, and is passed on again by AdjustMode.
        /// </summary>
        protected bool Portrait;

        /// <summary>
        /// Raised with PrimaryWarning when the user taps while the close overlay is shown.
        /// </summary>
        public event EventHandler<SpeedtrapWarning>? Cancelled;

        /// <summary>
        /// Acts only when the value changes, so setting the same value twice does not repaint. On:
        /// fill becomes ARGB 192,192,0,0, plus a solid red frame when DefaultColor is set. Off: the
        /// colors Create built come back. Background must already exist, so this works only on
        /// instances made by Create.
        /// </summary>
        public bool AlertState
        {
            get
            {
                return _AlertState;
            }
            set
            {
                if (_AlertState != value)
                {
                    _AlertState = value;
                    if (_AlertState)
                    {
                        if (DefaultColor != 0)
                        {
                            Background!.SetColor(Color.Argb(192, 192, 0, 0));
                            Background.SetStroke(FrameThickness, Color.Argb(255, 192, 0, 0));
                        }
                        else
                        {
                            Background!.SetColor(Color.Argb(192, 192, 0, 0));
                            Background.SetStroke(0, Color.Argb(0, 0, 0, 0));
                        }
                    }
                    else
                    {
                        if (DefaultColor != 0)
                        {
                            // Same fill and frame colors as Create computes, so turning the alert
                            // off restores the initial look exactly.
                            Background!.SetColor(Color.Argb(192,
                                (int)ArgbHelper.Red(DefaultColor, 50),
                                (int)ArgbHelper.Green(DefaultColor, 50),
                                (int)ArgbHelper.Blue(DefaultColor, 50)));
                            Background.SetStroke(FrameThickness, Color.Argb(255,
                                (int)ArgbHelper.Red(DefaultColor),
                                (int)ArgbHelper.Green(DefaultColor),
                                (int)ArgbHelper.Blue(DefaultColor)));
                        }
                        else
                        {
                            Background!.SetColor(Color.Argb(128, 0, 0, 0));
                            Background.SetStroke(0, Color.Argb(0, 0, 0, 0));
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Non-null while the close overlay is shown; OnClick uses it to choose between showing the
        /// overlay and raising Cancelled.
        /// </summary>
        protected View? CloseLayout = null;
        /// <summary>
        /// Lets RemoveWindow end OnClick's one-second wait early.
        /// </summary>
        protected CancellationTokenSource? CancelToken = null;

        /// <summary>
        /// Returns null when the window manager refuses the overlay. Steps run in order: size,
        /// position, container and background, attach, child lookup, fade-in, touch handling. The
        /// child views are looked up only after the container is attached.
        /// </summary>
        public static WarningWindow? Create(int resId, uint defColor, float scale, Context context,
        SpeedtrapWarning warning, Alert? demoModeAlert, bool backgroundMode, bool wakeUp, bool moveable)
        {
            ArgumentNullException.ThrowIfNull(warning, nameof(warning));

            IWindowManager? wm = context.GetSystemService("window").JavaCast<IWindowManager>()!;
            // Without an alert the type is the enum value 2; otherwise the alert's PopupWindowType
            // is cast to the enum.
            WarningWindowType windowType = (WarningWindowType)(warning.Speedtrap.Alert == null ? 
                2 : warning.Speedtrap.Alert.PopupWindowType);
            // Rotation0 and Rotation180 count as portrait; 90 and 270 count as landscape.
            bool portraitOrientation = wm.DefaultDisplay!.Rotation == SurfaceOrientation.Rotation0 ||
                    wm.DefaultDisplay!.Rotation == SurfaceOrientation.Rotation180;
            Metrics metrics = new Metrics(context, wm);
            // Pixel size at scale 1; a positive speed limit adds one block for the limit sign.
            var (width, height) = GetWindowSize(windowType, warning.SpeedLimit > 0, metrics);

            // The overlay window takes the scaled size, while the inflated view keeps the unscaled
            // size and is scaled around its top-left corner, so it exactly fills the window.
            // Example: 592 px wide at scale 0.5 gives a 296 px window.
            int xScale = (int)(width * scale);
            int yScale = (int)(height * scale);
            // The last flag is false here, so the display's width and height are used without
            // swapping.
            var (xPos, yPos) = GetWindowPosition(warning.Speedtrap.Alert, windowType, xScale, yScale, portraitOrientation, scale, backgroundMode, false, metrics);

            ViewGroup cont = new FrameLayout(context);
            View v = LayoutInflater.From(context)!.Inflate(resId, null)!;
            // At scale 1 the inflated view keeps the layout parameters from its resource.
            if (scale != 1.0f)
            {
                v.LayoutParameters = new FrameLayout.LayoutParams(width, height);
                v.PivotX = 0;
                v.PivotY = 0;
                v.ScaleX = scale;
                v.ScaleY = scale;
            }

            // The background goes on the container rather than on the inflated view, so it covers
            // the whole scaled window.
            GradientDrawable gd = new GradientDrawable();
            int frameThickness;
            if (defColor != 0)
            {
                // Density 2.0 gives a 4 px frame.
                frameThickness = (int)(2 * metrics.Density);
                gd.SetColor(Color.Argb(192,
                    (int)ArgbHelper.Red(defColor, 50),
                    (int)ArgbHelper.Green(defColor, 50),
                    (int)ArgbHelper.Blue(defColor, 50)));
                gd.SetStroke(frameThickness, Color.Argb(255,
                    (int)ArgbHelper.Red(defColor),
                    (int)ArgbHelper.Green(defColor),
                    (int)ArgbHelper.Blue(defColor)));
            }
            else
            {
                frameThickness = 0;
                gd.SetColor(Color.Argb(128, 0, 0, 0));
                gd.SetStroke(frameThickness, Color.Argb(0, 0, 0, 0));
            }
            gd.SetCornerRadius(BASIC_INDENT * metrics.Density);
            cont.Background = gd;
            // Starts fully transparent; the animator below fades it in.
            cont.Alpha = 0.0f;

            // Программно создаем необходимый экземпляр параметров
            WindowManagerLayoutParams parameters = new WindowManagerLayoutParams(xScale, yScale, WindowManagerTypes.ApplicationOverlay,
                WindowManagerFlags.NotFocusable, Android.Graphics.Format.Rgba8888)
            {
                X = xPos,
                Y = yPos,
                Gravity = GravityFlags.Left | GravityFlags.Top,
            };
            // Adds flags that turn the screen on, show the window over the lock screen and keep
            // the screen on while it is shown.
            if (wakeUp)
            {
                parameters.Flags |= WindowManagerFlags.TurnScreenOn | WindowManagerFlags.ShowWhenLocked | WindowManagerFlags.KeepScreenOn;
            }
            // Добавляем элемент в WM
            try
            {
                // Any exception from AddView makes Create return null; nothing has been wired to
                // the container at that point.
                wm.AddView(cont, parameters);
            }
            catch
            {
                return null;
            }
            cont.AddView(v);

            // Layout is the container, so the FindViewById calls below search through the inflated
            // child.
            WarningWindow w = new WarningWindow
            {
                WindowType = windowType,
                WindowManager = wm,
                Context = context,

                DemoModeAlert = demoModeAlert,
                PrimaryWarning = warning,
                Portrait = portraitOrientation,
                Layout = cont,
                DefaultColor = defColor,
                FrameThickness = frameThickness,
                Background = gd,

                Scale = scale,
            };

            // Small types get a plain ImageView under the pictogram id and have no name, average
            // speed or secondary alerts. Horizontal and Vertical have no name. A type not listed
            // here finds no views, and all of them stay null.
            switch (windowType)
            {
                case WarningWindowType.Basic:
                case WarningWindowType.WithText:
                    w.AlertName = w.Layout.FindViewById<DoubleTextView>(Resource.Id.boast_window_alert_name);
                    w.Pictogram = w.Layout.FindViewById<Pictogram>(Resource.Id.boast_window_alert_pictogram);
                    w.AvgSpeed = w.Layout.FindViewById<SpeedPictogram>(Resource.Id.boast_window_alert_average);
                    w.Distance = w.Layout.FindViewById<DistanceLabel>(Resource.Id.boast_window_alert_distance);
                    w.Progress = w.Layout.FindViewById<BarIndicator>(Resource.Id.boast_window_alert_progress);
                    w.Alert0 = w.Layout.FindViewById<IconDistanceLabel>(Resource.Id.boast_window_alert0);
                    w.Alert1 = w.Layout.FindViewById<IconDistanceLabel>(Resource.Id.boast_window_alert1);
                    w.SpeedLimit = w.Layout.FindViewById<SpeedLimitSign>(Resource.Id.boast_window_speedlimit);
                    w.SecondaryAlerts = w.Layout.FindViewById<LinearLayout>(Resource.Id.boast_window_alerts);
                    break;
                case WarningWindowType.Horizontal:
                case WarningWindowType.Vertical:
                    w.Pictogram = w.Layout.FindViewById<Pictogram>(Resource.Id.boast_window_alert_pictogram);
                    w.AvgSpeed = w.Layout.FindViewById<SpeedPictogram>(Resource.Id.boast_window_alert_average);
                    w.Distance = w.Layout.FindViewById<DistanceLabel>(Resource.Id.boast_window_alert_distance);
                    w.Progress = w.Layout.FindViewById<BarIndicator>(Resource.Id.boast_window_alert_progress);
                    w.Alert0 = w.Layout.FindViewById<IconDistanceLabel>(Resource.Id.boast_window_alert0);
                    w.Alert1 = w.Layout.FindViewById<IconDistanceLabel>(Resource.Id.boast_window_alert1);
                    w.SpeedLimit = w.Layout.FindViewById<SpeedLimitSign>(Resource.Id.boast_window_speedlimit);
                    w.SecondaryAlerts = w.Layout.FindViewById<LinearLayout>(Resource.Id.boast_window_alerts);
                    break;
                case WarningWindowType.SmallHorizontal:
                case WarningWindowType.SmallVertical:
                    w.SmallPictogram = w.Layout.FindViewById<ImageView>(Resource.Id.boast_window_alert_pictogram);
                    w.Distance = w.Layout.FindViewById<DistanceLabel>(Resource.Id.boast_window_alert_distance);
                    w.Progress = w.Layout.FindViewById<BarIndicator>(Resource.Id.boast_window_alert_progress);
                    w.SpeedLimit = w.Layout.FindViewById<SpeedLimitSign>(Resource.Id.boast_window_speedlimit);
                    break;
            }
            // With no limit (zero or less) the sign is hidden, matching the smaller window
            // GetWindowSize picked.
            if (w.SpeedLimit != null)
            {
                if (warning.SpeedLimit > 0)
                {
                    w.SpeedLimit!.DigitsFont = App.NumericFont;
                }
                else
                {
                    w.SpeedLimit!.Visibility = ViewStates.Gone;
                }
            }

            if (w.AvgSpeed != null)
            {
                w.AvgSpeed!.DigitsFont = App.NumericFont;
                w.AvgSpeed.Label = context.GetString(Resource.String.mark_average);
            }
            if (w.Progress != null)
            {
                w.Progress!.Inversed = true;
                if (warning.Section != null)
                {
                    // Only warnings with a Section get an explicit bar count.
                    w.Progress!.BarsCount = 20;
                }
            }

            // 500 ms fade from alpha 0 to 1.
            ViewPropertyAnimator anim = cont.Animate();
            anim.SetDuration(500);
            anim.Alpha(1.0f);
            anim.Start();

            // The listener moves the container through the same window manager; SavePosition is
            // handed over as a callback so that drags can be stored.
            TouchListener t = new TouchListener
            {
                Context = context,
                WindowManager = wm,
                WindowLayout = cont,
                EnableMove = moveable,
                SavePosition = w.SavePosition,
            };
            t.Down += w.OnDown;
            t.Click += w.OnClick;
            w.Touch = t;
            cont.SetOnTouchListener(t);

            return w;
        }

        /// <summary>
        /// Only indices 0 and 1 map to slots; any other index gives null, which turns calls with it
        /// into no-ops.
        /// </summary>
        public IconDistanceLabel? GetSecondaryAlert(int index)
        {
            switch (index)
            {
                case 0: return Alert0;
                case 1: return Alert1;
                default: return null;
            }
        }

        /// <summary>
        /// Outside WithText windows, slot 1 shows no distance while slot 0 already shows one.
        /// Example: slot 0 shows "300 m", and setting slot 1 to "500 m" shows only its icon. So
        /// slot 0 should be set first. Any call that finds a slot makes the list visible, even a
        /// clearing call with nulls.
        /// </summary>
        public void SetSecondaryAlert(int index, Bitmap? icon, string? distance)
        {
            IconDistanceLabel? l = GetSecondaryAlert(index);
            if (l != null)
            {
                if (!string.IsNullOrEmpty(distance) && index != 0 &&
                    WindowType != WarningWindowType.WithText &&
                    GetSecondaryAlert(0) is IconDistanceLabel label && !string.IsNullOrEmpty(label.Distance))
                {
                    l.Distance = null;
                }
                else
                {
                    l.Distance = distance;
                }
                l.Icon = icon;
                if (SecondaryAlerts != null)
                {
                    SecondaryAlerts!.Visibility = ViewStates.Visible;
                }
            }
        }

        /// <summary>
        /// Clears from index to the last slot. The list is hidden only when index is 0, meaning
        /// every slot is cleared. An index of 2 or more does nothing. A negative index clears both
        /// slots but leaves the list visible.
        /// </summary>
        public void ClearSecondaryAlerts(int index)
        {
            if (index < MAX_SECONDARY_ALERTS)
            {
                for (int i = index; i < MAX_SECONDARY_ALERTS; i++)
                {
                    SetSecondaryAlert(i, null, null);
                }
                // This must come after the loop, because each SetSecondaryAlert call above made
                // the list visible again.
                if (index == 0 && SecondaryAlerts != null)
                {
                    SecondaryAlerts!.Visibility = ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Cancels a pending close-overlay wait, unhooks the touch handlers and removes the
        /// container from the window manager. It then clears Touch, Layout and WindowManager, so it
        /// can run only once; later calls that need them will fail. Returns null so a caller can
        /// write w = w.RemoveWindow().
        /// </summary>
        public WarningWindow? RemoveWindow()
        {
            if (CancelToken != null)
            {
                CancelToken.Cancel();
            }
            Touch!.Down -= OnDown;
            Touch!.Click -= OnClick;
            WindowManager!.RemoveView(Layout!);
            Touch = null;
            Layout = null;
            CloseLayout = null;
            WindowManager = null;
            return null;
        }

        /// <summary>
        /// Recomputes only X and Y, using the window's current size, which already includes scale.
        /// Metrics are built from Context alone here. onRotation lets GetWindowPosition swap
        /// display sides that still reflect the old orientation.
        /// </summary>
        public void AdjustScreenOrientation(bool portrait, bool background, bool onRotation)
        {
            Portrait = portrait;

            Metrics metrics = new Metrics(Context!);
            WindowManagerLayoutParams lp = (WindowManagerLayoutParams)(Layout!.LayoutParameters)!;
            var (xPos, yPos) = GetWindowPosition(PrimaryWarning!.Speedtrap.Alert, WindowType,
                lp.Width, lp.Height, portrait, Scale, background, onRotation, metrics);
            lp.X = xPos;
            lp.Y = yPos;

            try
            {
                WindowManager!.UpdateViewLayout(Layout!, lp);
            }
            catch { } //могло возникнуть исключение, так как окно было закрыто
        }

        /// <summary>
        /// Keeps the current orientation and recomputes the position for background or foreground
        /// mode.
        /// </summary>
        public void AdjustMode(bool background)
        {
            AdjustScreenOrientation(Portrait, background, false);
        }

        /// <summary>
        /// Gives width and height in pixels. Example: Basic with a limit is 3*88+4*8=296 dp by
        /// 88+2*8=104 dp, which at density 2 is 592 by 208 px. The default case leaves out the
        /// outer edge gap: blockCount*(88+8) dp wide.
        /// </summary>
        protected static (int, int) GetWindowSize(WarningWindowType windowType, bool limit, Metrics metrics)
        {
            int width;
            int height;

            switch (windowType)
            {
                case WarningWindowType.Basic:
                case WarningWindowType.Horizontal:
                    int blockCount = limit ? 3 : 2;
                    width = blockCount * BASIC_BLOCK_SIZE + (blockCount + 1) * BASIC_INDENT;
                    height = BASIC_BLOCK_SIZE + 2 * BASIC_INDENT;
                    return ((int)(width * metrics.Density), (int)(height * metrics.Density));
                case WarningWindowType.WithText:
                    height = BASIC_BLOCK_SIZE + 3 * BASIC_INDENT + BASIC_NAME_HEIGHT;
                    width = (int)(392 * metrics.Density);
                    // A 392 dp window is narrowed to the screen width minus 16 dp when it would
                    // not leave at least half a block free. Example at density 3: 1176 px on a
                    // 1200 px screen leaves 24 px, less than 132, so it becomes 1200-48=1152.
                    if (width >= metrics.WidthPixels || metrics.WidthPixels - width < BASIC_BLOCK_SIZE * metrics.Density / 2f)
                    {
                        width = metrics.WidthPixels - (int)(BASIC_INDENT * 2 * metrics.Density);
                    }
                    // Width is already in pixels here, so only the height is multiplied by
                    // density.
                    return (width, (int)(height * metrics.Density));
                case WarningWindowType.Vertical:
                    height = limit ? (3 * BASIC_BLOCK_SIZE + 4 * BASIC_INDENT) : (2 * BASIC_BLOCK_SIZE + 3 * BASIC_INDENT);
                    width = BASIC_BLOCK_SIZE + 2 * BASIC_INDENT;
                    return ((int)(width * metrics.Density), (int)(height * metrics.Density));
                case WarningWindowType.SmallHorizontal:
                    blockCount = limit ? 2 : 1;
                    width = blockCount * BASIC_BLOCK_SIZE + (blockCount + 1) * BASIC_INDENT;
                    height = BASIC_BLOCK_SIZE + 2 * BASIC_INDENT;
                    return ((int)(width * metrics.Density), (int)(height * metrics.Density));
                case WarningWindowType.SmallVertical:
                    height = limit ? (2 * BASIC_BLOCK_SIZE + 3 * BASIC_INDENT) : (BASIC_BLOCK_SIZE + 2 * BASIC_INDENT);
                    width = BASIC_BLOCK_SIZE + 2 * BASIC_INDENT;
                    return ((int)(width * metrics.Density), (int)(height * metrics.Density));
                default:
                    blockCount = limit ? 2 : 1;
                    width = blockCount * BASIC_BLOCK_SIZE + blockCount * BASIC_INDENT;
                    height = BASIC_BLOCK_SIZE + 2 * BASIC_INDENT;
                    return ((int)(width * metrics.Density), (int)(height * metrics.Density));
            }
        }

        protected static (int, int) GetWindowPosition(Alert? alert, WarningWindowType windowType,
            int width, int height, bool portrait, float scale, bool background, bool onOrientation, Metrics metrics)
        {
            // Each orientation has its own stored position; with no alert the raw value is -1.
            long pos = alert == null ? -1 : (portrait ? alert.WindowPositionPortrait : alert.WindowPositionLandscape);
            int xPos = BraveRia.SpeedtrapAlert.Alerts.Alert.GetPositionX(pos);
            int yPos = BraveRia.SpeedtrapAlert.Alerts.Alert.GetPositionY(pos);
            int yMax;
            int xDisplay = metrics.WidthPixels;
            int yDisplay = metrics.HeightPixels;
            // When the reported width and height don't fit the requested orientation (wider than
            // tall for portrait, or the reverse), the two are swapped.
            if (onOrientation)
            {
                if (portrait)
                {
                    if (xDisplay > yDisplay)
                    {
                        xDisplay = yDisplay;
                        yDisplay = metrics.WidthPixels;
                    }
                }
                else
                {
                    if (yDisplay > xDisplay)
                    {
                        yDisplay = xDisplay;
                        xDisplay = metrics.HeightPixels;
                    }
                }
            }

            switch (windowType)
            {
                case WarningWindowType.Basic:
                case WarningWindowType.WithText:
                case WarningWindowType.Horizontal:
                case WarningWindowType.SmallHorizontal:
                    // A negative x or y is treated as having no saved position. The defaults are
                    // then: in background mode, the right edge with an 8 dp gap; in the
                    // foreground, centered in portrait and at the right edge in landscape, with an
                    // 8 dp top gap.
                    if ((xPos < 0) || (yPos < 0))
                    {
                        if (background)
                        {
                            xPos = xDisplay - width - (int)(BASIC_INDENT * metrics.Density);
                            // Example: height 208 at scale 0.5 gives yPos 312.
                            yPos = (int)(height * 0.75f / scale);
                        }
                        else
                        {
                            xPos = portrait ? (xDisplay - width) / 2 : (xDisplay - width - (int)(BASIC_INDENT * metrics.Density));
                            yPos = (int)(BASIC_INDENT * metrics.Density);
                        }
                        if (xPos < 0)
                        {
                            xPos = 0;
                        }
                        yMax = yDisplay - yPos - height;
                        if (yPos > yMax)
                        {
                            yPos = yMax;
                        }
                    }
                    break;
                case WarningWindowType.Vertical:
                case WarningWindowType.SmallVertical:
                    if ((xPos < 0) || (yPos < 0))
                    {
                        xPos = xDisplay - width - (int)(BASIC_INDENT * metrics.Density);
                        // In background mode the window is centered vertically in the display less
                        // 24 dp; otherwise it sits 8 dp from the top.
                        yPos = background ? (yDisplay - height - (int)(24 * metrics.Density)) / 2 : (int)(BASIC_INDENT * metrics.Density);
                    }
                    break;
            }
            // Applies to saved positions too, which may come from a larger display: the right and
            // bottom edges are pulled back inside. A window larger than the display ends up at a
            // negative position.
            if (xPos + width > xDisplay)
            {
                xPos = xDisplay - width;
            }
            if (yPos + height > yDisplay)
            {
                yPos = yDisplay - height;
            }

            return (xPos, yPos);
        }

        private void OnDown(object? sender, EventArgs e)
        {
        }

        /// <summary>
        /// The first tap lays the window_backtoolbox layout over the content for one second; a tap
        /// during that second raises Cancelled instead.
        /// </summary>
        private async void OnClick(object? sender, EventArgs e)
        {
            if (CloseLayout == null)
            {
                int id = Resource.Layout.window_backtoolbox;
                CloseLayout = LayoutInflater.From(Context)!.Inflate(id, null)!;
                // The overlay gets the same unscaled size and scale as the content, so the two
                // line up.
                if (Scale != 1.0f)
                {
                    Metrics metrics = new Metrics(Context!);
                    var (width, height) = GetWindowSize(WindowType, PrimaryWarning!.SpeedLimit > 0, metrics);
                    CloseLayout.LayoutParameters = new FrameLayout.LayoutParams(width, height);
                    CloseLayout.PivotX = 0;
                    CloseLayout.PivotY = 0;
                    CloseLayout.ScaleX = Scale;
                    CloseLayout.ScaleY = Scale;
                }
                if (Layout is ViewGroup vg)
                {
                    vg.AddView(CloseLayout);
                }
                CancelToken = new();
                try
                {
                    // A cancel from RemoveWindow throws here and is swallowed; Layout is then
                    // null, so the removal below is skipped.
                    await Task.Delay(1000, CancelToken.Token);
                }
                catch { }
                finally
                {
                    // Cleared in finally so RemoveWindow never cancels a disposed source.
                    CancelToken.Dispose();
                    CancelToken = null;
                }
                if (Layout is ViewGroup vgg)
                {
                    vgg.RemoveView(CloseLayout);
                    CloseLayout = null;
                }
            }
            else
            {
                RaiseCancelledEvent(PrimaryWarning!);
            }
        }

        protected void RaiseCancelledEvent(SpeedtrapWarning warning)
        {
            Cancelled?.Invoke(this, warning);
        }

        /// <summary>
        /// Stored only for a demo-mode alert, packed by MakePositionXY into the field for the
        /// current orientation; other drags are not saved.
        /// </summary>
        protected void SavePosition(int x, int y)
        {
            if (DemoModeAlert != null)
            {
                long pos = BraveRia.SpeedtrapAlert.Alerts.Alert.MakePositionXY(x, y);
                if (Portrait)
                {
                    DemoModeAlert.WindowPositionPortrait = pos;
                }
                else
                {
                    DemoModeAlert.WindowPositionLandscape = pos;
                }
            }
        }

        /// <summary>
        /// Tells drags from taps. Down records the finger's offset and the time. Move shifts the
        /// window only once it has moved more than 40 px or been held longer than 800 ms. Up saves
        /// the position after a drag, or raises Click if released within 400 ms.
        /// </summary>
        protected class TouchListener : Java.Lang.Object, View.IOnTouchListener
        {
            public Context? Context = null;
            public IWindowManager? WindowManager { get; set; } = null;
            public View? WindowLayout { get; set; } = null;
            public bool EnableMove { get; set; } = false;
            public Action<int, int>? SavePosition { get; set; } = null;
            /// <summary>
            /// Offset from the window's top-left corner to the finger at Down, so the window does
            /// not jump under the finger.
            /// </summary>
            private float mDx;
            private float mDy;
            private bool Dragged;

            private DateTime DownTime = DateTime.MinValue;
            private const double TAP_INTERVAL = 400;
            private const int DRAG_DIFF = 40;

            public event EventHandler? Down;
            public event EventHandler? Click;

            public bool OnTouch(View? v, MotionEvent? e)
            {
                var evt = e!.Action;
                // With moving disabled, Dragged stays false and taps still work.
                if (evt == MotionEventActions.Move && EnableMove)
                {
                    Metrics metrics = new Metrics(Context!, WindowManager);
                    WindowManagerLayoutParams lp = (WindowManagerLayoutParams)(WindowLayout!.LayoutParameters)!;
                    int x = (int)(e!.RawX - mDx);
                    int y = (int)(e!.RawY - mDy);
                    int xMax = (int)(metrics.WidthPixels - lp.Width);
                    // Keeps 24 dp free at the bottom. Example: screen 1080 px, window 592 px wide,
                    // so xMax is 488.
                    int yMax = metrics.HeightPixels - lp.Height - (int)(24 * metrics.Density);
                    if (x >= xMax)
                    {
                        x = xMax;
                    }
                    else if (x < 0)
                    {
                        x = 0;
                    }
                    if (y >= yMax)
                    {
                        y = yMax;
                    }
                    else if (y < 0)
                    {
                        y = 0;
                    }
                    // lp holds the last applied position, so dx and dy measure movement since the
                    // last update.
                    int dx = lp.X - x;
                    int dy = lp.Y - y;
                    if (dx < 0) dx = -dx;
                    if (dy < 0) dy = -dy;
                    // Before 800 ms, steps of 40 px or less are ignored, so an early drag follows
                    // the finger in jumps. After 800 ms, any nonzero step moves the window.
                    if (dx > DRAG_DIFF || dy > DRAG_DIFF || DateTime.Now.Subtract(DownTime).TotalMilliseconds > 2 * TAP_INTERVAL)
                    {
                        // Once set, Dragged stays true until the next Down.
                        Dragged |= (dx != 0 || dy != 0);
                        if (Dragged)
                        {
                            lp.X = x;
                            lp.Y = y;
                            WindowManager!.UpdateViewLayout(WindowLayout!, lp);
                        }
                    }
                }
                else if (evt == MotionEventActions.Down)
                {
                    WindowManagerLayoutParams lp = (WindowManagerLayoutParams)(WindowLayout!.LayoutParameters)!;
                    mDx = e!.RawX - lp.X;
                    mDy = e!.RawY - lp.Y;
                    Dragged = false;
                    DownTime = DateTime.Now;
                    RaiseDownEvent();
                }
                else if (evt == MotionEventActions.Up)
                {
                    // A press held longer than 400 ms without a drag raises neither a save nor a
                    // click.
                    if (Dragged)
                    {
                        WindowManagerLayoutParams lp = (WindowManagerLayoutParams)(WindowLayout!.LayoutParameters)!;
                        SavePosition?.Invoke(lp.X, lp.Y);
                    }
                    else if(DateTime.Now.Subtract(DownTime).TotalMilliseconds <= TAP_INTERVAL)
                    {
                        RaiseClickEvent();
                    }
                    DownTime = DateTime.MinValue;
                }
                // Every event is consumed, so this listener alone handles touches on the
                // container.
                return true;
            }

            protected void RaiseDownEvent()
            {
                Down?.Invoke(this, EventArgs.Empty);
            }

            protected void RaiseClickEvent()
            {
                Click?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
