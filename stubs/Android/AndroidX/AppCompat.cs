// Stand-in for the Android platform: AndroidX.AppCompat (the compat activity and its action bar, alert
// dialogs with tappable buttons, the toolbar, popup menus, the switch).
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace AndroidX.Activity
{
    public class ComponentActivity : global::Android.App.Activity
    {
    }
}

namespace AndroidX.AppCompat.App
{
    public class AppCompatActivity : AndroidX.Fragment.App.FragmentActivity
    {
        private ActionBar _ActionBar;

        public ActionBar SupportActionBar => _ActionBar;

        public override MenuInflater MenuInflater => new MenuInflater(this);

        public void SetSupportActionBar(Widget.Toolbar toolbar)
        {
            _ActionBar = toolbar == null ? null : new ToolbarActionBar(toolbar, Title);
        }

        internal override IMenu CreateOptionsMenuHost() => (_ActionBar as ToolbarActionBar)?.Toolbar.Menu ?? base.CreateOptionsMenuHost();
    }

    public abstract class ActionBar : Java.Lang.Object
    {
        public abstract bool IsShowing { get; }

        public abstract string Title { get; set; }

        public abstract void Show();

        public abstract void Hide();

        public abstract void SetDisplayHomeAsUpEnabled(bool showHomeAsUp);

        public abstract void SetHomeButtonEnabled(bool enabled);

        public abstract void SetHomeAsUpIndicator(int resId);
    }

    /// <summary>The action bar an activity gets from its toolbar: showing and hiding it shows and hides the toolbar.</summary>
    internal sealed class ToolbarActionBar : ActionBar
    {
        public ToolbarActionBar(Widget.Toolbar toolbar, string title)
        {
            Toolbar = toolbar;
            if (toolbar.Title == null)
            {
                toolbar.Title = title;
            }
        }

        public Widget.Toolbar Toolbar { get; }

        public bool DisplayHomeAsUp { get; private set; }

        public bool HomeButtonEnabled { get; private set; }

        public int HomeAsUpIndicator { get; private set; }

        public override bool IsShowing => Toolbar.Visibility == ViewStates.Visible;

        public override string Title
        {
            get => Toolbar.Title;
            set => Toolbar.Title = value;
        }

        public override void Show() => Toolbar.Visibility = ViewStates.Visible;

        public override void Hide() => Toolbar.Visibility = ViewStates.Gone;

        /// <summary>
        /// Only records the flag; the toolbar gets no up arrow, unlike AndroidX, where enabling
        /// this shows the navigation button on the toolbar.
        /// </summary>
        public override void SetDisplayHomeAsUpEnabled(bool showHomeAsUp) => DisplayHomeAsUp = showHomeAsUp;

        public override void SetHomeButtonEnabled(bool enabled) => HomeButtonEnabled = enabled;

        public override void SetHomeAsUpIndicator(int resId) => HomeAsUpIndicator = resId;
    }

    public class AppCompatDialog : global::Android.App.Dialog
    {
        public AppCompatDialog(Context context) : base(context)
        {
        }
    }

    /// <summary>A dialog of title, message, the app's view and up to three buttons; a button runs its handler and dismisses.</summary>
    public class AlertDialog : AppCompatDialog
    {
        private readonly Dictionary<int, Button> _Buttons = new();

        private AlertDialog(Builder builder) : base(builder.Context)
        {
            Title = builder.Title;
            Message = builder.Message;
            View = builder.View;
            // The content is a plain vertical stack of title, message, view and buttons, with the
            // buttons in the order they were set; AndroidX lays these out in its alert layout,
            // with the buttons in fixed places in a bar.
            var content = new LinearLayout(Context) { Orientation = Orientation.Vertical };
            if (Title != null)
            {
                content.AddView(new TextView(Context) { Text = Title });
            }

            if (Message != null)
            {
                content.AddView(new TextView(Context) { Text = Message });
            }

            if (View != null)
            {
                content.AddView(View);
            }

            foreach (var (which, text, handler, listener) in builder.Buttons)
            {
                var button = new Button(Context) { Text = text, Id = ButtonId(which) };
                button.Click += (s, e) =>
                {
                    handler?.Invoke(this, new DialogClickEventArgs(which));
                    listener?.OnClick(this, which);
                    Dismiss();
                };
                _Buttons[which] = button;
                content.AddView(button);
            }

            SetContentView(content);
            SetCancelable(builder.Cancelable);
        }

