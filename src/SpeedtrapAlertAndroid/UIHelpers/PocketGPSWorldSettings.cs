/*
 * Drives the login and settings dialog for a PocketGPSWorldSource. TryToSetup finds the first
 * source of the requested type in the manager; if it is a PocketGPSWorldSource, it asks a yes/no
 * question, and Yes opens Show with enableIfOk set. Show fills the inflated layout from the source
 * and decrypts the stored password. On OK it copies the fields back, encrypts the password again
 * and calls SaveChanges. SaveChanges refreshes the views of an existing source or adds it to the
 * manager, then saves the source list. When login values changed, it also removes the source's
 * loaded speedtraps and adds the source to the communication clients again.
 */
using BraveRia.Cryptography;
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Detection;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using Android.Graphics;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.App;
using SpeedtrapAlertAndroid.Communication;
using System.Text;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public static class PocketGPSWorldSettings
    {
        /// <summary>
        /// reload is true when a login-related value changed in the dialog. It decides whether
        /// loaded speedtraps are dropped and the source is registered again as a client.
        /// </summary>
        private static async Task SaveChanges(PocketGPSWorldSource source, bool reload, RadarSourcesManager radarSourceManager, DetectionSystem detectionSystem, CommunicationSystem commSystem)
        {
            if (radarSourceManager.SourceExists(source))
            {
                // Without reload, view models receive the All notification here and again below;
                // with reload they receive it once.
                if (!reload)
                {
                    // If a source is changed, reload icons, if any were loaded.
                    source.IterateViewModels(vm =>
                    {
                        vm.OnDataContextChange((int)RadarSourceChangedValues.All, null);
                    });
                }

                // Update views after changes
                source.IterateViewModels(vm =>
                {
                    vm.OnDataContextChange((int)RadarSourceChangedValues.All, null);
                });
            }
            else
            {
                // Or add a new instance
                radarSourceManager.AddRadarSource(source);
            }

            // And save changes
            radarSourceManager.SaveRadarSourcesList();

            // Runs after the list is saved. Speedtrap removal runs on a thread-pool thread and is
            // awaited before the source is added back as a client.
            if (reload)
            {
                // Remove already loaded use-restricted speedtraps, if any
                await Task.Run(() => detectionSystem.RemoveSpeedtraps(new IRadarSourceBase[] { source }));

                // Re-add this source to data receiver clients
                commSystem.AddClient(source);
            }
        }

        /// <summary>
        /// Returns false without showing anything when no source of sourceType exists or the first
        /// match is not a PocketGPSWorldSource. True means only that the question was shown, not
        /// that setup finished.
        /// </summary>
        public static bool TryToSetup(Context context,
                                      int titleId,
                                      RadarSourceType sourceType,
                                      RadarSourcesManager radarSourceManager,
                                      DetectionSystem detectionSystem,
                                      CommunicationSystem commSystem)
        {
            var pocketSource = radarSourceManager.Sources
                .FirstOrDefault(s => s.SourceType == sourceType);
            if (pocketSource is not PocketGPSWorldSource source)
            {
                return false;
            }

            // Declared before the builder so the Yes lambda can capture it. It is assigned before
            // Show, so it is set by the time a button is clicked.
            AlertDialog dialog = null;

            var builder = new AlertDialog.Builder(context)
                .SetTitle(titleId)
                .SetMessage(Resource.String.MsgPMobileLoginAsk_s)
                .SetPositiveButton(context.Resources.GetString(Resource.String.BtnYes),
                (dlg, ev) =>
                {
                    dialog.Hide();
                    // Passing true means that confirming the settings dialog also makes the source
                    // active.
                    Show(source, true, context, titleId, radarSourceManager, detectionSystem, commSystem);
                })
                .SetNegativeButton(context.Resources.GetString(Resource.String.BtnNo),
                (EventHandler<DialogClickEventArgs>)null);
            dialog = builder.Create();
            dialog.Show();
            return true;
        }

        /// <summary>
        /// A titleId below zero selects the default PocketGPSLogin title. The source changes only
        /// in the OK handler; Cancel leaves it untouched.
        /// </summary>
        public static void Show(PocketGPSWorldSource source,
                                bool enableIfOk,
                                Context context,
                                int titleId,
                                RadarSourcesManager radarSourceManager,
                                DetectionSystem detectionSystem,
                                CommunicationSystem commSystem)
        {
            // Every control lookup is null-checked, so the layout may leave out any of these
            // controls. The matching setting is then neither shown nor changed on OK.
            View contents = LayoutInflater.From(context).Inflate(Resource.Layout.view_setupPocketGPSLogin, null);
            var lastErrorMessage = contents.FindViewById<TextView>(Resource.Id.lastErrorMessage);
            if (lastErrorMessage is not null)
            {
                if (source.LastError == null)
                {
                    // With no stored error the label is hidden; otherwise it shows the error text.
                    lastErrorMessage.Visibility = ViewStates.Gone;
                }
                else
                {
                    lastErrorMessage.Text = source.LastError;
                }
            }

            var usePMobiles = contents.FindViewById<CheckBox>(Resource.Id.cbUsePMobiles);
            if (usePMobiles is not null)
            {
                usePMobiles.Checked = source.UsePMobiles;
            }

            var loginText = contents.FindViewById<EditText>(Resource.Id.txtLogin);
            if (loginText is not null)
            {
                loginText.Text = source.Login;
            }
            var loginWrapper = contents.FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.tilLogin);
            if (loginWrapper is not null)
            {
                loginWrapper.HintAnimationEnabled = true;
            }

            var passwText = contents.FindViewById<EditText>(Resource.Id.txtPassw);
            if (passwText is not null && !string.IsNullOrEmpty(source.Password))
            {
                // The source keeps the password encrypted. It is decrypted with a key string built
                // from RadarSource.Arcanum2 read as ASCII, the same key the OK handler uses to
                // encrypt.
                passwText.Text = Encrypt.DecryptString(source.Password, new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)));
            }
            var passwWrapper = contents.FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.tilPassw);
            if (passwWrapper is not null)
            {
                passwWrapper.HintAnimationEnabled = true;
            }

            // Update schedule
            var scheduleSpinner = contents?.FindViewById<Spinner>(Resource.Id.spUpdateSchedule);
            // The spinner position is the numeric value of RadarSourceUpdate, so the entries must
            // follow the enum order. OK casts the position back to the enum.
            scheduleSpinner?.SetSelection((int)source.Schedule);

            // Other parameters
            var useLogin = contents.FindViewById<CheckBox>(Resource.Id.cbSetupLoginCanBeDisabled);
            if (useLogin is not null)
            {
                useLogin.Checked = source.AllowLoginUse;
            }

            var dialog = new AlertDialog.Builder(context)
                .SetTitle(context.Resources.GetString(titleId < 0 ? Resource.String.PocketGPSLogin : titleId))
                .SetView(contents)
                .SetPositiveButton(context.Resources.GetString(Resource.String.BtnOk), (dlg, ev) =>
                {
                    // Only changes to PMobiles use, login or password set this. Schedule,
                    // activation and the login-use option are saved without a reload.
                    var needUpdate = false;

                    // Check if something is changed
                    if (usePMobiles is not null &&
                        usePMobiles.Checked != source.UsePMobiles)
                    {
                        needUpdate = true;
                        source.UsePMobiles = usePMobiles.Checked;
                    }

                    if (loginText is not null &&
                        loginText.Text != source.Login)
                    {
                        needUpdate = true;
                        source.Login = loginText.Text;
                    }

                    if (passwText is not null)
                    {
                        // An empty field stores null instead of an encrypted empty string. This
                        // matches the IsNullOrEmpty check used when the field is filled.
                        var password = string.IsNullOrEmpty(passwText.Text) ?
                            null :
                            Encrypt.EncryptString(passwText.Text, new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)));
                        // The comparison is between encrypted forms, and the new value is stored
                        // whether or not it differs.
                        if (password != source.Password)
                        {
                            needUpdate = true;
                        }
                        source.Password = password;
                    }

                    if (scheduleSpinner is not null)
                    {
                        source.Schedule = (RadarSourceUpdate)scheduleSpinner.SelectedItemPosition;
                    }

                    if (enableIfOk)
                    {
                        // Turn on the source
                        source.Active = true;
                    }

                    if (useLogin is not null)
                    {
                        source.AllowLoginUse = useLogin.Checked;
                    }

                    // The returned task is not awaited, so the dialog closes while saving and any
                    // reload carry on.
                    SaveChanges(source, needUpdate, radarSourceManager, detectionSystem, commSystem);
                })
                .SetNegativeButton(context.Resources.GetString(Resource.String.BtnCancel), (EventHandler<DialogClickEventArgs>)null)
                .Create();
            dialog.Show();
        }
    }
}
