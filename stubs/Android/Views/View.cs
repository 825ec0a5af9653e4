// Stand-in for the Android platform: Android.Views.View and ViewGroup. Views keep their state and
// children; setting state raises the events the app listens to; clicks and touches can be performed.
// There is no drawing or layout pass: a view's size is its measured or exact layout size, else 0.
using Android.Animation;
using Android.Content;
using Android.Graphics.Drawables;
using Android.OS;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    public enum ViewStates
    {
        Visible = 0,
        Invisible = 4,
        Gone = 8,
    }

    [Flags]
    public enum GravityFlags
    {
        NoGravity = 0,
        CenterHorizontal = 0x1,
        Left = 0x3,
        Right = 0x5,
        CenterVertical = 0x10,
        Center = 0x11,
        Top = 0x30,
        Bottom = 0x50,
        Start = 0x800003,
        End = 0x800005,
    }

    [Flags]
    public enum StatusBarVisibility
    {
        Visible = 0,
    }

    [Flags]
    public enum SystemUiFlags
    {
        Visible = 0,
        HideNavigation = 0x2,
        Fullscreen = 0x4,
        ImmersiveSticky = 0x1000,
    }

    public class View : Java.Lang.Object
    {
        public const int NoId = -1;

        private ViewStates _Visibility;
        private ViewGroup.LayoutParams _LayoutParameters;
        private int _MeasuredWidth = -1;
        private int _MeasuredHeight = -1;
        private IOnTouchListener _TouchListener;

        public View(Context context)
        {
            Context = context;
            Clickable = ClickableByDefault;
        }

        public View(Context context, IAttributeSet attrs) : this(context)
        {
            if (attrs != null)
            {
                var a = new AttributeReader(attrs);
                Id = a.Id("id") ?? NoId;
                _Visibility = a.String("visibility") switch
                {
                    "invisible" => ViewStates.Invisible,
                    "gone" => ViewStates.Gone,
                    _ => ViewStates.Visible,
                };
                Enabled = a.Bool("enabled") ?? true;
                Clickable = a.Bool("clickable") ?? ClickableByDefault;
                Alpha = a.Float("alpha") ?? 1f;
                var padding = a.Dimension("padding");
                PaddingLeft = (int)(a.Dimension("paddingLeft") ?? a.Dimension("paddingStart") ?? a.Dimension("paddingHorizontal") ?? padding ?? 0);
                PaddingRight = (int)(a.Dimension("paddingRight") ?? a.Dimension("paddingEnd") ?? a.Dimension("paddingHorizontal") ?? padding ?? 0);
                PaddingTop = (int)(a.Dimension("paddingTop") ?? a.Dimension("paddingVertical") ?? padding ?? 0);
                PaddingBottom = (int)(a.Dimension("paddingBottom") ?? a.Dimension("paddingVertical") ?? padding ?? 0);
                Background = a.Drawable("background");
                Tag = a.String("tag");
            }
        }

        public View(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        private EventHandler _Click;

        /// <summary>Raised by a tap; listening makes the view clickable.</summary>
        public event EventHandler Click
        {
            add
            {
                Clickable = true;
                _Click += value;
            }
            remove => _Click -= value;
        }

        public event EventHandler<LongClickEventArgs> LongClick;

        public event EventHandler<TouchEventArgs> Touch;

        public Context Context { get; }

        public int Id { get; set; } = NoId;

        public Java.Lang.Object Tag { get; set; }

        public ViewStates Visibility
        {
            get => _Visibility;
            set
            {
                if (_Visibility != value)
                {
                    var wasGone = _Visibility == ViewStates.Gone;
                    _Visibility = value;
                    if (wasGone || value == ViewStates.Gone)
                    {
                        ParentGroup?.ChildAppearanceChanged(this);
                    }
                }
            }
        }

        public bool Enabled { get; set; } = true;

        public bool Clickable { get; set; }

        public bool Selected { get; set; }

        public bool Focusable { get; set; }

        public bool IsFocused { get; private set; }

        public bool KeepScreenOn { get; set; }

        public float Alpha { get; set; } = 1f;

        public float ScaleX { get; set; } = 1f;

        public float ScaleY { get; set; } = 1f;

        public float PivotX { get; set; }

        public float PivotY { get; set; }

        public float Rotation { get; set; }

        public float RotationX { get; set; }

        public float TranslationX { get; set; }

        public float TranslationY { get; set; }

        public int PaddingLeft { get; private set; }

        public int PaddingTop { get; private set; }

        public int PaddingRight { get; private set; }

        public int PaddingBottom { get; private set; }

        public Drawable Background { get; set; }

        public StatusBarVisibility SystemUiVisibility { get; set; }

        public ViewGroup.LayoutParams LayoutParameters
        {
            get => _LayoutParameters;
            set => _LayoutParameters = value;
        }

        public int Width => _MeasuredWidth >= 0 ? _MeasuredWidth : Math.Max(0, _LayoutParameters?.Width ?? 0);

        public int Height => _MeasuredHeight >= 0 ? _MeasuredHeight : Math.Max(0, _LayoutParameters?.Height ?? 0);

        public int MeasuredWidth => Math.Max(0, _MeasuredWidth);

        public int MeasuredHeight => Math.Max(0, _MeasuredHeight);

        /// <summary>The group holding this view, if any.</summary>
        internal ViewGroup ParentGroup { get; set; }

        /// <summary>The window or dialog root this view is shown in; null while detached.</summary>
        internal View RootView
        {
            get
            {
                var view = this;
                while (view.ParentGroup != null)
                {
                    view = view.ParentGroup;
                }

                return view;
            }
        }

        internal Window AttachedWindow { get; set; }

        public IBinder WindowToken => RootView.AttachedWindow?.Token;

        /// <summary>
        /// A detached view gets a dispatcher state kept on its root view here, where Android
        /// returns null.
        /// </summary>
        public KeyEvent.DispatcherState KeyDispatcherState => RootView.AttachedWindow?.KeyDispatcherState ?? (RootView._DispatcherState ??= new KeyEvent.DispatcherState());

        private KeyEvent.DispatcherState _DispatcherState;

        internal AndroidX.Core.View.IOnApplyWindowInsetsListener InsetsListener { get; set; }

        public T FindViewById<T>(int id) where T : View => (T)FindViewById(id);

        public View FindViewById(int id) => id == NoId ? null : FindViewTraversal(id);

        internal virtual View FindViewTraversal(int id) => Id == id ? this : null;

        public void SetPadding(int left, int top, int right, int bottom)
        {
            PaddingLeft = left;
            PaddingTop = top;
            PaddingRight = right;
            PaddingBottom = bottom;
        }

        public void SetOnTouchListener(IOnTouchListener listener) => _TouchListener = listener;

        /// <summary>
        /// This is empty here, so OnDraw runs only through an explicit Draw call; Android schedules
        /// a redraw.
        /// </summary>
        public virtual void Invalidate()
        {
        }

        protected virtual void OnDraw(Graphics.Canvas canvas)
        {
        }

        public void Draw(Graphics.Canvas canvas) => OnDraw(canvas);

        public void RequestLayout()
        {
        }

        /// <summary>
        /// The action is posted at once even while the view is detached, where Android holds it
        /// until the view is attached.
        /// </summary>
        public bool Post(Action action)
        {
            Platform.Post(action);
            return true;
        }

        public void ClearFocus() => IsFocused = false;

        /// <summary>
        /// This stub always takes focus and returns true; Android refuses and returns false for a
        /// view that cannot take focus, such as one that is not focusable or not visible.
        /// </summary>
        public bool RequestFocus()
        {
            IsFocused = true;
            return true;
        }

        /// <summary>
        /// Each call here makes a new animator, so settings on one do not carry to the next;
        /// Android hands back the same animator for a view.
        /// </summary>
        public ViewPropertyAnimator Animate() => new ViewPropertyAnimator(this);

        public void StartAnimation(Animations.Animation animation) => animation.Begin();

        /// <summary>A tap: raises Click when the view is enabled.</summary>
        public virtual bool PerformClick()
        {
            // This stub refuses a disabled view, unlike Android, whose PerformClick calls the
            // click listener whatever the enabled state.
            if (!Enabled)
            {
                return false;
            }

            // The listeners are those at the tap, even if one of them detaches them all.
            var click = _Click;
            OnClicked();
            click?.Invoke(this, EventArgs.Empty);
            return click != null;
        }

        public bool PerformLongClick()
        {
            if (!Enabled || LongClick == null)
            {
                return false;
            }

            var args = new LongClickEventArgs(true);
            LongClick(this, args);
            return args.Handled;
        }

        /// <summary>Hands a touch to the touch listener, then to the Touch event.</summary>
        public virtual bool DispatchTouchEvent(MotionEvent e)
        {
            if (_TouchListener != null && Enabled && _TouchListener.OnTouch(this, e))
            {
                return true;
            }

            // The Touch handlers hear only what the listener left unconsumed, and an unhandled
            // touch is never turned into a click here; in Android an unhandled touch goes on to
            // onTouchEvent, which clicks a clickable view when the finger lifts.
            if (Touch != null)
            {
                var args = new TouchEventArgs(true, e);
                Touch(this, args);
                return args.Handled;
            }

            return false;
        }

        internal virtual bool ClickableByDefault => false;

        /// <summary>What a tap does to the view itself before listeners hear of it (a checkbox toggles).</summary>
        internal virtual void OnClicked()
        {
        }

        /// <summary>
        /// This always returns false here; Android's View passes the key to its key listener and
        /// its own key handling.
        /// </summary>
        public virtual bool DispatchKeyEvent(KeyEvent e) => false;

        public virtual bool OnKeyPreIme(Keycode keyCode, KeyEvent e) => false;

        public void Measure(int widthMeasureSpec, int heightMeasureSpec) => OnMeasure(widthMeasureSpec, heightMeasureSpec);

        /// <summary>
        /// The spec's size is taken whatever its mode, so Unspecified gives its size bits, where
        /// Android's default measure uses the suggested minimum size.
        /// </summary>
        protected virtual void OnMeasure(int widthMeasureSpec, int heightMeasureSpec) =>
            SetMeasuredDimension(MeasureSpec.GetSize(widthMeasureSpec), MeasureSpec.GetSize(heightMeasureSpec));

        protected void SetMeasuredDimension(int measuredWidth, int measuredHeight)
        {
            _MeasuredWidth = measuredWidth;
            _MeasuredHeight = measuredHeight;
        }

        public enum MeasureSpecMode
        {
            Unspecified = 0,
            Exactly = 0x40000000,
            AtMost = unchecked((int)0x80000000),
        }

        public static class MeasureSpec
        {
            private const int ModeMask = unchecked((int)0xC0000000);

            public static int MakeMeasureSpec(int size, MeasureSpecMode mode) => (size & ~ModeMask) | ((int)mode & ModeMask);

            public static int GetSize(int measureSpec) => measureSpec & ~ModeMask;

            public static MeasureSpecMode GetMode(int measureSpec) => (MeasureSpecMode)(measureSpec & ModeMask);
        }

        public interface IOnTouchListener : Runtime.IJavaObject
        {
            bool OnTouch(View v, MotionEvent e);
        }

        public class LongClickEventArgs : EventArgs
        {
            public LongClickEventArgs(bool handled)
            {
                Handled = handled;
            }

            public bool Handled { get; set; }
        }

        public class TouchEventArgs : EventArgs
        {
            public TouchEventArgs(bool handled, MotionEvent e)
            {
                Handled = handled;
                Event = e;
            }

            public bool Handled { get; set; }

            public MotionEvent Event { get; }
        }
    }

    public abstract class ViewGroup : View
    {
        private readonly List<View> _Children = new();

        protected ViewGroup(Context context) : base(context)
        {
        }

        protected ViewGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (attrs != null && new AttributeReader(attrs).Bool("animateLayoutChanges") == true)
            {
                LayoutTransition = new LayoutTransition();
            }
        }

        protected ViewGroup(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public LayoutTransition LayoutTransition { get; set; }

        public int ChildCount => _Children.Count;

        public View GetChildAt(int index) => index >= 0 && index < _Children.Count ? _Children[index] : null;

        public int IndexOfChild(View child) => _Children.IndexOf(child);

        public void AddView(View child) => AddView(child, -1, child.LayoutParameters ?? GenerateDefaultLayoutParams());

        public void AddView(View child, int index) => AddView(child, index, child.LayoutParameters ?? GenerateDefaultLayoutParams());

        public void AddView(View child, LayoutParams @params) => AddView(child, -1, @params);

        public void AddView(View child, int width, int height)
        {
            var @params = GenerateDefaultLayoutParams();
            @params.Width = width;
            @params.Height = height;
            AddView(child, -1, @params);
        }

        public virtual void AddView(View child, int index, LayoutParams @params)
        {
            if (child.ParentGroup != null)
            {
                throw new Java.Lang.IllegalStateException("The specified child already has a parent. You must call removeView() on the child's parent first.");
            }

            child.LayoutParameters = @params;
            child.ParentGroup = this;
            // An index past the end appends here, where Android throws IndexOutOfBoundsException;
            // a negative index appends in both.
            if (index < 0 || index > _Children.Count)
            {
                _Children.Add(child);
            }
            else
            {
                _Children.Insert(index, child);
            }

            OnChildAdded(child);
            ChildAppearanceChanged(child);
        }

        public virtual void RemoveView(View view)
        {
            if (_Children.Remove(view))
            {
                view.ParentGroup = null;
                ChildAppearanceChanged(view);
            }
        }

        public void RemoveViewAt(int index) => RemoveView(GetChildAt(index));

        public void RemoveAllViews()
        {
            foreach (var child in _Children.ToArray())
            {
                RemoveView(child);
            }
        }

        protected void DetachAllViewsFromParent()
        {
            foreach (var child in _Children)
            {
                child.ParentGroup = null;
            }

            _Children.Clear();
        }

        internal virtual void OnChildAdded(View child)
        {
        }

        /// <summary>A child came, went, or changed to or from Gone: an animated container ends its transition.</summary>
        internal void ChildAppearanceChanged(View child)
        {
            var transition = LayoutTransition;
            if (transition != null)
            {
                Platform.Post(() => transition.RaiseEndTransition(this, child));
            }
        }

        internal override View FindViewTraversal(int id)
        {
            if (Id == id)
            {
                return this;
            }

            foreach (var child in _Children)
            {
                var found = child.FindViewTraversal(id);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        public override bool DispatchKeyEvent(KeyEvent e)
        {
            foreach (var child in _Children.ToArray())
            {
                if (child.IsFocused && child.DispatchKeyEvent(e))
                {
                    return true;
                }
            }

            return base.DispatchKeyEvent(e);
        }

        /// <summary>
        /// This stub returns MarginLayoutParams; Android's base ViewGroup returns plain
        /// LayoutParams.
        /// </summary>
        public virtual LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new MarginLayoutParams(Context, attrs);

        protected virtual LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);

        public class LayoutParams : Java.Lang.Object
        {
            public const int MatchParent = -1;
            public const int FillParent = -1;
            public const int WrapContent = -2;

            public LayoutParams(int width, int height)
            {
                Width = width;
                Height = height;
            }

            public LayoutParams(LayoutParams source) : this(source.Width, source.Height)
            {
            }

            public LayoutParams(Context context, IAttributeSet attrs)
            {
                var a = new AttributeReader(attrs);
                Width = a.Size("layout_width");
                Height = a.Size("layout_height");
            }

            public int Width { get; set; }

            public int Height { get; set; }
        }

        public class MarginLayoutParams : LayoutParams
        {
            public MarginLayoutParams(int width, int height) : base(width, height)
            {
            }

            public MarginLayoutParams(LayoutParams source) : base(source)
            {
                if (source is MarginLayoutParams margins)
                {
                    SetMargins(margins.LeftMargin, margins.TopMargin, margins.RightMargin, margins.BottomMargin);
                }
            }

            public MarginLayoutParams(Context context, IAttributeSet attrs) : base(context, attrs)
            {
                var a = new AttributeReader(attrs);
                var margin = a.Dimension("layout_margin");
                LeftMargin = (int)(a.Dimension("layout_marginLeft") ?? a.Dimension("layout_marginStart") ?? a.Dimension("layout_marginHorizontal") ?? margin ?? 0);
                RightMargin = (int)(a.Dimension("layout_marginRight") ?? a.Dimension("layout_marginEnd") ?? a.Dimension("layout_marginHorizontal") ?? margin ?? 0);
                TopMargin = (int)(a.Dimension("layout_marginTop") ?? a.Dimension("layout_marginVertical") ?? margin ?? 0);
                BottomMargin = (int)(a.Dimension("layout_marginBottom") ?? a.Dimension("layout_marginVertical") ?? margin ?? 0);
            }

            public int LeftMargin { get; set; }

            public int TopMargin { get; set; }

            public int RightMargin { get; set; }

            public int BottomMargin { get; set; }

            public void SetMargins(int left, int top, int right, int bottom)
            {
                LeftMargin = left;
                TopMargin = top;
                RightMargin = right;
                BottomMargin = bottom;
            }
        }
    }

    public class ViewPropertyAnimator : Java.Lang.Object
    {
        private readonly View _View;
        private float? _Alpha;

        internal ViewPropertyAnimator(View view)
        {
            _View = view;
        }

        public long Duration { get; private set; }

        public ViewPropertyAnimator Alpha(float value)
        {
            _Alpha = value;
            return this;
        }

        /// <summary>
        /// The duration has no effect here, because Start sets the alpha at once; Android animates
        /// over the duration.
        /// </summary>
        public ViewPropertyAnimator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }

        /// <summary>Runs to the end at once: the view takes the target values.</summary>
        public void Start()
        {
            if (_Alpha.HasValue)
            {
                _View.Alpha = _Alpha.Value;
            }
        }
    }
}