        public string Title { get; }

        public string Message { get; }

        public View View { get; }

        internal string Description => string.Join(" | ", new[] { Title, Message }.Concat(_Buttons.Values.Select(b => "[" + b.Text + "]")).Where(s => s != null));

        /// <summary>The positive (-1), negative (-2) or neutral (-3) button.</summary>
        public Button GetButton(int whichButton) => _Buttons.TryGetValue(whichButton, out var button) ? button : null;

        private static int ButtonId(int which) => which switch
        {
            (int)DialogButtonType.Positive => global::Android.Resource.Id.Button1,
            (int)DialogButtonType.Negative => global::Android.Resource.Id.Button2,
            _ => global::Android.Resource.Id.Button3,
        };

        public class Builder : Java.Lang.Object
        {
            internal readonly List<(int Which, string Text, EventHandler<DialogClickEventArgs> Handler, IDialogInterfaceOnClickListener Listener)> Buttons = new();

            public Builder(Context context)
            {
                Context = context;
            }

            public Context Context { get; }

            internal string Title { get; private set; }

            internal string Message { get; private set; }

            internal View View { get; private set; }

            internal bool Cancelable { get; private set; } = true;

            public Builder SetTitle(string title)
            {
                Title = title;
                return this;
            }

            public Builder SetTitle(int titleId) => SetTitle(Context.GetString(titleId));

            public Builder SetMessage(string message)
            {
                Message = message;
                return this;
            }

            public Builder SetMessage(int messageId) => SetMessage(Context.GetString(messageId));

            public Builder SetView(View view)
            {
                View = view;
                return this;
            }

            public Builder SetView(int layoutResId) => SetView(LayoutInflater.From(Context).Inflate(layoutResId, null));

            public Builder SetCancelable(bool cancelable)
            {
                Cancelable = cancelable;
                return this;
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Positive, text, handler, null);

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Positive, Context.GetString(textId), handler, null);

            public Builder SetPositiveButton(string text, IDialogInterfaceOnClickListener listener) => AddButton(DialogButtonType.Positive, text, null, listener);

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Negative, text, handler, null);

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Negative, Context.GetString(textId), handler, null);

            public Builder SetNegativeButton(string text, IDialogInterfaceOnClickListener listener) => AddButton(DialogButtonType.Negative, text, null, listener);

            public Builder SetNeutralButton(string text, EventHandler<DialogClickEventArgs> handler) => AddButton(DialogButtonType.Neutral, text, handler, null);

            public Builder SetNeutralButton(string text, IDialogInterfaceOnClickListener listener) => AddButton(DialogButtonType.Neutral, text, null, listener);

            private Builder AddButton(DialogButtonType which, string text, EventHandler<DialogClickEventArgs> handler, IDialogInterfaceOnClickListener listener)
            {
                Buttons.RemoveAll(b => b.Which == (int)which);
                Buttons.Add(((int)which, text, handler, listener));
                return this;
            }

            public AlertDialog Create() => new AlertDialog(this);

            public AlertDialog Show()
            {
                var dialog = Create();
                dialog.Show();
                return dialog;
            }
        }
    }
}

namespace AndroidX.AppCompat.Widget
{
    public class Toolbar : ViewGroup
    {
        private readonly Menu _Menu;

        public Toolbar(Context context) : base(context)
        {
            _Menu = new Menu(context);
        }

