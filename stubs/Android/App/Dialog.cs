// Stand-in for the Android platform: Android.App.Dialog. A shown dialog is listed by the platform until it
// is hidden or dismissed, so its views and buttons can be reached and tapped.
using Android.Content;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        public Dialog(Context context)
        {
            Context = context;
            Window = new Window(context);
        }

        public event EventHandler DismissEvent;

        public event EventHandler CancelEvent;

        public Context Context { get; }

        public Window Window { get; }

        public bool IsShowing { get; private set; }

        public bool Cancelable { get; private set; } = true;

        public void SetCancelable(bool flag) => Cancelable = flag;

        public void SetContentView(View view) => Window.SetContentView(view);

        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

        public virtual void Show()
        {
            if (!IsShowing)
            {
                IsShowing = true;
                Platform.DialogShown(this);
            }
        }

        public void Hide()
        {
            if (IsShowing)
            {
                IsShowing = false;
                Platform.DialogGone(this);
            }
        }

        public void Dismiss()
        {
            var wasShowing = IsShowing;
            Hide();
            if (wasShowing)
            {
                Platform.Post(() => DismissEvent?.Invoke(this, EventArgs.Empty));
            }
        }

        /// <summary>Back pressed or a tap outside: a cancelable dialog goes away.</summary>
        public void Cancel()
        {
            // Unlike the platform, where Cancel() always cancels and SetCancelable(false) only
            // blocks the back key and outside taps, this stub does nothing when the dialog is not
            // cancelable.
            if (Cancelable)
            {
                CancelEvent?.Invoke(this, EventArgs.Empty);
                Dismiss();
            }
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        private static readonly List<App.Dialog> _Dialogs = new();

        /// <summary>The dialogs on screen, the top one last.</summary>
        public static IReadOnlyList<App.Dialog> ShownDialogs
        {
            get
            {
                lock (_Dialogs)
                {
                    return _Dialogs.ToArray();
                }
            }
        }

        internal static void DialogShown(App.Dialog dialog)
        {
            lock (_Dialogs)
            {
                _Dialogs.Add(dialog);
            }

            WriteLog("dialog", (dialog as AndroidX.AppCompat.App.AlertDialog)?.Description ?? dialog.GetType().Name);
        }

        internal static void DialogGone(App.Dialog dialog)
        {
            lock (_Dialogs)
            {
                _Dialogs.Remove(dialog);
            }
        }
    }
}