namespace Android.Animation
{
    public enum LayoutTransitionType
    {
        ChangeAppearing = 0,
        ChangeDisappearing = 1,
        Appearing = 2,
        Disappearing = 3,
        Changing = 4,
    }

    /// <summary>The animation of an animateLayoutChanges container; it ends as soon as a child comes or goes.</summary>
    public class LayoutTransition : Java.Lang.Object
    {
        private readonly HashSet<LayoutTransitionType> _Enabled = new() { LayoutTransitionType.Appearing, LayoutTransitionType.Disappearing, LayoutTransitionType.ChangeAppearing, LayoutTransitionType.ChangeDisappearing };
        private readonly Dictionary<LayoutTransitionType, long> _Durations = new();

        public event EventHandler<EndTransitionEventArgs> EndTransition;

        public void EnableTransitionType(LayoutTransitionType transitionType) => _Enabled.Add(transitionType);

        public void DisableTransitionType(LayoutTransitionType transitionType) => _Enabled.Remove(transitionType);

        public bool IsTransitionTypeEnabled(LayoutTransitionType transitionType) => _Enabled.Contains(transitionType);

        public void SetDuration(LayoutTransitionType transitionType, long duration) => _Durations[transitionType] = duration;

        public long GetDuration(LayoutTransitionType transitionType) => _Durations.TryGetValue(transitionType, out var duration) ? duration : 300;

        internal void RaiseEndTransition(Views.ViewGroup container, Views.View view)
        {
            // Enabled types and durations are not consulted here. Every change ends with only
            // Appearing or Disappearing, posted right after the change, even for a disabled type.
            // Android runs the transition for its duration, only for enabled types, and also ends
            // the Change types.
            var type = view.Visibility == Views.ViewStates.Gone || view.ParentGroup != container ? LayoutTransitionType.Disappearing : LayoutTransitionType.Appearing;
            EndTransition?.Invoke(this, new EndTransitionEventArgs(this, container, view, type));
        }

        public class EndTransitionEventArgs : EventArgs
        {
            public EndTransitionEventArgs(LayoutTransition transition, Views.ViewGroup container, Views.View view, LayoutTransitionType transitionType)
            {
                Transition = transition;
                Container = container;
                View = view;
                TransitionType = transitionType;
            }

            public LayoutTransition Transition { get; }

            public Views.ViewGroup Container { get; }

            public Views.View View { get; }

            public LayoutTransitionType TransitionType { get; }
        }
    }
}
