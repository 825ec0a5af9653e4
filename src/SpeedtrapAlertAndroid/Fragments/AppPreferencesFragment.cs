/*
 * Shows the app's settings screen and keeps preference summaries and app state in step with
 * changes to shared preferences. The change listener is registered only while the fragment is
 * resumed.
 */
using Android.OS;
using Android.Preferences;
using AndroidX.Preference;
using SpeedtrapAlertAndroid.Activities;
using Android.Content;

namespace SpeedtrapAlertAndroid.Fragments
{
    public class AppPreferencesFragment : PreferenceFragmentCompat, ISharedPreferencesOnSharedPreferenceChangeListener
    {
        SettingsActivity? _activity;

        public AppPreferencesFragment(SettingsActivity? activity)
        {
            _activity = activity;
        }

        public override void OnCreatePreferences(Bundle? savedInstanceState, string? rootKey)
        {
            int resId = Resource.Xml.settings;
            SetPreferencesFromResource(resId, rootKey);

            // Only preferences with an empty summary get a formatted value, so summaries defined
            // in the XML are kept.
            foreach (var item in PreferenceScreen.SharedPreferences.All)
            {
                var p = FindPreference(item.Key);
                if (p != null && string.IsNullOrEmpty(p.Summary))
                    p.Summary = App.Current.FormatDialogValue(item.Key);
            }
        }

        public override void OnResume()
        {
            base.OnResume();
            PreferenceScreen.SharedPreferences.RegisterOnSharedPreferenceChangeListener(this);
        }

        public override void OnPause()
        {
            base.OnPause();
            PreferenceScreen.SharedPreferences.UnregisterOnSharedPreferenceChangeListener(this);
        }

        public override void OnDestroy()
        {
            _activity = null;
            base.OnDestroy();
        }

        public void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key)
        {
            var p = FindPreference(key);
            if (p != null)
            {
                // Keys with dialog values are read as strings and stored, and their formatted
                // value becomes the summary; a one-time message, if any, is shown as a toast.
                // Other keys are simply refreshed in the settings.
                if (App.Current.Settings.DialogValues.ContainsKey(key))
                {
                    var value = sharedPreferences.GetString(key, null);
                    p.Summary = App.Current.Settings.SetDialogValueAndFormat(key, value);
                    var txt = App.Current.Settings.GetOnceDisplayedText(key, value);

                    if (!string.IsNullOrEmpty(txt))
                        Android.Widget.Toast.MakeText(App.Context, txt, Android.Widget.ToastLength.Short).Show();
                }
                else
                {
                    App.Current.Settings.UpdateSettingValue(key);
                }

                // Runs for every changed key shown on this screen; after OnDestroy the activity
                // passed here is null.
                App.Current.ApplyNewSettings(key, p, _activity);
            }
        }
    }
}
