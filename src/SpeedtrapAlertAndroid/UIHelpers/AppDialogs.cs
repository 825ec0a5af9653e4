/*
 * Shows three option dialogs that each offer one checkbox, prefilled from App.Current.Settings. On
 * Apply they write the new value back to settings and push it to the running warning or detection
 * system. Cancel closes the dialog without changing anything.
 */
using System;
using System.Text;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Speedtraps;
using Android.Content;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using static Java.Util.Jar.Attributes;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public static class AppDialogs
    {
        public static void ShowMegacityOption(Context context)
        {
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.option_megacity_alarm, null);

            CheckBox UseMegacity = view.FindViewById<CheckBox>(Resource.Id.CheckBox_UseMegacity);
            // Prefilled from the saved setting; nothing is stored until Apply is pressed.
            UseMegacity.Checked = App.Current.Settings.UseMegacityMode;

            new AlertDialog.Builder(context)
                .SetTitle(Resource.String.str_option_megacity_alarm)
                .SetView(view)
                .SetPositiveButton(
                    context.Resources.GetString(Resource.String.str_option_apply),
                    (dlg, ev) =>
                    {
                        // The setting is saved first, and the warning system is then given the
                        // value read back from settings.
                        App.Current.Settings.UseMegacityMode = UseMegacity.Checked;
                        App.Current.WarningSystem.SetMegacityMode(App.Current.Settings.UseMegacityMode);
                    }
                )
                .SetNegativeButton(context.Resources.GetString(Resource.String.str_message_buttonCancel), (IDialogInterfaceOnClickListener)null)
                .Create()
                .Show();
        }


        public static void ShowTimeToCameraOption(Context context)
        {
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.option_timetocam_alarm, null);

            CheckBox UseTimeToCamera = view.FindViewById<CheckBox>(Resource.Id.CheckBox_UseTimeToCamera);
            UseTimeToCamera.Checked = App.Current.Settings.UseTimeToCamera;

            new AlertDialog.Builder(context)
                .SetTitle(Resource.String.str_option_timetocam_alarm)
                .SetView(view)
                .SetPositiveButton(
                    context.Resources.GetString(Resource.String.str_option_apply),
                    (dlg, ev) =>
                    {
                        App.Current.Settings.UseTimeToCamera = UseTimeToCamera.Checked;
                        // Same pattern for the time-to-camera option: save the setting, then
                        // update the warning system from it.
                        App.Current.WarningSystem.SeTimeToCameraMode(App.Current.Settings.UseTimeToCamera);
                    }
                )
                .SetNegativeButton(context.Resources.GetString(Resource.String.str_message_buttonCancel), (IDialogInterfaceOnClickListener)null)
                .Create()
                .Show();
        }

        public static void ShowSchedulesOption(Context context)
        {
            var view = LayoutInflater.From(context).Inflate(Resource.Layout.option_timetable, null);

            CheckBox UseSchedule = view.FindViewById<CheckBox>(Resource.Id.CheckBox_UseSchedule);
            UseSchedule.Checked = App.Current.Settings.UseRadarsSchedules;

            new AlertDialog.Builder(context)
                .SetTitle(Resource.String.str_option_timetable_alarm)
                .SetView(view)
                .SetPositiveButton(
                    context.Resources.GetString(Resource.String.str_option_apply),
                    (dlg, ev) =>
                    {
                        // Sets the static Speedtrap flag, saves the setting, then forces the
                        // detection system to update its speedtraps so the new schedule mode takes
                        // effect.
                        Speedtrap.UseSchedules = UseSchedule.Checked;
                        App.Current.Settings.UseRadarsSchedules = UseSchedule.Checked;
                        App.Current.DetectionSystem.ForceSpeedtrapsUpdate();
                    }
                )
                .SetNegativeButton(context.Resources.GetString(Resource.String.str_message_buttonCancel), (IDialogInterfaceOnClickListener)null)
                .Create()
                .Show();
        }

    }
}
