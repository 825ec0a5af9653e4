/*
 * Shows the user's radar sources in a list and lets them add, edit, reorder, switch on or off,
 * refresh and delete them. Adapter and popup events reach handlers here, and those handlers open
 * property dialogs or a file picker. Changes then go to App.Current's RadarSourcesManager (list
 * and persistence), DetectionSystem (loaded speedtraps) and CommSystem (clients that fetch data).
 * The dialog widget fields, Selected and BeingUpdated are shared across calls. Because of that,
 * each dialog refills or nulls them before its OK handler reads them, and a path change must pass
 * through ShowFilePicker, OnRequestPermissionsResult and OnActivityResult in that order.
 */
using System.ComponentModel;
using System.Text;
using System.Collections.Specialized;

using Android.OS;
using Android.App;
using Android.Views;
using Android.Widget;
using Android.Content;
using Android.Content.PM;
using Android.Locations;
using Android.Runtime;

using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.Core.Content;
using AndroidX.Core.App;
using AndroidX.RecyclerView.Widget;

using BraveRia.Mvvm;
using BraveRia.Cryptography;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using BraveRia.SpeedtrapAlert.ViewModel;

using SpeedtrapAlertAndroid.FileRadarSource;
using SpeedtrapAlertAndroid.UIHelpers;
using SpeedtrapAlertAndroid.Settings;
using Google.Android.Material.Snackbar;

using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;

