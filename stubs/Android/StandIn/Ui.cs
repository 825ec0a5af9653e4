// Stand-in for the Android platform: what the user's fingers do, for a host program. Each action runs
// on the UI thread and returns once the UI thread is idle again.
using Android.App;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.Preference;

namespace Android.StandIn
{
    public static class Ui
    {
        /// <summary>The view with an id in the top dialog, else in the current activity.</summary>
        public static View Find(int id) => Platform.RunOnUiThread(() =>
            Platform.ShownDialogs.Reverse().Select(d => d.Window.FindViewById(id)).FirstOrDefault(v => v != null)
            ?? Platform.CurrentActivity?.FindViewById(id));

        /// <summary>A tap on a view; as a touch, it goes up to the nearest clickable view (the row of a list around
        /// its texts...). Nothing happens on a disabled one.</summary>
        public static bool Tap(View view) => Do(() =>
        {
            while (!view.Clickable && view.ParentGroup != null)
            {
                view = view.ParentGroup;
            }

            return view.Enabled && view.Clickable && view.PerformClick();
        });

        public static bool LongPress(View view) => Do(() => view.PerformLongClick());

        /// <summary>
        /// A finger on a window shown over other apps (its touch listener hears it): down at its centre, held for a
        /// while, moved by (dx, dy) when either is not 0, and lifted.
        /// </summary>
        public static bool Touch(View window, int dx, int dy, int holdMs)
        {
            var start = Platform.RunOnUiThread(() => window.LayoutParameters is WindowManagerLayoutParams lp ? (lp.X + lp.Width / 2f, lp.Y + lp.Height / 2f) : (0f, 0f));
            if (!Do(() => window.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Down, start.Item1, start.Item2, 0))))
            {
                return false;
            }

            Thread.Sleep(holdMs);
            Platform.WaitIdle();
            if (dx != 0 || dy != 0)
            {
                Do(() => window.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Move, start.Item1 + dx, start.Item2 + dy, 0)));
            }

            return Do(() => window.DispatchTouchEvent(MotionEvent.Obtain(0, 0, MotionEventActions.Up, start.Item1 + dx, start.Item2 + dy, 0)));
        }

        /// <summary>Types a text into a field, replacing what it held.</summary>
        public static void Type(TextView field, string text) => Do(() => field.Text = text);

        /// <summary>The keyboard's action key (Done...) in a field.</summary>
        public static void EditorAction(TextView field, Views.InputMethods.ImeAction action) => Do(() => field.OnEditorAction(action));

        /// <summary>Drags a seek bar's thumb to a value.</summary>
        public static void Slide(SeekBar bar, int progress) => Do(() => bar.Slide(progress));

        /// <summary>Picks an item of a spinner.</summary>
        public static void Select(AdapterView spinner, int position) => Do(() => spinner.SetSelection(position));

        public static bool TapListItem(AdapterView list, int position) => Do(() => list.PerformItemClick(null, position, position));

        public static bool SelectNavigationItem(Google.Android.Material.Navigation.NavigationView navigation, int itemId) =>
            Do(() => navigation.PerformItemSelected(itemId));

        /// <summary>Picks an item of the shown popup menu.</summary>
        public static bool SelectPopupItem(int itemId) => Do(() => Platform.ShownPopupMenu?.PerformItemClick(itemId) == true);

        /// <summary>Taps the positive (-1), negative (-2) or neutral (-3) button of the top alert dialog.</summary>
        public static bool TapDialogButton(int which) =>
            Do(() => Platform.ShownDialogs.LastOrDefault() is AndroidX.AppCompat.App.AlertDialog dialog && dialog.GetButton(which) is Button button && button.Enabled && button.PerformClick());

        public static bool TapSnackbarAction() =>
            Do(() => (Platform.ShownSnackbar as Google.Android.Material.Snackbar.Snackbar)?.ActionView?.PerformClick() == true);

        /// <summary>Drags a list item over another one (an ItemTouchHelper must be attached).</summary>
        public static bool Drag(AndroidX.RecyclerView.Widget.RecyclerView list, int from, int to) => Do(() => list.TouchHelper?.Drag(list, from, to) == true);

        /// <summary>The preferences shown in the current activity's preference screen.</summary>
        public static IReadOnlyList<Preference> Preferences() => Platform.RunOnUiThread(() =>
            (IReadOnlyList<Preference>)((Platform.CurrentActivity as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.Fragments
                .OfType<PreferenceFragmentCompat>().LastOrDefault()?.PreferenceScreen?.All().ToArray() ?? Array.Empty<Preference>()));

        /// <summary>A tap on a preference of the shown screen, found by key or title.</summary>
        public static bool TapPreference(string keyOrTitle) => FindPreference(keyOrTitle) is Preference preference && Do(() =>
        {
            preference.PerformClick();
            return true;
        });

        /// <summary>Enters a text or picks a list entry in a preference of the shown screen.</summary>
        public static bool ChoosePreference(string keyOrTitle, string value) => FindPreference(keyOrTitle) is Preference preference && Do(() =>
        {
            preference.Choose(value);
            return true;
        });

        /// <summary>Answers the document picker the app opened with a file of this machine.</summary>
        public static bool PickDocument(string path)
        {
            var request = Platform.ExternalRequests.LastOrDefault(r => r.Intent.Action == Intent.ActionOpenDocument);
            if (request == null)
            {
                return false;
            }

            Platform.CompleteExternalRequest(request, path == null ? Result.Canceled : Result.Ok, path == null ? null : new Intent().SetData(Net.Uri.FromDocumentFile(path)));
            return true;
        }

        private static Preference FindPreference(string keyOrTitle) => Preferences().FirstOrDefault(p => p.Key == keyOrTitle) ?? Preferences().FirstOrDefault(p => p.Title == keyOrTitle);

        private static T Do<T>(Func<T> action)
        {
            var result = Platform.RunOnUiThread(action);
            Platform.WaitIdle();
            return result;
        }

        private static void Do(Action action)
        {
            Platform.RunOnUiThread(action);
            Platform.WaitIdle();
        }
    }
}
