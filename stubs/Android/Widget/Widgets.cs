// Stand-in for the Android platform: Android.Widget. Widgets keep their text, checked state, progress and
// selection; setting them raises the events the app listens to (text watchers, CheckedChange,
// ProgressChanged, ItemSelected after a layout pass on the UI thread).
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.StandIn;
using Android.Text;
using Android.Text.Method;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Java.Lang;

namespace Android.Widget
{
    public enum Orientation
    {
        Horizontal = 0,
        Vertical = 1,
    }

    public class FrameLayout : ViewGroup
    {
        public FrameLayout(Context context) : base(context)
        {
        }

        public FrameLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// The defStyleAttr argument is ignored in this stub, as in the other three-argument
        /// constructors here, while Android applies the default style that attribute names before
        /// reading the view's own attributes.
        /// </summary>
        public FrameLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() => new LayoutParams(LayoutParams.MatchParent, LayoutParams.MatchParent);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, GravityFlags gravity) : base(width, height)
            {
                Gravity = gravity;
            }

            public LayoutParams(Context context, IAttributeSet attrs) : base(context, attrs)
            {
                Gravity = new AttributeReader(attrs).Gravity("layout_gravity");
            }

            public GravityFlags Gravity { get; set; }
        }
    }

    public class LinearLayout : ViewGroup
    {
        public LinearLayout(Context context) : base(context)
        {
        }

        public LinearLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Orientation = new AttributeReader(attrs).String("orientation") == "vertical" ? Orientation.Vertical : Orientation.Horizontal;
        }

        public LinearLayout(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public Orientation Orientation { get; set; }

        public override ViewGroup.LayoutParams GenerateLayoutParams(IAttributeSet attrs) => new LayoutParams(Context, attrs);

        protected override ViewGroup.LayoutParams GenerateDefaultLayoutParams() =>
            Orientation == Orientation.Horizontal ? new LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent) : new LayoutParams(LayoutParams.MatchParent, LayoutParams.WrapContent);

        public new class LayoutParams : MarginLayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height)
            {
            }

            public LayoutParams(int width, int height, float weight) : base(width, height)
            {
                Weight = weight;
            }

            public LayoutParams(Context context, IAttributeSet attrs) : base(context, attrs)
            {
                var a = new AttributeReader(attrs);
                Weight = a.Float("layout_weight") ?? 0;
                Gravity = a.Gravity("layout_gravity");
            }

            public float Weight { get; set; }

            public GravityFlags Gravity { get; set; }
        }
    }

    public class TextView : View
    {
        private string _Text = "";
        private ICharSequence _Formatted;
        private EventHandler<TextChangedEventArgs> _TextChanged;

        public TextView(Context context) : base(context)
        {
            TextSize = 14 * DisplayMetrics.ScreenDensity;
        }

        public TextView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var a = new AttributeReader(attrs);
            _Text = a.Text("text") ?? "";
            Hint = a.Text("hint");
            TextSize = a.Dimension("textSize") ?? 14 * DisplayMetrics.ScreenDensity;
            CurrentTextColor = a.Color("textColor") ?? Color.Black;
            Gravity = a.Gravity("gravity");
        }

        public TextView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public event EventHandler<TextChangedEventArgs> BeforeTextChanged;

        public event EventHandler<TextChangedEventArgs> TextChanged
        {
            add => _TextChanged += value;
            remove => _TextChanged -= value;
        }

        public event EventHandler<AfterTextChangedEventArgs> AfterTextChanged;

        public event EventHandler<EditorActionEventArgs> EditorAction;

        public string Text
        {
            get => _Text;
            set => SetText(value, null);
        }

        public ICharSequence TextFormatted
        {
            get => _Formatted ?? new Java.Lang.String(_Text);
            set => SetText(value?.ToString(), value);
        }

        public string Hint { get; set; }

        /// <summary>Text size in pixels.</summary>
        public float TextSize { get; private set; }

        public int CurrentTextColor { get; private set; }

        public Typeface Typeface { get; private set; } = Typeface.Default;

        public GravityFlags Gravity { get; set; }

        public IMovementMethod MovementMethod { get; set; }

        public bool IncludeFontPadding { get; private set; } = true;

        public void SetText(ICharSequence text, BufferType type) => SetText(text?.ToString(), text);

        public void SetText(int resId) => Text = Context.GetString(resId);

        private void SetText(string text, ICharSequence formatted)
        {
            text ??= "";
            var old = _Text;
            BeforeTextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(old), 0, old.Length, text.Length));
            _Text = text;
            _Formatted = formatted;
            _TextChanged?.Invoke(this, new TextChangedEventArgs(new Java.Lang.String(text), 0, old.Length, text.Length));
            AfterTextChanged?.Invoke(this, new AfterTextChangedEventArgs(new Editable(text)));
        }

        /// <summary>
        /// Every unit other than Px is multiplied by the screen density here, as if it were dp.
        /// Android scales sp by the user's font scale, and converts pt, in and mm by the screen's
        /// physical size.
        /// </summary>
        public void SetTextSize(ComplexUnitType unit, float size) => TextSize = unit == ComplexUnitType.Px ? size : size * DisplayMetrics.ScreenDensity;

        public void SetTextColor(Color color) => CurrentTextColor = color;

        public void SetTypeface(Typeface tf, TypefaceStyle style) => Typeface = Typeface.Create(tf, style);

        public void SetTypeface(Typeface tf) => Typeface = tf ?? Typeface.Default;

        public void SetIncludeFontPadding(bool includepad) => IncludeFontPadding = includepad;

        /// <summary>The keyboard's action key (Done...) pressed in this field.</summary>
        public void OnEditorAction(ImeAction actionCode) => EditorAction?.Invoke(this, new EditorActionEventArgs(false, actionCode, null));

        /// <summary>
        /// ToString gives the text in this stub, while an Android TextView gives the class name and
        /// hash code of View.toString.
        /// </summary>
        public override string ToString() => _Text;

        public enum BufferType
        {
            Normal = 0,
            Spannable = 1,
            Editable = 2,
        }

        public class EditorActionEventArgs : EventArgs
        {
            public EditorActionEventArgs(bool handled, ImeAction actionId, KeyEvent e)
            {
                Handled = handled;
                ActionId = actionId;
                Event = e;
            }

            public bool Handled { get; set; }

            public ImeAction ActionId { get; }

            public KeyEvent Event { get; }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context)
        {
        }

        public EditText(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public EditText(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        internal override bool ClickableByDefault => true;
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context)
        {
        }

        public Button(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Button(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        internal override bool ClickableByDefault => true;
    }

    public abstract class CompoundButton : Button
    {
        private bool _Checked;

        protected CompoundButton(Context context) : base(context)
        {
        }

        protected CompoundButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _Checked = new AttributeReader(attrs).Bool("checked") ?? false;
        }

        protected CompoundButton(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public bool Checked
        {
            get => _Checked;
            set
            {
                if (_Checked != value)
                {
                    _Checked = value;
                    CheckedChange?.Invoke(this, new CheckedChangeEventArgs(value));
                    OnCheckedChanged();
                }
            }
        }

        public virtual void Toggle() => Checked = !Checked;

        internal override void OnClicked() => Toggle();

        internal virtual void OnCheckedChanged()
        {
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(bool isChecked)
            {
                IsChecked = isChecked;
            }

            public bool IsChecked { get; }
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CheckBox(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }
    }

    public class RadioButton : CompoundButton
    {
        public RadioButton(Context context) : base(context)
        {
        }

        public RadioButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public RadioButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        /// <summary>A radio button is only checked by a tap, never unchecked.</summary>
        public override void Toggle()
        {
            if (!Checked)
            {
                Checked = true;
            }
        }

        internal override void OnCheckedChanged() => (ParentGroup as RadioGroup)?.ChildChecked(this);
    }

    public class RadioGroup : LinearLayout
    {
        private int _CheckedId = NoId;
        private int _InitialCheck = NoId;

        public RadioGroup(Context context) : base(context)
        {
            Orientation = Orientation.Vertical;
        }

        public RadioGroup(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            if (new AttributeReader(attrs).String("orientation") == null)
            {
                Orientation = Orientation.Vertical;
            }

            _InitialCheck = new AttributeReader(attrs).Id("checkedButton") ?? NoId;
        }

        public event EventHandler<CheckedChangeEventArgs> CheckedChange;

        public int CheckedRadioButtonId => _CheckedId;

        public void Check(int id)
        {
            if (id == NoId)
            {
                ClearCheck();
            }
            else if (FindViewById(id) is RadioButton button)
            {
                button.Checked = true;
            }
        }

        public void ClearCheck()
        {
            foreach (var button in Buttons())
            {
                button.Checked = false;
            }

            SetCheckedId(NoId);
        }

        private IEnumerable<RadioButton> Buttons() => Enumerable.Range(0, ChildCount).Select(GetChildAt).OfType<RadioButton>();

        internal override void OnChildAdded(View child)
        {
            if (child is RadioButton button)
            {
                if (button.Id == _InitialCheck && _InitialCheck != NoId)
                {
                    button.Checked = true;
                }
                else if (button.Checked)
                {
                    ChildChecked(button);
                }
            }
        }

        internal void ChildChecked(RadioButton button)
        {
            if (!button.Checked)
            {
                if (button.Id == _CheckedId && !Buttons().Any(b => b.Checked))
                {
                    SetCheckedId(NoId);
                }

                return;
            }

            foreach (var other in Buttons())
            {
                if (other != button)
                {
                    other.Checked = false;
                }
            }

            SetCheckedId(button.Id);
        }

        private void SetCheckedId(int id)
        {
            if (_CheckedId != id)
            {
                _CheckedId = id;
                CheckedChange?.Invoke(this, new CheckedChangeEventArgs(id));
            }
        }

        public class CheckedChangeEventArgs : EventArgs
        {
            public CheckedChangeEventArgs(int checkedId)
            {
                CheckedId = checkedId;
            }

            public int CheckedId { get; }
        }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context)
        {
        }

        public ImageView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Drawable = new AttributeReader(attrs).Drawable("src");
        }

        public ImageView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public Drawable Drawable { get; private set; }

        /// <summary>The bitmap or drawable resource shown.</summary>
        public Bitmap ImageBitmap { get; private set; }

        public int ImageResource { get; private set; }

        /// <summary>
        /// The setters here keep ImageBitmap, ImageResource and Drawable apart, so setting a bitmap
        /// or a resource leaves Drawable as it was, and SetImageDrawable keeps the last bitmap or
        /// resource. On Android, each of these setters replaces the drawable that is shown.
        /// </summary>
        public void SetImageBitmap(Bitmap bm)
        {
            ImageBitmap = bm;
            ImageResource = 0;
        }

        public void SetImageResource(int resId)
        {
            ImageResource = resId;
            ImageBitmap = null;
        }

        public void SetImageDrawable(Drawable drawable) => Drawable = drawable;
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ImageButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        internal override bool ClickableByDefault => true;
    }

    public class ProgressBar : View
    {
        private int _Progress;
        private int _Max = 100;

        public ProgressBar(Context context) : base(context)
        {
        }

        public ProgressBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var a = new AttributeReader(attrs);
            _Max = a.Int("max") ?? 100;
            _Progress = Math.Clamp(a.Int("progress") ?? 0, 0, _Max);
            Indeterminate = a.Bool("indeterminate") ?? false;
        }

        public ProgressBar(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public bool Indeterminate { get; set; }

        public int Max
        {
            get => _Max;
            set
            {
                _Max = Math.Max(0, value);
                if (_Progress > _Max)
                {
                    SetProgress(_Max, false);
                }
            }
        }

        public int Progress
        {
            get => _Progress;
            set => SetProgress(value, false);
        }

        internal void SetProgress(int value, bool fromUser)
        {
            value = Math.Clamp(value, 0, _Max);
            if (_Progress != value)
            {
                _Progress = value;
                OnProgressChanged(fromUser);
            }
        }

        internal virtual void OnProgressChanged(bool fromUser)
        {
        }
    }

    public abstract class AbsSeekBar : ProgressBar
    {
        protected AbsSeekBar(Context context) : base(context)
        {
        }

        protected AbsSeekBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class SeekBar : AbsSeekBar
    {
        public SeekBar(Context context) : base(context)
        {
        }

        public SeekBar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SeekBar(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

        public event EventHandler<StartTrackingTouchEventArgs> StartTrackingTouch;

        public event EventHandler<StopTrackingTouchEventArgs> StopTrackingTouch;

        /// <summary>The user drags the thumb to a value.</summary>
        internal void Slide(int progress)
        {
            StartTrackingTouch?.Invoke(this, new StartTrackingTouchEventArgs(this));
            SetProgress(progress, true);
            StopTrackingTouch?.Invoke(this, new StopTrackingTouchEventArgs(this));
        }

        internal override void OnProgressChanged(bool fromUser) => ProgressChanged?.Invoke(this, new ProgressChangedEventArgs(this, Progress, fromUser));

        public class ProgressChangedEventArgs : EventArgs
        {
            public ProgressChangedEventArgs(SeekBar seekBar, int progress, bool fromUser)
            {
                SeekBar = seekBar;
                Progress = progress;
                FromUser = fromUser;
            }

            public SeekBar SeekBar { get; }

            public int Progress { get; }

            public bool FromUser { get; }
        }

        public class StartTrackingTouchEventArgs : EventArgs
        {
            public StartTrackingTouchEventArgs(SeekBar seekBar)
            {
                SeekBar = seekBar;
            }

            public SeekBar SeekBar { get; }
        }

        public class StopTrackingTouchEventArgs : EventArgs
        {
            public StopTrackingTouchEventArgs(SeekBar seekBar)
            {
                SeekBar = seekBar;
            }

            public SeekBar SeekBar { get; }
        }
    }

    public class Toast : Java.Lang.Object
    {
        private Toast(string text, ToastLength duration)
        {
            Text = text;
            Duration = duration;
        }

        public string Text { get; }

        public ToastLength Duration { get; }

        public static Toast MakeText(Context context, int resId, ToastLength duration) => new(context.GetString(resId), duration);

        public static Toast MakeText(Context context, string text, ToastLength duration) => new(text, duration);

        /// <summary>
        /// Nothing is shown on screen in this stub: the toast's text is only written to the log
        /// under "toast", and Duration is not used. An Android toast shows a popup for the given
        /// duration.
        /// </summary>
        public void Show() => Platform.WriteLog("toast", Text);
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }
}