namespace SpeedtrapAlertAndroid.Activities
{
    /// <summary>
    /// Exported with an intent filter on its own action in the DEFAULT category, so other
    /// components can open this screen by that action string.
    /// </summary>
    [Activity(Label = "@string/dblist_title", Name = "com.braveria.speedtrapalert.DatabasesActivity", Exported = true)]
    [IntentFilter(new string[] { "com.braveria.speedtraps.settings.databases" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
    public class DatabasesActivity: BaseActivity
    {
        const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_databases;
        // Permission request codes for a new file source (2000) and a path change (2001). Once
        // access is granted they become picker request codes 42 and 43, which OnActivityResult
        // tells apart.
        const int PERMISSIONS_REQUEST_CODE_NEW = 2000;
        const int PERMISSIONS_REQUEST_CODE_UPDATE = 2001;

        RecyclerView RadarsList;
        // Bound to App.Current.RadarSourcesManager in OnCreate. Its Items collection feeds both
        // the adapter and the drag helper, so list positions and drag positions refer to the same
        // order.
        RadarSourceManagerViewModel ViewModel;
        RadarSourcesListAdapter Adapter;
        RecyclerTouchHelper<RadarSourceViewModel> TouchHelper;
        // Set in the background by ExUssrGeocodeCheck. It stays false until that finishes, so
        // choosing the predefined-databases menu earlier relies only on AppSettings.IsExUSSR.
        bool IsExUssrGeocode;

        // DB properties dialog
        View DialogView;
        // These widget fields are shared by every property dialog. Each Show method assigns the
        // ones its layout has and sets the rest to null, and the OK handlers treat null as "leave
        // that property unchanged".
        TextView ErrorLabel;
        EditText NameText, URLText;
        Spinner DBFormatSpinner;
        EditText LoginText, PasswText;
        Spinner ScheduleSpinner;
        EditText RadarTypeText, LimitText;
        ListView DBPredefined;
        CheckBox DBPriority;

        // Holds the source whose popup menu is open, from OnAdapterRadarSourceContextMenu until
        // the menu is clicked or dismissed.
        RadarSource Selected;
        // Holds the source whose file path is changing while the permission request and file
        // picker are out of the activity. It is cleared when the result arrives or when permission
        // is denied.
        RadarSource BeingUpdated;

        protected override int LayoutResource { get { return RES_ID_LAYOUT_ACTIVITY; } }

        // Reverse-geocodes the last known location into at most one address and sets
        // IsExUssrGeocode from that address's country code. With no location, or no address
        // returned, the flag keeps its previous value. A geocoder exception sets it to false.
        // OnCreate starts this without awaiting it.
        protected async Task ExUssrGeocodeCheck()
        {
            var loc = await App.Current.LocProvider?.GetLastKnownLocation();

            if (loc != null)
            {
                try
                {
                    var geocoder = new Geocoder(this);
                    IList<Address> addresses = await geocoder.GetFromLocationAsync(loc.Declination, loc.RightAscension, 1);

                    if (addresses != null && addresses.Any())
                    {
                        // Upper-casing makes the comparison independent of the case the geocoder
                        // returns. A missing country code gives null, which matches none of the
                        // five codes.
                        string cntCode = addresses.FirstOrDefault()?.CountryCode?.ToUpper();
                        IsExUssrGeocode = cntCode == "RU" || cntCode == "BY" || cntCode == "KZ" || cntCode == "AZ" || cntCode == "GE";
                    }
                }
                catch
                {
                    // Network failure, have to assume not in Ex-USSR territory
                    IsExUssrGeocode = false;
                }
            }

        }

        // Saves an edited or new source and then acts on the reload code chosen by the property
        // dialogs: 0 saves only, 1 reloads stored speedtraps, 2 drops them and reconnects. For
        // example, renaming an active file source leaves reload at 0, so the list is saved and no
        // speedtraps are touched. Reload work runs only for active sources; for an inactive one
        // the new settings take effect when it is switched on.
        protected static async Task SaveRadarSourceChanges(RadarSource source, int reload)
        {
            if (App.Current.RadarSourcesManager.SourceExists(source))
            {
                // A known source gets a Summary change on each of its view models so its row
                // refreshes. A new source gets its row through the collection Add notification
                // instead.
                source.IterateViewModels(i => i.OnDataContextChange((int)RadarSourceChangedValues.Summary, null));
            }
            else
            {
                App.Current.RadarSourcesManager.AddRadarSource(source);
            }

            // The list is saved whatever the reload code, so name, login and schedule edits are
            // kept even when nothing is reloaded.
            App.Current.RadarSourcesManager.SaveRadarSourcesList();

            if (source.Active)
            {
                if (reload == 1)
                {
                    // 1 = Re-load speedtraps from database
                    await Task.Run(() =>
                    {
                        // Removing first makes the reloaded set replace the source's current
                        // speedtraps instead of being added to them.
                        App.Current.DetectionSystem.RemoveSpeedtraps(source);
                        App.Current.RadarSourcesManager.LoadFromBinaryFiles(source);
                    });
                }
                else if (reload == 2)
                {
                    // 2 = Re-connect to source to apply changes
                    await Task.Run(() =>
                    {
                        // Only the removal runs in the background. The client is then added again
                        // so the source fetches data under its new URL or format.
                        App.Current.DetectionSystem.RemoveSpeedtraps(source);
                    });

                    // File and zip sources use the AddClient overload that takes a FileSourceBase
                    // and the application context. Other online sources use the plain overload.
                    // Any remaining type gets no client.
                    if (source is FileSource || source is ZipFileSource)
                    {
                        App.Current.CommSystem.AddClient(source as FileSourceBase, App.Context);
                    }
                    else if (source.OnlineSource)
                    {
                        App.Current.CommSystem.AddClient(source);
                    }
                }
            }
        }

        // Opens the properties dialog for a network source. It serves both existing sources and
        // the unsaved one built by the add-online menu item. For proprietary sources the URL,
        // format and credential widgets are hidden and their fields nulled, so the OK handler
        // leaves those properties alone.
        protected void ShowOnlineDbProperties(RadarSource source)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.databasesource_online, null);
            DialogView = view;

            AlertDialog.Builder dlgProps = new AlertDialog.Builder(this);
            dlgProps.SetTitle(Resources.GetString(Resource.String.dblist_popup_properties));
            dlgProps.SetView(view);
            dlgProps.SetPositiveButton(Resources.GetString(Resource.String.label_button_ok), (dlg, ev) =>
            {
                // Stays 0 unless the URL or the format changes; either change sets it to 2 so the
                // source reconnects.
                int reload = 0;
                Uri dbUri = null;

                // The URL is checked only when it differs from the stored one. An invalid or
                // duplicate URL shows a toast and returns before anything is saved, and the dialog
                // closes without changes.
                if (URLText != null && URLText.Text != source.Url)
                {
                    if (!Uri.TryCreate(URLText.Text, UriKind.Absolute, out dbUri))
                    {
                        Toast.MakeText(this, Resource.String.dblist_invalid_source_url, ToastLength.Short).Show();
                        return;
                    }

                    if (App.Current.RadarSourcesManager.CheckDuplicate(source, URLText.Text))
                    {
                        Toast.MakeText(this, Resource.String.dblist_exists, ToastLength.Short).Show();
                        return;
                    }

                    source.Url = URLText.Text;
                    reload = 2;
                }

                if (DBFormatSpinner != null)
                {
                    string[] formats = Resources.GetTextArray(Resource.Array.db_format_names);
                    string strFormat = DBFormatSpinner.SelectedItem.ToString();
                    // The spinner's displayed text is looked up in db_format_names, and that index
                    // is used in RadarSource.DatabaseFormats. Both arrays must therefore be in the
                    // same order. For example, if the third name is selected, formatId is 2 and
                    // DatabaseFormats[2] is compared with the current format.
                    int formatId = Array.IndexOf(formats, strFormat);

                    if (formatId != Array.IndexOf(RadarSource.DatabaseFormats, source.DBFormat))
                    {
                        source.DBFormat = RadarSource.DatabaseFormats[formatId];
                        reload = 2;
                    }
                }

                if (NameText != null)
                {
                    if (String.IsNullOrWhiteSpace(NameText.Text))
                    {
                        // dbUri is set only when the URL changed in this same click. A blank name
                        // therefore becomes the new URL's host, or "No name" when the URL was left
                        // unchanged.
                        source.Name = dbUri != null ? dbUri.Host : "No name";
                    }
                    else
                    {
                        source.Name = NameText.Text.Trim();
                    }
                }

                if (LoginText != null && LoginText.Text != source.Login)
                {
                    source.Login = LoginText.Text;
                }

                if (PasswText != null)
                {
                    // An empty password field clears the stored password. Otherwise the text is
                    // stored encrypted with a key built from the RadarSource.Arcanum2 bytes, the
                    // same key used to decrypt it when the dialog is filled.
                    if (String.IsNullOrEmpty(PasswText.Text))
                    {
                        source.Password = null;
                    }
                    else
                    {
                        source.Password = Encrypt.EncryptString(PasswText.Text, new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)));
                    }
                }

                // The spinner position is cast straight to RadarSourceUpdate, so the schedule
                // entries must be listed in enum-value order.
                source.Schedule = (RadarSourceUpdate)ScheduleSpinner.SelectedItemPosition;
                SaveRadarSourceChanges(source, reload);
            });
            dlgProps.SetNegativeButton(Resources.GetString(Resource.String.label_button_cancel), (EventHandler<DialogClickEventArgs>)null);

            // Proprietary sources hide the URL, format and credential sections further down.
            bool proprietary = source.IsProprietary;

            // Converts the stored format into a spinner position: its index in DatabaseFormats
            // selects a name in db_format_names, and that name's index in db_format_values becomes
            // the position. For example, a format at index 3 leads to formatNames[3], and then to
            // wherever that text sits in db_format_values. A miss at either step falls back to
            // position 0.
            int formatPos = Array.IndexOf(RadarSource.DatabaseFormats, source.DBFormat);

            if (formatPos >= 0)
            {
                string[] formatNames = Resources.GetTextArray(Resource.Array.db_format_names);
                formatPos = Array.IndexOf(Resources.GetTextArray(Resource.Array.db_format_values), formatNames[formatPos]);
            }

            if (formatPos < 0)
            {
                formatPos = 0;
            }

            ErrorLabel = view.FindViewById<TextView>(Resource.Id.dbinfo_error);
            if (ErrorLabel != null)
            {
                // The error line is shown only when the source has a recorded error. Otherwise it
                // is hidden and the field nulled.
                if (source.LastError == null)
                {
                    ErrorLabel.Visibility = ViewStates.Gone;
                    ErrorLabel = null;
                }
                else
                {
                    ErrorLabel.Text = source.LastError;
                }
            }

            NameText = view.FindViewById<EditText>(Resource.Id.dbinfo_name);
            if (NameText != null)
            {
                NameText.Text = source.Name;
            }

            URLText = view.FindViewById<EditText>(Resource.Id.dbinfo_url);
            if (URLText != null)
            {
                if (proprietary)
                {
                    URLText.Visibility = ViewStates.Gone;
                    URLText = null;
                }
                else
                {
                    URLText.Text = source.Url;
                }
            }

            LinearLayout formatLayout = view.FindViewById<LinearLayout>(Resource.Id.dbinfo_format_layout);
            if (formatLayout != null)
            {
                if (proprietary)
                {
                    formatLayout.Visibility = ViewStates.Gone;
                    DBFormatSpinner = null;
                }
                else 
                {
                    DBFormatSpinner = view.FindViewById<Spinner>(Resource.Id.dbinfo_format);

                    if (DBFormatSpinner != null)
                    {
                        DBFormatSpinner.SetSelection(formatPos);
                    }
                }
            }

            LinearLayout layUserCredentials = view.FindViewById<LinearLayout>(Resource.Id.dbinfo_user_layout);
            if (layUserCredentials != null)
            {
                if (proprietary)
                {
                    layUserCredentials.Visibility = ViewStates.Gone;
                    LoginText = null;
                    PasswText = null;
                }
                else 
                {
                    LoginText = view.FindViewById<EditText>(Resource.Id.dbinfo_login);

                    if (LoginText != null)
                    {
                        LoginText.Text = source.Login;
                    }

                    PasswText = view.FindViewById<EditText>(Resource.Id.dbinfo_password);

                    if (PasswText != null && !string.IsNullOrEmpty(source.Password))
                    {
                        PasswText.Text = Encrypt.DecryptString(source.Password, new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)));
                    }
                }
            }

            // Selects the schedule by the enum's integer value, matching the cast back in the OK
            // handler.
            ScheduleSpinner = view.FindViewById<Spinner>(Resource.Id.dbinfo_schedule);
            ScheduleSpinner?.SetSelection((int)source.Schedule);

            // The online layout has no default type or limit inputs. Nulling them stops a file
            // dialog's earlier widgets from being read here.
            RadarTypeText = null;
            LimitText = null;

            AlertDialog dialog = dlgProps.Create();
            dialog.Show();
        }

        // Opens the properties dialog for file and zip sources: name, format and, for most
        // formats, a default radar type and speed limit. A format change asks for a reconnect (2),
        // and a change to the defaults only asks for a reload (1). The URL is displayed, but the
        // OK handler never reads URLText; the file location changes through the change-path menu
        // entry instead.
        protected void ShowFileDbProperties(RadarSource source)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.databasesource_file, null);
            DialogView = view;

            AlertDialog.Builder dlgProps = new AlertDialog.Builder(this);
            dlgProps.SetTitle(Resources.GetString(Resource.String.dblist_popup_properties));
            dlgProps.SetView(view);
            dlgProps.SetPositiveButton(Resources.GetString(Resource.String.label_button_ok), (dlg, ev) =>
            {
                int reload = 0;

                // Unlike the online dialog, this spinner's position is used directly as an index
                // into RadarSource.DatabaseFormats, so its entries must follow that array's order.
                if (DBFormatSpinner != null && DBFormatSpinner.SelectedItemPosition != Array.IndexOf(RadarSource.DatabaseFormats, source.DBFormat))
                {
                    reload = 2;
                    source.DBFormat = RadarSource.DatabaseFormats[DBFormatSpinner.SelectedItemPosition];
                }

                if (NameText != null)
                {
                    if (String.IsNullOrWhiteSpace(NameText.Text))
                    {
                        source.Name = "No name";
                    }
                    else
                    {
                        source.Name = NameText.Text.Trim();
                    }
                }

                if (RadarTypeText != null)
                {
                    int radarType;

                    // Unparsable text falls back to radar type 1 and speed limit 0.0. For example,
                    // clearing a limit of 50 gives 0.0, which differs from 50, so the new value is
                    // stored and reload becomes 1.
                    if (!int.TryParse(RadarTypeText.Text, out radarType))
                    {
                        radarType = 1;
                    }

                    if (source.DefaultRadarType != radarType)
                    {
                        source.DefaultRadarType = radarType;

                        // A reconnect already chosen (2) is not lowered to a plain reload.
                        if (reload == 0)
                        {
                            reload = 1;
                        }
                    }
                }

                if (LimitText != null)
                {
                    double speedLimit;

                    if (!double.TryParse(LimitText.Text, out speedLimit))
                    {
                        speedLimit = 0.0;
                    }

                    if (source.DefaultSpeedLimit != speedLimit)
                    {
                        source.DefaultSpeedLimit = speedLimit;

                        if (reload == 0)
                        {
                            reload = 1;
                        }
                    }
                }

                // The save is started but not awaited, so the dialog closes at once while any
                // reload runs in the background.
                _ = SaveRadarSourceChanges(source, reload);
            });
            dlgProps.SetNegativeButton(Resources.GetString(Resource.String.label_button_cancel), (EventHandler<DialogClickEventArgs>)null);

            ErrorLabel = view.FindViewById<TextView>(Resource.Id.dbinfo_error);
            if (ErrorLabel != null)
            {
                if (source.LastError == null)
                {
                    ErrorLabel.Visibility = ViewStates.Gone;
                    ErrorLabel = null;
                }
                else
                {
                    ErrorLabel.Text = source.LastError;
                }
            }

            NameText = view.FindViewById<EditText>(Resource.Id.dbinfo_name);
            if (NameText != null)
            {
                NameText.Text = source.Name;
            }

            URLText = view.FindViewById<EditText>(Resource.Id.dbinfo_url);
            if (URLText != null)
            {
                URLText.Text = source.Url;
            }

            LinearLayout defaultDb;
            DBFormatSpinner = view.FindViewById<Spinner>(Resource.Id.dbinfo_format);
            if (DBFormatSpinner != null)
            {
                // A format missing from DatabaseFormats gives -1, and the spinner then starts at
                // position 0.
                int dbFormat = Array.IndexOf(RadarSource.DatabaseFormats, source.DBFormat);

                if (dbFormat < 0)
                {
                    dbFormat = 0;
                }

                DBFormatSpinner.SetSelection(dbFormat);
                // Selecting position 0, 1 or 6 hides the defaults section and nulls its fields, so
                // the OK handler ignores them. Any other position shows the section again. The
                // fields are refilled from the source only when both were null, which happens only
                // when the section was hidden before.
                DBFormatSpinner.ItemSelected += (sender, e) =>
                {
                    if (e.Position == 0 || e.Position == 1 || e.Position == 6)
                    {
                        if (RadarTypeText != null || LimitText != null)
                        {
                            LinearLayout defaultLayout = DialogView.FindViewById<LinearLayout>(Resource.Id.dbinfo_default_layout);

                            if (defaultLayout != null)
                            {
                                defaultLayout.Visibility = ViewStates.Gone;
                            }

                            RadarTypeText = null;
                            LimitText = null;
                        }
                    }
                    else
                    {
                        if (RadarTypeText == null && LimitText == null)
                        {
                            LinearLayout defaultLayout = view.FindViewById<LinearLayout>(Resource.Id.dbinfo_default_layout);

                            if (defaultLayout != null)
                            {
                                defaultLayout.Visibility = ViewStates.Visible;
                            }

                            RadarTypeText = DialogView.FindViewById<EditText>(Resource.Id.dbinfo_type);

                            if (RadarTypeText != null)
                            {
                                RadarTypeText.Text = source.DefaultRadarType.ToString();
                            }

                            LimitText = DialogView.FindViewById<EditText>(Resource.Id.dbinfo_limit);

                            if (LimitText != null)
                            {
                                LimitText.Text = source.DefaultSpeedLimit.ToString();
                            }
                        }
                    }
                };
            }

            // The file layout has no credentials or schedule, so those shared fields are nulled
            // for this dialog.
            LoginText = null;
            PasswText = null;
            ScheduleSpinner = null;

            defaultDb = view.FindViewById<LinearLayout>(Resource.Id.dbinfo_default_layout);

            // The first visibility of the defaults section depends on the stored format: hidden
            // for Igo8 and Navitel, shown and filled for every other format.
            if (source.DBFormat == RadarSourceFormat.Igo8 || source.DBFormat == RadarSourceFormat.Navitel)
            {
                if (defaultDb != null)
                {
                    defaultDb.Visibility = ViewStates.Gone;
                }

                RadarTypeText = null;
                LimitText = null;
            }
            else
            {
                RadarTypeText = view.FindViewById<EditText>(Resource.Id.dbinfo_type);
                if (RadarTypeText != null)
                {
                    RadarTypeText.Text = source.DefaultRadarType.ToString();
                }

                LimitText = view.FindViewById<EditText>(Resource.Id.dbinfo_limit);
                if (LimitText != null)
                {
                    LimitText.Text = source.DefaultSpeedLimit.ToString();
                }
            }

            AlertDialog dialog = dlgProps.Create();
            dialog.Show();
        }

        // Lists the built-in database types; exUssr picks which layout is inflated. Each list
        // position is used as an index into RadarSource.DatabaseTypes, so both layouts must list
        // entries in that array's order. A type already in the manager is refused. Otherwise the
        // source is created, added and, if active, a client is started.
        protected void ShowPredefinedDatabases(bool exUssr)
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(exUssr ? Resource.Layout.predefined_databases_exussr : Resource.Layout.predefined_databases, null);
            DialogView = view;

            AlertDialog.Builder predefDbs = new AlertDialog.Builder(this);
            predefDbs.SetTitle(Resources.GetString(Resource.String.dblist_addpredef_popup_title));
            predefDbs.SetView(view);
            predefDbs.SetNegativeButton(Resources.GetString(Resource.String.label_button_cancel), (EventHandler<DialogClickEventArgs>)null);

            AlertDialog dialog = predefDbs.Create(); // we need to define 'dialog' variable before list item click handler code is constructed
            DBPredefined = view.FindViewById<ListView>(Resource.Id.dbinfo_list);

            if (DBPredefined != null)
            {
                DBPredefined.ItemClick += (sender, e) =>
                {
                    RadarSourceType db = RadarSource.DatabaseTypes[e.Position];

                    // Only one source of each predefined type is allowed; the toast uses the
                    // dialog view's context because it appears over the dialog.
                    if (App.Current.RadarSourcesManager.Sources.FirstOrDefault(src => src.SourceType == db) != null)
                    {
                        Toast.MakeText(DialogView.Context, Resource.String.dblist_exists, ToastLength.Short).Show();
                        return;
                    }

                    // The flag passed is true only for types other than Personal that need no
                    // credentials. The created source's Active value then decides whether a client
                    // starts.
                    RadarSource source = RadarSourcesManager.CreateRadarSource(db, db != RadarSourceType.Personal && !RadarSource.RequiresUserCredentials(db));
                    App.Current.RadarSourcesManager.AddRadarSource(source);

                    if (source.Active)
                    {
                        App.Current.CommSystem.AddClient(source);
                    }

                    dialog.Hide();

                    if (RadarSource.RequiresUserCredentials(db))
                    {
                        // Show more options
                        if (source is PocketGPSWorldSource pgwSource)
                        {
                            // Copies the login from another source of the same class so the
                            // settings screen opens with it filled. The new source itself is
                            // excluded from the search.
                            RadarSource someSrc = App.Current.RadarSourcesManager.Sources.FirstOrDefault(s => s is PocketGPSWorldSource && s != source);

                            if(someSrc != null)
                            {
                                pgwSource.Login = (someSrc as PocketGPSWorldSource).Login;
                            }

                            PocketGPSWorldSettings.Show(pgwSource, true, this, -1, App.Current.RadarSourcesManager, App.Current.DetectionSystem, App.Current.CommSystem);
                        }
                    }
                };
            }

            dialog.Show();
        }

        // Asks whether database priority should be used. On OK the choice goes to the settings and
        // the detection system, and the priority is applied again in the background. Dragging is
        // turned off during that work and afterwards enabled only when priority is on.
        protected void ShowPriorityOption()
        {
            LayoutInflater inflater = LayoutInflater.From(this);
            View view = inflater.Inflate(Resource.Layout.database_priority, null);
            DialogView = view;

            AlertDialog.Builder priorityOption = new AlertDialog.Builder(this);
            priorityOption.SetTitle(Resources.GetString(Resource.String.cap_dbpriority));
            priorityOption.SetView(view);
            priorityOption.SetPositiveButton(Resources.GetString(Resource.String.label_button_ok), async (dlg, ev) =>
            {
                App.Current.Settings.DatabasePriority = DBPriority.Checked;
                App.Current.DetectionSystem.UseDatabasePriority = App.Current.Settings.DatabasePriority;
                // Turning off drag stops a reorder from starting while ApplyDatabasesPriority runs
                // on another thread.
                TouchHelper.EnableMove = false;

                await Task.Run(() => App.Current.DetectionSystem.ApplyDatabasesPriority(true));

                TouchHelper.EnableMove = App.Current.Settings.DatabasePriority;
            });
            priorityOption.SetNegativeButton(Resources.GetString(Resource.String.label_button_cancel), (EventHandler<DialogClickEventArgs>)null);

            DBPriority = view.FindViewById<CheckBox>(Resource.Id.db_prioritize);
            DBPriority.Checked = App.Current.Settings.DatabasePriority;

            AlertDialog dialog = priorityOption.Create();
            dialog.Show();
        }

        // On API 33 and later, access is checked through ReadMediaImages, and both image and video
        // permissions are requested. Older versions use ReadExternalStorage. If access is already
        // granted, the picker opens with code 42 for a new source or 43 for a path change.
        // Otherwise permission is requested, with a retry snackbar if a rationale is due, and
        // OnRequestPermissionsResult continues the flow.
        protected void ShowFilePicker(int requestCode)
        {
            string storagePermission = OperatingSystem.IsAndroidVersionAtLeast(33) ? Android.Manifest.Permission.ReadMediaImages : Android.Manifest.Permission.ReadExternalStorage;
            string[] requestPermission = OperatingSystem.IsAndroidVersionAtLeast(33) ? new[] { Android.Manifest.Permission.ReadMediaImages, Android.Manifest.Permission.ReadMediaVideo } : new[] { Android.Manifest.Permission.ReadExternalStorage };

            if (ContextCompat.CheckSelfPermission(this, storagePermission) == Permission.Granted)
            {
                App.Current.SuppressFloatingWidget();
                FilePicker.PerformFileSearch(requestCode == PERMISSIONS_REQUEST_CODE_NEW ? 42 : 43, "*/*", this);
            }
            else
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, storagePermission))
                {
                    var snackbar = Snackbar.Make(FindViewById<LinearLayout>(Resource.Id.dblist_mainlayout), Resource.String.no_storage_permission, Snackbar.LengthLong);
                    snackbar.SetAction(Resource.String.label_ask_try_again, v =>
                    {
                        ActivityCompat.RequestPermissions(this, requestPermission, requestCode);
                    });

                    snackbar.Show();
                }
                else
                {
                    ActivityCompat.RequestPermissions(this, requestPermission, requestCode);
                }
            }
        }

        // Subscribes to app-wide events and builds the view model, adapter and drag helper around
        // the same Items collection. It then starts the location-based check in the background.
        // Each event subscribed here or on the adapter is removed again in OnDestroy.
        protected override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            App.Current.DetectionSystem.SpeedtrapsChanged += OnSpeedtrapsChanged;
            App.Current.LocationServiceStopped += OnLocationServiceStopped;

            ViewModel = new RadarSourceManagerViewModel()
            {
                DataContext = App.Current.RadarSourcesManager
            };

            RadarsList = FindViewById<RecyclerView>(Resource.Id.dblist_list);

            var listLayout = new LinearLayoutManager(this);
            RadarsList.SetLayoutManager(listLayout);

            Adapter = new RadarSourcesListAdapter(ViewModel, OnRadarSourceChanged, OnCollectionChanged)
            {
                AlertIconFont = App.IconFont
            };

            Adapter.RadarSourceActivation += OnAdapterRadarSourceActivation;
            Adapter.RadarSourceClick += OnAdapterRadarSourceClick;
            Adapter.RadarSourceContextMenu += OnAdapterRadarSourceContextMenu;


            // Dragging rows is allowed only while database priority is on, because only then does
            // list order mean anything to detection.
            TouchHelper = new RecyclerTouchHelper<RadarSourceViewModel>(ViewModel.Items)
            {
                EnableMove = App.Current.Settings.DatabasePriority
            };

            TouchHelper.Reorder += OnListReorder;

            // The drag helper is attached before the adapter is set, and its Reorder event drives
            // OnListReorder.
            var callback = new ItemTouchHelper(TouchHelper); 
            callback.AttachToRecyclerView(RadarsList);

            RadarsList.SetAdapter(Adapter);

            Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
            // The window draws behind the system bars, and ExitEdgeToEdge is applied to the main
            // layout.
            ExitEdgeToEdge(Resource.Id.dblist_mainlayout);

            _ = ExUssrGeocodeCheck();
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Leaving the screen asks the communication system to go idle if it can.
            App.Current.CommSystem.ForceIdleIfPossible();
        }

        protected override void OnDestroy()
        {
            TouchHelper.Reorder -= OnListReorder;
            Adapter.RadarSourceActivation -= OnAdapterRadarSourceActivation;
            Adapter.RadarSourceClick -= OnAdapterRadarSourceClick;
            Adapter.RadarSourceContextMenu -= OnAdapterRadarSourceContextMenu;

            // Detaching the data context lets the view model release the manager; the app-level
            // events are unsubscribed after it.
            ViewModel.DataContext = null;
            App.Current.LocationServiceStopped -= OnLocationServiceStopped;
            App.Current.DetectionSystem.SpeedtrapsChanged -= OnSpeedtrapsChanged;

            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.dblist_menu, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;

                // Both menu entries lead to the same flow: a file picker for a new file source.
                case Resource.Id.menu_dblist_osm:
                case Resource.Id.dblist_add_file:
                    ShowFilePicker(PERMISSIONS_REQUEST_CODE_NEW);
                    return true;

                case Resource.Id.dblist_add_online:
                    // The new source is not added to the manager here. SaveRadarSourceChanges adds
                    // it on OK, because SourceExists is false, and Cancel simply drops it.
                    RadarSource src = new RadarSource()
                    {
                        SourceType = RadarSourceType.Online,
                        DBFormat = RadarSourceFormat.Igo8
                    };

                    ShowOnlineDbProperties(src);
                    return true;

                case Resource.Id.menu_dblist_predefined:
                    // The regional list is shown if either the stored setting or the geocode check
                    // says so.
                    ShowPredefinedDatabases(AppSettings.IsExUSSR || IsExUssrGeocode);
                    return true;

                case Resource.Id.menu_dblist_priority:
                    ShowPriorityOption();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        // Handles picker results. Code 42 builds a new file or zip source from the chosen
        // document. Code 43 moves BeingUpdated to the new location. A cancelled picker or missing
        // data does nothing, so BeingUpdated stays set until the next path change replaces it.
        protected override async void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
            if(resultCode == Result.Ok && data != null)
            {
                if(requestCode == 42)
                {
                    (string fileName, string url) props = FilePicker.GetFileProperties(data, this);

                    if (!String.IsNullOrEmpty(props.url))
                    {
                        FileSourceBase source;

                        // A name ending in .zip, in any case, is treated as an archive, and the
                        // user picks which entry inside it to read.
                        if (props.fileName.EndsWith(".zip", StringComparison.InvariantCultureIgnoreCase))
                        {
                            ZipFileSource zipSrc = new ZipFileSource()
                            {
                                Description = props.fileName,
                                Url = props.url
                            };

                            source = zipSrc;

                            ZipEntryViewModel srcPath = await ZipEntrySelector.Select(this, Resource.Layout.dlg_zip_content, zipSrc);

                            if (srcPath == null)
                            {
                                // Cancelling the entry choice closes the opened archive and adds
                                // nothing.
                                zipSrc.Close();
                                return;
                            }
                            else
                            {
                                source.Name = srcPath.DisplayName;
                                source.Path = srcPath.FullName;
                            }
                        }
                        else
                        {
                            source = new FileSource()
                            {
                                Name = props.fileName,
                                Url = props.url
                            };
                        }

                        // The duplicate check compares the picked URL with existing sources, and
                        // it runs after any zip entry has been chosen.
                        if (App.Current.RadarSourcesManager.CheckDuplicate(source, props.url))
                        {
                            Toast.MakeText(this, Resource.String.dblist_exists, ToastLength.Short).Show();
                            return;
                        }

                        // The format comes from the source name; for a zip this is the chosen
                        // entry's display name, not the archive's.
                        source.SetFormatFromName(source.Name);

                        App.Current.RadarSourcesManager.AddRadarSource(source);
                        App.Current.CommSystem.AddClient(source, App.Context);
                    }
                }
                else if(requestCode == 43)
                {
                    FileSourceBase source = BeingUpdated as FileSourceBase;
                    // Cleared at once so a later picker result cannot apply to this source again.
                    BeingUpdated = null;

                    if (source != null)
                    {
                        // The old speedtraps are removed before the URL changes, so nothing from
                        // the previous file remains once the client reads the new one.
                        await Task.Run(() => App.Current.DetectionSystem.RemoveSpeedtraps(source));

                        source.Url = data.DataString;

                        if (source.SourceType == RadarSourceType.FileStorageZip)
                        {
                            (string fileName, string url) props = FilePicker.GetFileProperties(data, this);
                            // For a zip, the summary is updated with the newly picked file's name,
                            // and the chosen entry path is kept.
                            source.UpdateSummary(source.Name, props.fileName, null);
                        }

                        int added = App.Current.CommSystem.AddClient(source, App.Context);

                        // AddClient returns -2 for a source already being read. Any other negative
                        // value counts as a general failure.
                        if (added == -2)
                        {
                            // Already being read: its row shows the download.
                        }
                        else if (added < 0)
                        {
                            Toast.MakeText(RadarsList.Context, Resource.String.dblist_addsource_failed, ToastLength.Short).Show();
                        }
                    }
                }
            }
        }

        // Continues ShowFilePicker after the permission dialog. The first storage or media
        // permission granted opens the picker. For example, on API 33 with images allowed and
        // video denied, the loop finds images granted and opens it. If none is granted,
        // BeingUpdated is cleared so a pending path change is dropped.
        public override void OnRequestPermissionsResult(int requestCode, string[] permissions,[GeneratedEnum] Permission[] grantResults)
        {
            if (requestCode == PERMISSIONS_REQUEST_CODE_NEW || requestCode == PERMISSIONS_REQUEST_CODE_UPDATE)
            {
                int count = permissions.Length;
                bool granted = false;

                for (int n = 0; n < count; n++)
                {
                    string perm = permissions[n];
                    if (perm == Android.Manifest.Permission.ReadExternalStorage || perm == Android.Manifest.Permission.ReadMediaImages || perm == Android.Manifest.Permission.ReadMediaVideo)
                    {
                        if (grantResults[n] == Permission.Granted)
                        {
                            granted = true;
                            App.Current.SuppressFloatingWidget();
                            FilePicker.PerformFileSearch(requestCode == PERMISSIONS_REQUEST_CODE_NEW ? 42 : 43, "*/*", this);
                            break;
                        }
                    }
                }

                if (!granted)
                {
                    BeingUpdated = null;
                }
            }
        }

        // Row statistics are updated on the UI thread, because the bound rows change as a result.
        private void OnSpeedtrapsChanged(object sender, EventArgs e)
        {
            RunOnUiThread(() =>
            {
                App.Current.RadarSourcesManager.IterateSources(src => src.UpdateStats());
            });
        }

        // Runs after a drag ends. The displayed order of ids is sent to the manager, and then
        // priority is applied again in the background. Drag is disabled until that finishes so the
        // order cannot change during the work.
        private async void OnListReorder(object sender, int e)
        {
            TouchHelper.EnableMove = false;

            await Task.Run(() =>
            {
                Guid[] ids = ViewModel.Items.Select(vm => vm.Id).ToArray();
                App.Current.RadarSourcesManager.ReorderSources(ids);
                App.Current.DetectionSystem.ApplyDatabasesPriority(true);
            });

            TouchHelper.EnableMove = true;
        }

        private void OnRadarSourceChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is RadarSourceViewModel vm)
            {
                // A view model no longer in the list gives -1 and is ignored.
                int pos = ViewModel.Items.IndexOf(vm);

                if (pos >= 0)
                {
                    RunOnUiThread(() =>
                    {
                        Adapter.NotifyItemChanged(pos);
                    });
                }
            }
        }

        // Keeps the adapter and the per-row property subscriptions in step with the view model's
        // collection. Added rows are subscribed before the insert is shown, and removed rows are
        // unsubscribed after the removal is shown. Replace needs no action.
        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    foreach (RadarSourceViewModel vm in e.NewItems)
                    {
                        vm.PropertyChanged += OnRadarSourceChanged;
                    }

                    RunOnUiThread(() =>
                    {
                        Adapter.NotifyItemInserted(e.NewStartingIndex);
                    });
                    break;

                case NotifyCollectionChangedAction.Remove:
                    RunOnUiThread(() =>
                    {
                        Adapter.NotifyItemRemoved(e.OldStartingIndex);
                    });

                    foreach (RadarSourceViewModel vm in e.OldItems)
                    {
                        vm.PropertyChanged -= OnRadarSourceChanged;
                    }
                    break;

                case NotifyCollectionChangedAction.Move:
                    Adapter.NotifyItemMoved(e.OldStartingIndex, e.NewStartingIndex);
                    break;

                case NotifyCollectionChangedAction.Replace:
                    break;
            }
        }

        private void OnAdapterRadarSourceContextMenu(object sender, RadarSourceContextMenuEventArgs e)
        {
            // Stored so the popup's click handler knows which source it acts on.
            Selected = App.Current.RadarSourcesManager.Sources.FirstOrDefault(src => src.Id == e.Id);

            if (Selected != null)
            {
                PopupMenu popup = new PopupMenu(RadarsList.Context, e.View);
                PopupIconicMenuHelper.EnableIcons(popup);

                popup.MenuInflater.Inflate(Resource.Menu.dbentry_popup, popup.Menu);

                // Update is offered only for an online source whose id is among the active
                // clients. Change path is offered only for file and zip sources.
                if (!Selected.OnlineSource || !App.Current.CommSystem.ActiveClientsId.Contains(Selected.Id)) popup.Menu.RemoveItem(Resource.Id.dbentry_update);
                if (!(Selected is FileSource) && !(Selected is ZipFileSource)) popup.Menu.RemoveItem(Resource.Id.dbentry_change_path);

                popup.MenuItemClick += OnPopupMenuItemClick;
                popup.DismissEvent += (s, ev) =>
                {
                    // OnPopupMenuItemClick copies Selected to a local before doing anything else,
                    // and dismissal clears it so a stale source is not used later.
                    Selected = null;
                };

                popup.Show();
            }
        }

        // Carries out the chosen popup command on the source captured from Selected. The
        // dbentry_remove entry clears the source's speedtraps and starts a new client for it, so
        // its data is read again.
        private async void OnPopupMenuItemClick(object sender, PopupMenu.MenuItemClickEventArgs e)
        {
            RadarSource source = Selected;
            Selected = null;

            switch (e.Item.ItemId)
            {
                case Resource.Id.dbentry_remove:
                    if (source != null)
                    {
                        await Task.Run(() => App.Current.DetectionSystem.RemoveSpeedtraps(source));

                        int added;

                        if (source is FileSource || source is ZipFileSource)
                        {
                            added = App.Current.CommSystem.AddClient(source as FileSourceBase, App.Context);
                        }
                        else
                        {
                            added = App.Current.CommSystem.AddClient(source);
                        }

                        if (added == -2)
                        {
                            // Already being read: its row shows the download.
                        }
                        else if (added < 0)
                        {
                            Toast.MakeText(RadarsList.Context, Resource.String.dblist_addsource_failed, ToastLength.Short).Show();
                        }
                    }

                    break;

                case Resource.Id.dbentry_delete:
                    if (source != null)
                    {
                        // A source that is still downloading cannot be deleted; the toast reports
                        // this instead of asking.
                        if (!source.Downloading)
                        {
                            new AlertDialog.Builder(this)
                                .SetTitle(Resources.GetString(Resource.String.dlalist_popup_del_title))
                                .SetMessage(Resources.GetString(Resource.String.dlalist_popup_del_message))
                                .SetPositiveButton(Resources.GetString(Resource.String.label_button_yes), async (dlg, ev) =>
                                {
                                    // Speedtraps are removed in the background before the source
                                    // leaves the manager.
                                    await Task.Run(() => App.Current.DetectionSystem.RemoveSpeedtraps(source));
                                    App.Current.RadarSourcesManager.RemoveRadarSource(source);
                                })
                                .SetNegativeButton(Resources.GetString(Resource.String.label_button_no), (EventHandler<DialogClickEventArgs>)null)
                                .Show();
                        }
                        else
                        {
                            Toast.MakeText(RadarsList.Context, Resource.String.db_read_error, ToastLength.Short).Show();
                        }
                    }

                    break;

                case Resource.Id.dbentry_change_path:
                    if (source != null)
                    {
                        // Set before the permission and picker round trip. It is used by result
                        // code 43 or cleared when permission is denied.
                        BeingUpdated = source;
                        ShowFilePicker(PERMISSIONS_REQUEST_CODE_UPDATE);
                    }
                    break;

                case Resource.Id.dbentry_update:
                    if (source != null)
                    {
                        // The update entry, which appears only for an active client, cancels that
                        // client's communication.
                        App.Current.CommSystem.CancelCommunication(source);
                    }
                    break;

            }
        }

        private void OnAdapterRadarSourceClick(object sender, Guid e)
        {
            // Opens the settings screen that suits the clicked source. That specific source class
            // is tested first, so it gets its own screen even if OnlineSource is also true. A
            // source matching none of the three checks opens nothing.
            RadarSource source = App.Current.RadarSourcesManager.Sources.FirstOrDefault(src => src.Id == e);

            if (source != null)
            {
                if(source is PocketGPSWorldSource pgwSource)
                {
                    PocketGPSWorldSettings.Show(pgwSource, false, this, -1, App.Current.RadarSourcesManager, App.Current.DetectionSystem, App.Current.CommSystem);
                }
                else if (source.OnlineSource)
                {
                    ShowOnlineDbProperties(source);
                }
                else if (source is FileSource || source is ZipFileSource)
                {
                    ShowFileDbProperties(source as FileSourceBase);
                }
            }
        }

        // Applies the row's switch. On, a source never updated (LastUpdated at MinValue) starts a
        // client to fetch data, and any other source loads its stored binary files. Off removes
        // its speedtraps. The toggle is not clickable while this runs, and the list is saved
        // before it is enabled again.
        private async void OnAdapterRadarSourceActivation(object sender, RadarSourceActivationEventArgs e)
        {
            RadarSource source = App.Current.RadarSourcesManager.Sources.FirstOrDefault(src => src.Id == e.Id);

            if (source != null)
            {
                source.Active = e.IsChecked;
                e.Toggle.Clickable = false;

                if (e.IsChecked)
                {
                    if (source.LastUpdated == DateTime.MinValue)
                    {
                        int added = App.Current.CommSystem.AddClient(source);

                        if (added == -2)
                        {
                            // Already being read: its row shows the download.
                        }
                        else if (added < 0)
                        {
                            Toast.MakeText(RadarsList.Context, Resource.String.dblist_addsource_failed, ToastLength.Short).Show();
                        }
                    }
                    else
                    {
                        await Task.Run(() => App.Current.RadarSourcesManager.LoadFromBinaryFiles(source));
                    }
                }
                else
                {
                    await Task.Run(() => App.Current.DetectionSystem.RemoveSpeedtraps(source));
                }

                App.Current.RadarSourcesManager.SaveRadarSourcesList();
                e.Toggle.Clickable = true;
            }
        }

    }
}
