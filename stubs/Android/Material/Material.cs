// Stand-in for the Android platform: Google.Android.Material (floating action button, navigation drawer
// content, snackbar, text input layout).
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Google.Android.Material.FloatingActionButton
{
    public class FloatingActionButton : global::Android.Widget.ImageButton
    {
        public FloatingActionButton(Context context) : base(context)
        {
        }

        public FloatingActionButton(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        /// <summary>
        /// defStyleAttr is ignored here; Material applies that style attribute.
        /// </summary>
        public FloatingActionButton(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }
    }
}

namespace Google.Android.Material.Navigation
{
    /// <summary>The drawer's content: a header view and a menu whose items raise NavigationItemSelected.</summary>
    public class NavigationView : global::Android.Widget.FrameLayout
    {
        private readonly Menu _Menu;

        public NavigationView(Context context) : base(context)
        {
            _Menu = new Menu(context);
        }

        /// <summary>
        /// Only the menu attribute is read here. Material's NavigationView also inflates a header
        /// from its headerLayout attribute; here a header appears only through InflateHeaderView.
        /// </summary>
        public NavigationView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _Menu = new Menu(context);
            var menu = new AttributeReader(attrs).AppString("menu");
            if (menu != null)
            {
                new MenuInflater(context).Inflate(ResourceTable.IdOfReference(menu), _Menu);
            }
        }

        public NavigationView(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public event EventHandler<NavigationItemSelectedEventArgs> NavigationItemSelected;

        public IMenu Menu => _Menu;

        public View InflateHeaderView(int res) => LayoutInflater.From(Context).Inflate(res, this, false) is View header ? AddHeader(header) : null;

        private View AddHeader(View header)
        {
            AddView(header);
            return header;
        }

        /// <summary>A tap on a menu item.</summary>
        internal bool PerformItemSelected(int itemId)
        {
            var item = _Menu.FindItem(itemId);
            if (item == null || !item.IsEnabled)
            {
                return false;
            }

            var args = new NavigationItemSelectedEventArgs(true, item);
            NavigationItemSelected?.Invoke(this, args);
            return args.Handled;
        }

        public class NavigationItemSelectedEventArgs : EventArgs
        {
            public NavigationItemSelectedEventArgs(bool handled, IMenuItem menuItem)
            {
                Handled = handled;
                MenuItem = menuItem;
            }

            public bool Handled { get; set; }

            public IMenuItem MenuItem { get; }
        }
    }
}

namespace Google.Android.Material.Snackbar
{
    public abstract class BaseTransientBottomBar : Java.Lang.Object
    {
        public abstract View View { get; }

        public bool IsShown { get; private set; }

        public virtual void Show()
        {
            // Duration is only stored, so a shown bar stays until Dismiss or an action tap.
            // Material dismisses it after the short or long time and dismisses a previous snackbar
            // when a new one shows.
            IsShown = true;
            Platform.SnackbarShown(this);
        }

        public void Dismiss()
        {
            IsShown = false;
            Platform.SnackbarGone(this);
        }
    }

    /// <summary>A short message at the bottom of the screen, with an optional action button.</summary>
    public sealed class Snackbar : BaseTransientBottomBar
    {
        public const int LengthIndefinite = -2;
        public const int LengthShort = -1;
        public const int LengthLong = 0;

        private readonly global::Android.Widget.LinearLayout _View;
        private readonly global::Android.Widget.TextView _Text;
        private global::Android.Widget.Button _Action;

        private Snackbar(View parent, string text, int duration)
        {
            Duration = duration;
            _View = new global::Android.Widget.LinearLayout(parent.Context);
            _Text = new global::Android.Widget.TextView(parent.Context) { Text = text };
            _View.AddView(_Text);
        }

        public override View View => _View;

        public int Duration { get; }

        public string Text => _Text.Text;

        /// <summary>The action button, once an action is set.</summary>
        public global::Android.Widget.Button ActionView => _Action;

        public static Snackbar Make(View view, string text, int duration) => new(SuitableParent(view), text, duration);

        public static Snackbar Make(View view, int resId, int duration) => Make(view, view.Context.GetString(resId), duration);

        /// <summary>
        /// The button is added and shown even for empty text or a null handler. Material hides the
        /// action view in both cases.
        /// </summary>
        public Snackbar SetAction(string text, Action<View> clickHandler)
        {
            if (_Action == null)
            {
                _Action = new global::Android.Widget.Button(_View.Context);
                _View.AddView(_Action);
            }

            _Action.Text = text;
            _Action.Click += (s, e) =>
            {
                clickHandler(_Action);
                Dismiss();
            };
            return this;
        }

        public Snackbar SetAction(int resId, Action<View> clickHandler) => SetAction(_View.Context.GetString(resId), clickHandler);

        /// <summary>The first coordinator layout up from the view, else the window's content frame.</summary>
        private static View SuitableParent(View view)
        {
            View fallback = null;
            for (var current = view; current != null; current = current.ParentGroup)
            {
                if (current is AndroidX.CoordinatorLayout.Widget.CoordinatorLayout)
                {
                    return current;
                }

                if (current is global::Android.Widget.FrameLayout)
                {
                    fallback = current;
                    if (current.Id == global::Android.Resource.Id.Content)
                    {
                        return current;
                    }
                }
            }

            return fallback ?? throw new Java.Lang.IllegalArgumentException("No suitable parent found from the given view. Please provide a valid view.");
        }
    }
}

namespace Google.Android.Material.TextField
{
    public class TextInputLayout : global::Android.Widget.LinearLayout
    {
        public TextInputLayout(Context context) : base(context)
        {
        }

        public TextInputLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            Hint = new AttributeReader(attrs).Text("hint");
        }

        public TextInputLayout(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public string Hint { get; set; }

        public bool HintAnimationEnabled { get; set; } = true;
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        /// <summary>The snackbar on screen, if any.</summary>
        public static Google.Android.Material.Snackbar.BaseTransientBottomBar ShownSnackbar { get; private set; }

        internal static void SnackbarShown(Google.Android.Material.Snackbar.BaseTransientBottomBar bar)
        {
            ShownSnackbar = bar;
            WriteLog("snackbar", (bar as Google.Android.Material.Snackbar.Snackbar)?.Text);
        }

        internal static void SnackbarGone(Google.Android.Material.Snackbar.BaseTransientBottomBar bar)
        {
            if (ShownSnackbar == bar)
            {
                ShownSnackbar = null;
            }
        }
    }
}
