// Stand-in for the Android platform: Android.Views besides View (inflaters, menus, key and touch events,
// the window of an activity or dialog).
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;

namespace Android.Views
{
    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException(string message) : base(message)
        {
        }

        /// <summary>
        /// Unlike Android, which keeps the given message as it is and sets the cause, this stub
        /// appends the inner exception's message after a colon and keeps the inner exception in
        /// Inner.
        /// </summary>
        public InflateException(string message, System.Exception inner) : base(message + ": " + inner?.Message)
        {
            Inner = inner;
        }

        public System.Exception Inner { get; }
    }

    public class LayoutInflater : Java.Lang.Object
    {
        private readonly Context _Context;

        private LayoutInflater(Context context)
        {
            _Context = context;
        }

        public Context Context => _Context;

        public static LayoutInflater From(Context context) => new LayoutInflater(context);

        public View Inflate(int resource, ViewGroup root) => Inflate(resource, root, root != null);

        public View Inflate(int resource, ViewGroup root, bool attachToRoot) => LayoutReader.Inflate(_Context, resource, root, attachToRoot);
    }

    public class MenuInflater : Java.Lang.Object
    {
        private readonly Context _Context;

        public MenuInflater(Context context)
        {
            _Context = context;
        }

        public void Inflate(int menuRes, IMenu menu) => MenuReader.Inflate(_Context, menuRes, menu);
    }

    public interface IMenu : Runtime.IJavaObject
    {
        IMenuItem FindItem(int id);

        IMenuItem GetItem(int index);

        void RemoveItem(int id);

        int Size();
    }

    public interface IMenuItem : Runtime.IJavaObject
    {
        int ItemId { get; }

        string TitleFormatted { get; }

        View ActionView { get; }

        Drawable Icon { get; }

        bool IsEnabled { get; }

        bool IsVisible { get; }

        bool IsChecked { get; }

        bool HasSubMenu { get; }

        IMenu SubMenu { get; }

        IMenuItem SetEnabled(bool enabled);

        IMenuItem SetVisible(bool visible);

        IMenuItem SetChecked(bool isChecked);
    }

    internal sealed class Menu : Java.Lang.Object, IMenu
    {
        private readonly List<MenuItem> _Items = new();

        public Menu(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public void Add(MenuItem item) => _Items.Add(item);

        public IMenuItem FindItem(int id)
        {
            foreach (var item in _Items)
            {
                if (item.ItemId == id)
                {
                    return item;
                }

                var inner = item.SubMenu?.FindItem(id);
                if (inner != null)
                {
                    return inner;
                }
            }

            return null;
        }

        public IMenuItem GetItem(int index) => _Items[index];

        public void RemoveItem(int id) => _Items.RemoveAll(i => i.ItemId == id);

        public int Size() => _Items.Count;
    }

    internal sealed class MenuItem : Java.Lang.Object, IMenuItem
    {
        public MenuItem(int id, string title)
        {
            ItemId = id;
            TitleFormatted = title;
        }

        public int ItemId { get; }

        public string TitleFormatted { get; set; }

        public View ActionView { get; set; }

        public Drawable Icon { get; set; }

        public bool Enabled { get; set; } = true;

        public bool Visible { get; set; } = true;

        public bool Checkable { get; set; }

        public bool Checked { get; set; }

        public Menu SubMenu { get; set; }

        IMenu IMenuItem.SubMenu => SubMenu;

        public bool IsEnabled => Enabled;

        public bool IsVisible => Visible;

        public bool IsChecked => Checked;

        public bool HasSubMenu => SubMenu != null;

        public IMenuItem SetEnabled(bool enabled)
        {
            Enabled = enabled;
            return this;
        }

        public IMenuItem SetVisible(bool visible)
        {
            Visible = visible;
            return this;
        }

        public IMenuItem SetChecked(bool isChecked)
        {
            Checked = isChecked;
            return this;
        }

        public override string ToString() => TitleFormatted;
    }

    public enum Keycode
    {
        Unknown = 0,
        Back = 4,
        Enter = 66,
    }

    public enum KeyEventActions
    {
        Down = 0,
        Up = 1,
    }

    public class KeyEvent : Java.Lang.Object
    {
        public KeyEvent(KeyEventActions action, Keycode code)
        {
            Action = action;
            KeyCode = code;
        }

        public KeyEventActions Action { get; }

        public Keycode KeyCode { get; }

        public int RepeatCount { get; set; }

        public bool IsCanceled { get; set; }

        public bool IsTracking { get; internal set; }

        /// <summary>Tracks which key went down where, so its up event can be told apart.</summary>
        public class DispatcherState : Java.Lang.Object
        {
            private readonly Dictionary<Keycode, Java.Lang.Object> _Tracking = new();

            public void StartTracking(KeyEvent e, Java.Lang.Object target)
            {
                if (e.Action == KeyEventActions.Down)
                {
                    _Tracking[e.KeyCode] = target;
                }
            }

            public void HandleUpEvent(KeyEvent e)
            {
                if (e.Action == KeyEventActions.Up && _Tracking.Remove(e.KeyCode))
                {
                    e.IsTracking = true;
                }
            }

            public bool IsTracking(KeyEvent e) => _Tracking.ContainsKey(e.KeyCode);
        }
    }

    public enum MotionEventActions
    {
        Down = 0,
        Up = 1,
        Move = 2,
        Cancel = 3,
        Outside = 4,
    }

    public sealed class MotionEvent : Java.Lang.Object
    {
        private MotionEvent(MotionEventActions action, float x, float y)
        {
            Action = action;
            RawX = x;
            RawY = y;
        }

        public MotionEventActions Action { get; }

        public float RawX { get; }

        public float RawY { get; }

        /// <summary>
        /// GetX and GetY give the same screen coordinates as RawX and RawY in this stub, while on
        /// Android they are relative to the view that receives the event.
        /// </summary>
        public float GetX() => RawX;

        public float GetY() => RawY;

        /// <summary>
        /// The down time, event time and meta state are ignored here, unlike Android, which stores
        /// them in the event.
        /// </summary>
        public static MotionEvent Obtain(long downTime, long eventTime, MotionEventActions action, float x, float y, int metaState) => new(action, x, y);
    }

    [Flags]
    public enum WindowManagerFlags
    {
        WatchOutsideTouch = 0x40000,
        NotFocusable = 0x8,
        NotTouchModal = 0x20,
        KeepScreenOn = 0x80,
        LayoutNoLimits = 0x200,
        Fullscreen = 0x400,
        ShowWhenLocked = 0x80000,
        TurnScreenOn = 0x200000,
        DrawsSystemBarBackgrounds = unchecked((int)0x80000000),
    }

    public partial class WindowManagerLayoutParams : ViewGroup.LayoutParams
    {
        public const float BrightnessOverrideNone = -1f;

        public WindowManagerLayoutParams() : base(MatchParent, MatchParent)
        {
        }

        public WindowManagerFlags Flags { get; set; }

        public float ScreenBrightness { get; set; } = BrightnessOverrideNone;
    }

    public enum WindowInsetsControllerAppearance
    {
        LightStatusBars = 8,
        LightNavigationBars = 16,
    }

    public enum WindowInsetsControllerBehavior
    {
        Default = 1,
        ShowTransientBarsBySwipe = 2,
    }

    public interface IWindowInsetsController : Runtime.IJavaObject
    {
        int SystemBarsBehavior { get; set; }

        void Hide(int types);

        void Show(int types);

        void SetSystemBarsAppearance(int appearance, int mask);
    }

    /// <summary>The system bars of the stand-in's screen: a status bar at the top, a navigation bar at the bottom.</summary>
    public sealed class WindowInsets : Java.Lang.Object
    {
        internal const int StatusBarHeight = 72;
        internal const int NavigationBarHeight = 144;

        public Graphics.Insets GetInsetsIgnoringVisibility(int typeMask) => Insets(typeMask);

        public Graphics.Insets GetInsets(int typeMask) => Insets(typeMask);

        /// <summary>
        /// GetInsets and GetInsetsIgnoringVisibility both end here, so hidden bars still report 72
        /// and 144 pixels, while on Android GetInsets gives zero for bars that are hidden. A mask
        /// of SystemBars() gives top 72 and bottom 144; StatusBars() alone gives top 72 and bottom
        /// 0.
        /// </summary>
        internal static Graphics.Insets Insets(int typeMask) => Graphics.Insets.Of(
            0,
            (typeMask & Type.StatusBars()) != 0 ? StatusBarHeight : 0,
            0,
            (typeMask & Type.NavigationBars()) != 0 ? NavigationBarHeight : 0);

        public static class Type
        {
            public static int StatusBars() => 1;

            public static int NavigationBars() => 2;

            public static int SystemBars() => StatusBars() | NavigationBars();
        }
    }

    /// <summary>The window of an activity or dialog: a decor frame holding the content view.</summary>
    public class Window : Java.Lang.Object
    {
        private readonly Widget.FrameLayout _Content;
        private InsetsControllerState _InsetsController;

        internal Window(Context context)
        {
            Context = context;
            DecorView = new Widget.FrameLayout(context) { AttachedWindow = this };
            _Content = new Widget.FrameLayout(context) { Id = Android.Resource.Id.Content };
            ((Widget.FrameLayout)DecorView).AddView(_Content, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public Context Context { get; }

        public View DecorView { get; }

        public WindowManagerLayoutParams Attributes { get; set; } = new WindowManagerLayoutParams();

        public IWindowInsetsController InsetsController => _InsetsController ??= new InsetsControllerState();

        public Graphics.Color StatusBarColor { get; private set; }

        internal IBinder Token { get; } = new Binder();

        internal KeyEvent.DispatcherState KeyDispatcherState { get; } = new KeyEvent.DispatcherState();

        /// <summary>The views set as content.</summary>
        public View ContentView => _Content.ChildCount > 0 ? _Content.GetChildAt(0) : null;

        public void AddFlags(WindowManagerFlags flags) => Attributes.Flags |= flags;

        public void ClearFlags(WindowManagerFlags flags) => Attributes.Flags &= ~flags;

        public void SetFlags(WindowManagerFlags flags, WindowManagerFlags mask) => Attributes.Flags = (Attributes.Flags & ~mask) | (flags & mask);

        public void SetStatusBarColor(Graphics.Color color) => StatusBarColor = color;

        public void SetContentView(int layoutResID)
        {
            _Content.RemoveAllViews();
            LayoutInflater.From(Context).Inflate(layoutResID, _Content, true);
        }

        public void SetContentView(View view)
        {
            _Content.RemoveAllViews();
            _Content.AddView(view, view.LayoutParameters ?? new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));
        }

        public T FindViewById<T>(int id) where T : View => DecorView.FindViewById<T>(id);

        public View FindViewById(int id) => DecorView.FindViewById(id);

        private sealed class InsetsControllerState : Java.Lang.Object, IWindowInsetsController
        {
            public int SystemBarsBehavior { get; set; }

            public int HiddenTypes { get; private set; }

            public int Appearance { get; private set; }

            /// <summary>
            /// Hide and Show only record the types in HiddenTypes; unlike Android, the bars stay on
            /// screen and the window's insets do not change.
            /// </summary>
            public void Hide(int types) => HiddenTypes |= types;

            public void Show(int types) => HiddenTypes &= ~types;

            public void SetSystemBarsAppearance(int appearance, int mask) => Appearance = (Appearance & ~mask) | (appearance & mask);
        }
    }
}

namespace Android.Views.InputMethods
{
    [Flags]
    public enum HideSoftInputFlags
    {
        None = 0,
        ImplicitOnly = 1,
        NotAlways = 2,
    }

    public enum ImeAction
    {
        Unspecified = 0,
        None = 1,
        Go = 2,
        Search = 3,
        Send = 4,
        Next = 5,
        Done = 6,
    }

    public class InputMethodManager : Java.Lang.Object
    {
        /// <summary>Whether the soft keyboard is up; an edit field that gets focus raises it.</summary>
        public bool IsActive { get; internal set; }

        /// <summary>
        /// The window token and the flags are ignored, so ImplicitOnly does not spare a keyboard
        /// that was shown explicitly, as it would on Android; the keyboard is always closed and the
        /// result says whether it had been up.
        /// </summary>
        public bool HideSoftInputFromWindow(IBinder windowToken, HideSoftInputFlags flags)
        {
            var wasActive = IsActive;
            IsActive = false;
            return wasActive;
        }
    }
}
