/*
 * Edits one POI type chosen by the "CODE" intent extra. OnCreate looks the type up in the alerts
 * manager and fills the name field, icon preview, background color and two checkboxes from a copy
 * of it. Name edits and the icon and color pickers change only that copy and raise a
 * pending-changes counter. Back and the toolbar home button ask for confirmation only when that
 * counter is above zero. Saving writes the form into the copy, copies it onto the stored type,
 * persists all types and refreshes speedtrap markers when the icon, color or hide flag changed;
 * cancelling just finishes and drops the copy.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Text;
using AndroidX.AppCompat.Widget;
using AndroidX.AppCompat.App;

using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.Activities;

[Activity]
public class POIActivity : BaseActivity
{
    const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_poi;

    /// <summary>
    /// Working copy of the edited type, made in OnCreate. It stays null when the code is not found,
    /// so every edit path checks for null before touching it.
    /// </summary>
    POIType _POI;

    /// <summary>
    /// Counts edits since opening. It is only compared with zero, to decide whether leaving needs a
    /// confirmation dialog.
    /// </summary>
    int _PendingChanges = 0;

    LinearLayout Container;
    Google.Android.Material.TextField.TextInputLayout NameLayout;
    EditText Name;
    FrameLayout IconFrame;
    ImageView Icon;
    CheckBox Realtime;
    CheckBox HideOnMap;

    protected override int LayoutResource { get { return RES_ID_LAYOUT_ACTIVITY; } }

    protected void FinishAndCancel()
    {
        Finish();
    }

    /// <summary>
    /// The form is read here, not earlier, so name and checkbox values are taken as they are at
    /// save time. If the type is no longer in the manager, nothing is stored and the activity just
    /// finishes.
    /// </summary>
    protected void FinishAndSave(POIType poi)
    {
        if (poi is not null)
        {
            poi.Name = Name.Text;
            poi.HideOnMap = HideOnMap.Checked;
            // A disabled Realtime box means the type is locked, so the stored AllowedAsRealtime
            // value is kept instead of the box state.
            if (Realtime.Enabled)
                poi.AllowedAsRealtime = Realtime.Checked;

            if (App.Current.AlertsManager.POITypes.TryGetValue(poi.Code, out POIType prev))
            {
                // Both differences must be computed before CopyFrom, because afterwards prev and
                // poi hold the same values.
                var iconChanged = prev.IconIndex != poi.IconIndex || prev.ColorArgb != poi.ColorArgb;
                var hideChanged = prev.HideOnMap != poi.HideOnMap;
                if (hideChanged)
                {
                    // Speedtraps carry their own hide flag, so it is pushed onto each speedtrap of
                    // this type before the marker refresh below.
                    App.Current.DetectionSystem.IterateSpeedtraps(sp =>
                    {
                        if (sp.SpeedtrapType == poi.Code)
                        {
                            sp.HideOnMap = poi.HideOnMap;
                        }
                        return true;
                    });
                }
                prev.CopyFrom(poi);
                App.Current.AlertsManager.SavePOITypes();

                if (iconChanged)
                {
                    // Registers the pictogram for the new icon index and color before any refresh
                    // needs to draw it.
                    App.Current.GraphicSystem.AddSpeedtrapPictogram(prev.IconIndex);
                    // A forced update runs only when an enabled speedtrap of this type without an
                    // alert exists, or when the hide flag changed.
                    if (App.Current.DetectionSystem.Speedtraps.FirstOrDefault(sp => sp.Alert == null && sp.SpeedtrapType == prev.Code && sp.Status == SpeedtrapStatus.Enabled) is not null || hideChanged)
                        App.Current.DetectionSystem.ForceSpeedtrapsUpdate();
                }
                else if (hideChanged)
                {
                    App.Current.DetectionSystem.ForceSpeedtrapsUpdate();
                }
            }
        }
        Finish();
    }

    /// <summary>
    /// Save repeats the empty-name check of the menu action. Back has a null listener, so the
    /// dialog only closes and editing goes on. Cancel discards the copy.
    /// </summary>
    protected void ConfirmPendingChanges(bool onBackPressed)
    {
        new AndroidX.AppCompat.App.AlertDialog.Builder(this)
            .SetTitle(Resources.GetString(Resource.String.save_changes_title))
            .SetMessage(Resources.GetString(Resource.String.save_changes_message))
            .SetPositiveButton(Resources.GetString(Resource.String.activity_button_save), (sender, e) =>
            {
                if (string.IsNullOrWhiteSpace(Name.Text))
                    Toast.MakeText(this, Resource.String.activity_poi_et_name_empty, ToastLength.Short).Show();
                else
                    FinishAndSave(_POI);
            })
            .SetNeutralButton(Resources.GetString(Resource.String.activity_button_back), (IDialogInterfaceOnClickListener)null)
            .SetNegativeButton(Resources.GetString(Resource.String.activity_button_cancel), (sender, e) =>
            {
                FinishAndCancel();
            })
            .Show();
    }

    /// <summary>
    /// Offers every marker icon whose key is above zero. The chosen key becomes IconIndex and is
    /// shown at once in the preview.
    /// </summary>
    protected void SelectIcon()
    {
        if (_POI is null)
            return;
        var items = new List<SpeedtrapAlertAndroid.Graphics.IconListItem>();
        foreach (var item in App.Current.GraphicSystem.SpeedtrapMarkerIcons)
            if (item.Key > 0)
                items.Add(new SpeedtrapAlertAndroid.Graphics.IconListItem() { Icon = item.Value, Key = item.Key });

        var picker = new SpeedtrapAlertAndroid.UIHelpers.IconPicker(items, _POI.IconIndex, this,
                                            Resource.Layout.popup_barebone_list,
                                            Resource.Id.popup_barebone_listview,
                                            _POI is not null ? _POI.ColorArgb : (uint)0xd0d50000,
                                            App.Context.GetString(Resource.String.activity_poi_change_icon_title),
                                            App.Context.GetString(Resource.String.activity_button_back),
                                            (s, key) =>
        {
            if (_POI is not null)
            {
                _PendingChanges++;
                _POI.IconIndex = key;
                Icon.SetImageBitmap(App.Current.GraphicSystem.SpeedtrapMarkerIcons[key]);
            }
        });
        picker.Show();
    }

    /// <summary>
    /// The chosen ARGB value is split into channels so the rounded icon background can be recolored
    /// without rebuilding it.
    /// </summary>
    protected void SelectColor()
    {
        if (_POI is null)
            return;
        var picker = new SpeedtrapAlertAndroid.UIHelpers.ColorPicker(
            ArgbPalettes.OnlyMaterialDarks(208, false),
            _POI.ColorArgb,
            this,
            Resource.Layout.popup_poi_color,
            Resource.Id.popup_poi_color_listview,
            App.Context.GetString(Resource.String.activity_poi_change_color_title),
            App.Context.GetString(Resource.String.activity_button_back),
            (s, argb) =>
            {
                if (_POI is not null)
                {
                    _PendingChanges++;
                    _POI.ColorArgb = argb;
                    (IconFrame.Background as Android.Graphics.Drawables.GradientDrawable).SetColor(Android.Graphics.Color.Argb(
                        (int)ArgbHelper.Alpha(argb),
                        (int)ArgbHelper.Red(argb),
                        (int)ArgbHelper.Green(argb),
                        (int)ArgbHelper.Blue(argb)));
                }
            });
        picker.Show();
    }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_toolbar_close);
        SupportActionBar.Title = "";

        Container = FindViewById<LinearLayout>(Resource.Id.layout_activity_container);
        Name = FindViewById<EditText>(Resource.Id.activity_poi_et_name);
        NameLayout = FindViewById<Google.Android.Material.TextField.TextInputLayout>(Resource.Id.activity_poi_til_name);
        IconFrame = FindViewById<FrameLayout>(Resource.Id.activity_poi_icon_container);
        Icon = FindViewById<ImageView>(Resource.Id.activity_poi_icon);
        Realtime = FindViewById<CheckBox>(Resource.Id.activity_poi_realtime);
        HideOnMap = FindViewById<CheckBox>(Resource.Id.activity_poi_hidemap);

        // A missing extra yields -1, which is then looked up like any other code.
        if (App.Current.AlertsManager.POITypes.TryGetValue(Intent.GetIntExtra("CODE", -1), out POIType poi))
        {
            // Edits go to a copy so the stored type stays unchanged until FinishAndSave.
            _POI = new POIType(poi);

            Name.Text = _POI.Name;
            NameLayout.HintAnimationEnabled = true;

            (IconFrame.Background as Android.Graphics.Drawables.GradientDrawable).SetColor(Android.Graphics.Color.Argb(
                (int)ArgbHelper.Alpha(_POI.ColorArgb),
                (int)ArgbHelper.Red(_POI.ColorArgb),
                (int)ArgbHelper.Green(_POI.ColorArgb),
                (int)ArgbHelper.Blue(_POI.ColorArgb)));
            Icon.SetImageBitmap(App.Current.GraphicSystem.SpeedtrapMarkerIcons[_POI.IconIndex]);

            Realtime.Checked = _POI.AllowedAsRealtime;
            // Realtime is locked for code -2 or when bit 16 or bit 32 of Parameters is set.
            Realtime.Enabled = _POI.Code != -2 && (_POI.Parameters & 48u) == 0u;

            HideOnMap.Checked = _POI.HideOnMap;
        }

        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
        ExitEdgeToEdge(Resource.Id.layout_activity_container);

        // Handlers are attached after the fields are filled, so setting Name.Text above does not
        // count as a pending change.
        Name.EditorAction += OnEditorAction;
        Name.TextChanged += OnNameChanged;
        IconFrame.Click += OnChangeIcon;

        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    protected override void OnDestroy()
    {
        // Unsubscribes so that App.Current no longer holds a reference to this finished activity.
        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
        base.OnDestroy();
    }

    public override bool OnCreateOptionsMenu(IMenu menu)
    {
        MenuInflater.Inflate(Resource.Menu.menu_activity_poi, menu);

        if (_POI is not null)
        {
            // Negative codes and types that already have an alert cannot start a new alert from
            // this menu.
            if (_POI.Code <= -1
                || App.Current.AlertsManager.Alerts.Any(a => a.AppliedToCode(_POI.Code)))
                menu.FindItem(Resource.Id.menu_poi_alert)?.SetEnabled(false);
        }

        return base.OnCreateOptionsMenu(menu);
    }


    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        switch (item.ItemId)
        {
            case Android.Resource.Id.Home:
                // The toolbar close button behaves exactly like the back button.
                if (_PendingChanges > 0)
                {
                    ConfirmPendingChanges(true);
                }
                else
                {
                    FinishAndCancel();
                }
                return true;
            case Resource.Id.menu_poi_save:
                // Saving is allowed even with no pending changes, but never with a blank or
                // whitespace-only name.
                if (string.IsNullOrWhiteSpace(Name.Text))
                {
                    Toast.MakeText(this, Resource.String.activity_poi_et_name_empty, ToastLength.Short).Show();
                }
                else
                {
                    FinishAndSave(_POI);
                }
                return true;
            case Resource.Id.menu_poi_alert:
                if (_POI is not null)
                {
                    // The alert check is repeated at click time, because the menu's enabled state
                    // was fixed when it was built.
                    var alert = App.Current.AlertsManager.Alerts.FirstOrDefault(a => a.AppliedToCode(_POI.Code));
                    if (alert is null)
                    {
                        var intent = new Intent(this, typeof(AlertActivity));
                        intent.PutExtra("CODE", _POI.Code);
                        StartActivityForResult(intent, (int)ActivitiesRequestCode.Alerts);
                    }
                    else
                    {
                        string message = string.Format(GetString(Resource.String.poi_alert_exists), alert.Name);
                        Toast.MakeText(this, message, ToastLength.Short).Show();
                    }

                }
                return true;
            default:
                return base.OnOptionsItemSelected(item);
        }
    }

    public override void OnBackPressed()
    {
        if (_PendingChanges > 0)
        {
            ConfirmPendingChanges(true);
        }
        else
        {
            FinishAndCancel();
        }
    }


    void OnEditorAction(object sender, TextView.EditorActionEventArgs e)
    {
        // Only the Done action clears focus and hides the keyboard; other editor actions are
        // ignored.
        if (e.ActionId == Android.Views.InputMethods.ImeAction.Done)
        {
            (sender as EditText).ClearFocus();
            var inputManager = (Android.Views.InputMethods.InputMethodManager)GetSystemService(Context.InputMethodService);
            inputManager.HideSoftInputFromWindow(Container.WindowToken, Android.Views.InputMethods.HideSoftInputFlags.NotAlways);
        }
    }

    void OnNameChanged(object sender, Android.Text.TextChangedEventArgs e)
    {
        _PendingChanges++;
    }

    void OnChangeIcon(object sender, EventArgs e)
    {
        var menu = new AndroidX.AppCompat.Widget.PopupMenu(this, IconFrame);
        menu.MenuInflater.Inflate(Resource.Menu.menu_activity_poi_icon, menu.Menu);
        // Types with negative codes can change only their color, not their icon.
        if (_POI is not null && _POI.Code <= -1)
        {
            menu.Menu.FindItem(Resource.Id.menu_poi_selecticon)?.SetEnabled(false);
        }
        menu.MenuItemClick += OnChangeIconMenuItemClick;
        menu.Show();
    }

    void OnChangeIconMenuItemClick(object sender, AndroidX.AppCompat.Widget.PopupMenu.MenuItemClickEventArgs e)
    {
        switch (e.Item.ItemId)
        {
            case Resource.Id.menu_poi_selecticon:
                SelectIcon();
                break;
            case Resource.Id.menu_poi_selectcolor:
                SelectColor();
                break;
        }
    }
}