        public Toolbar(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            _Menu = new Menu(context);
            // Only the title attribute is read here; AndroidX Toolbar also applies attributes such
            // as subtitle, navigation icon and logo from the layout.
            Title = new AttributeReader(attrs).AppString("title") is string title ? ResourceTable.Text(title) : null;
        }

        /// <summary>
        /// defStyleAttr is ignored, unlike AndroidX, which applies the given default style.
        /// </summary>
        public Toolbar(Context context, IAttributeSet attrs, int defStyleAttr) : this(context, attrs)
        {
        }

        public string Title { get; set; }

        public IMenu Menu => _Menu;

        public void InflateMenu(int resId) => new MenuInflater(Context).Inflate(resId, _Menu);
    }

    public class SwitchCompat : CompoundButton
    {
        public SwitchCompat(Context context) : base(context)
        {
        }

        public SwitchCompat(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public SwitchCompat(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }
    }

    /// <summary>A menu shown next to a view; picking an item raises MenuItemClick, then the menu is dismissed.</summary>
    public class PopupMenu : Java.Lang.Object
    {
        // Named as the platform's own field, which the app reaches by Java reflection.
        private readonly MenuPopupHelper mPopup = new();
        private readonly Menu _Menu;

        public PopupMenu(Context context, View anchor)
        {
            Context = context;
            Anchor = anchor;
            _Menu = new Menu(context);
        }

        public event EventHandler<MenuItemClickEventArgs> MenuItemClick;

        public event EventHandler<DismissEventArgs> DismissEvent;

        public Context Context { get; }

        public View Anchor { get; }

        public IMenu Menu => _Menu;

        public MenuInflater MenuInflater => new MenuInflater(Context);

        internal bool ShowsIcons => mPopup.ForceShowIcon;

        /// <summary>
        /// Nothing is drawn and no window anchored to the view is opened, unlike AndroidX; the menu
        /// is only recorded as shown and its item titles are logged.
        /// </summary>
        public void Show() => Platform.PopupShown(this);

        public void Dismiss()
        {
            if (Platform.PopupGone(this))
            {
                DismissEvent?.Invoke(this, new DismissEventArgs(this));
            }
        }

        /// <summary>A tap on an item of the shown menu.</summary>
        internal bool PerformItemClick(int itemId)
        {
            var item = _Menu.FindItem(itemId);
            if (item == null || !item.IsEnabled)
            {
                return false;
            }

            var args = new MenuItemClickEventArgs(true, item);
            MenuItemClick?.Invoke(this, args);
            Dismiss();
            return true;
        }

        private sealed class MenuPopupHelper : Java.Lang.Object
        {
            public bool ForceShowIcon { get; private set; }

            // Named as the platform's own method, which the app calls by Java reflection.
            public void setForceShowIcon(bool forceShowIcon) => ForceShowIcon = forceShowIcon;
        }

        public class MenuItemClickEventArgs : EventArgs
        {
            public MenuItemClickEventArgs(bool handled, IMenuItem item)
            {
                Handled = handled;
                Item = item;
            }

            public bool Handled { get; set; }

            public IMenuItem Item { get; }
        }

        public class DismissEventArgs : EventArgs
        {
            public DismissEventArgs(PopupMenu menu)
            {
                Menu = menu;
            }

            public PopupMenu Menu { get; }
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        /// <summary>The popup menu on screen, if any.</summary>
        public static AndroidX.AppCompat.Widget.PopupMenu ShownPopupMenu { get; private set; }

        internal static void PopupShown(AndroidX.AppCompat.Widget.PopupMenu menu)
        {
            ShownPopupMenu?.Dismiss();
            ShownPopupMenu = menu;
            WriteLog("popup menu", string.Join(" | ", Enumerable.Range(0, menu.Menu.Size()).Select(i => menu.Menu.GetItem(i).TitleFormatted)));
        }

        internal static bool PopupGone(AndroidX.AppCompat.Widget.PopupMenu menu)
        {
            if (ShownPopupMenu != menu)
            {
                return false;
            }

            ShownPopupMenu = null;
            return true;
        }
    }
}
