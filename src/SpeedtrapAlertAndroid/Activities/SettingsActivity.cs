/*
 * Hosts the app preferences and opens each nested preference screen as a new fragment on the back
 * stack. It keeps a stack of action bar titles so that going back restores the previous title. It
 * also keeps one permission-result callback per request code, which fragments register through
 * SetPermissionAction; each callback runs at most once and is then dropped.
 */
using AndroidX.Preference;
using Android.Content.PM;
using AndroidX.Fragment.App;
using SpeedtrapAlertAndroid.Fragments;

namespace SpeedtrapAlertAndroid.Activities
{
    [Activity(
        Label = "@string/settings_title",
        ConfigurationChanges = ConfigChanges.ScreenSize | ConfigChanges.ScreenLayout | ConfigChanges.Orientation)]
    public class SettingsActivity : BaseActivity, PreferenceFragmentCompat.IOnPreferenceStartScreenCallback
    {
        private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_settings;

#pragma warning disable IDE0052 // Remove unread private members
        /// <summary>
        /// Titles are pushed in OnPreferenceStartScreen and popped in NavigateBack, one for each
        /// back stack entry.
        /// </summary>
        private readonly Stack<string> Titles = new();
#pragma warning restore IDE0052 // Remove unread private members
        /// <summary>
        /// Callbacks keyed by request code, used by OnRequestPermissionsResult.
        /// </summary>
        private readonly Dictionary<int, Action<int, string[], Permission[]>> PermissionRequestActions = new();

        protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

        /// <summary>
        /// Pops one nested screen and restores its parent's title; with an empty back stack the
        /// activity closes.
        /// </summary>
        protected void NavigateBack()
        {
            if (SupportFragmentManager.BackStackEntryCount != 0)
            {
                SupportFragmentManager.PopBackStack();
                if (Titles.Count != 0)
                    SupportActionBar.Title = Titles.Pop();
            }
            else
                Finish();
        }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // The root fragment is added only on first creation; after recreation the fragment
            // manager restores the fragments already in place.
            if (savedInstanceState == null)
            {
                var settings = new AppPreferencesFragment(this);
                _ = SupportFragmentManager.BeginTransaction()
                    .Replace(Resource.Id.settingsContent, settings, "pref_settings")
                    .Commit();
            }

            App.Current.LocationServiceStopped += OnLocationServiceStopped;
            Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
            ExitEdgeToEdge(Resource.Id.rootViewSA);
        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
            PermissionRequestActions.Clear();
            App.Current.LocationServiceStopped -= OnLocationServiceStopped;
        }

        public override void OnBackPressed()
        {
            NavigateBack();
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                NavigateBack();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        /// <summary>
        /// Opens the screen in a new fragment rooted at its key, replacing the current content
        /// under a back stack entry named by that key. The current title is saved before the
        /// screen's title is shown, and true reports the request as handled.
        /// </summary>
        public bool OnPreferenceStartScreen(PreferenceFragmentCompat caller, PreferenceScreen preferenceScreen)
        {
            var transaction = SupportFragmentManager.BeginTransaction();

            var settings = new AppPreferencesFragment(this);
            Android.OS.Bundle args = new();
            args.PutString(AndroidX.Preference.PreferenceFragmentCompat.ArgPreferenceRoot, preferenceScreen.Key);
            settings.Arguments = args;

            _ = transaction.Replace(Resource.Id.settingsContent, settings, preferenceScreen.Key);
            _ = transaction.AddToBackStack(preferenceScreen.Key);
            _ = transaction.Commit();

            Titles.Push(SupportActionBar.Title);
            SupportActionBar.Title = preferenceScreen.Title;

            return true;
        }

        /// <summary>
        /// Unknown request codes are ignored. The callback is removed in the finally block, so it
        /// is dropped even if it throws.
        /// </summary>
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions, Permission[] grantResults)
        {
            if (PermissionRequestActions.TryGetValue(requestCode, out var operation))
            {
                try
                {
                    operation?.Invoke(requestCode, permissions, grantResults);
                }
                finally
                {
                    _ = PermissionRequestActions.Remove(requestCode);
                }
            }
        }

        /// <summary>
        /// A null action removes the registration for the code; otherwise it replaces any action
        /// already stored for that code.
        /// </summary>
        public void SetPermissionAction(int requesCode, Action<int, string[], Permission[]> action)
        {
            if (action == null)
                _ = PermissionRequestActions.Remove(requesCode);
            else
                PermissionRequestActions[requesCode] = action;
        }
    }
}
