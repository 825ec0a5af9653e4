using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using AndroidX.RecyclerView.Widget;

using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.POI;

using SpeedtrapAlertAndroid.UIHelpers;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Creates an alert for the POI type whose code comes in the extra "CODE": the user names it and
/// picks the POI types it applies to. Started by POIActivity for ActivitiesRequestCode.Alerts; the
/// result is Ok once the alert is saved.
/// </summary>
[Activity]
public class AlertActivity : BaseActivity
{
    const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_alert;

    Alert _Alert;

    EditText Name;
    RecyclerView POITypesList;
    POITypesSelectorAdapter Adapter;

    protected override int LayoutResource { get { return RES_ID_LAYOUT_ACTIVITY; } }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        var manager = App.Current.AlertsManager;
        var code = Intent.GetIntExtra("CODE", -1);
        _Alert = new Alert(code, null, manager.RegionSystem.Units);
        // The alert's look wins over the type's on the map, so it starts with the type's own.
        if (manager.POITypes.TryGetValue(code, out POIType poi))
        {
            _Alert.Name = poi.Name;
            _Alert.IconIndex = poi.IconIndex;
            _Alert.ColorArgb = poi.ColorArgb;
        }

        Name = FindViewById<EditText>(Resource.Id.activity_alert_et_name);
        Name.Text = _Alert.Name;

        // The same types as POITypesActivity lists, without negative codes, which never get an
        // alert; codes another alert applies to cannot be chosen.
        var types = manager.POITypes.OrderBy(p => p.Key).Select(p => p.Value).Where(p => !p.Hidden && p.Code > -1).ToList();
        var taken = manager.Alerts.Where(a => a.Codes is not null).SelectMany(a => a.Codes);
        POITypesList = FindViewById<RecyclerView>(Resource.Id.activity_alert_poitypes);
        POITypesList.SetLayoutManager(new LinearLayoutManager(this));
        Adapter = new POITypesSelectorAdapter(types, App.Current.GraphicSystem.SpeedtrapMarkerIcons, _Alert.Codes, taken);
        POITypesList.SetAdapter(Adapter);

        FindViewById<Button>(Resource.Id.activity_alert_save).Click += OnSave;

        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
        ExitEdgeToEdge(Resource.Id.layout_activity_container);

        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    protected override void OnDestroy()
    {
        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
        base.OnDestroy();
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        if (item.ItemId == Android.Resource.Id.Home)
        {
            Finish();
            return true;
        }
        else
            return base.OnOptionsItemSelected(item);
    }

    void OnSave(object sender, EventArgs e)
    {
        if (string.IsNullOrWhiteSpace(Name.Text))
        {
            Toast.MakeText(this, Resource.String.activity_poi_et_name_empty, ToastLength.Short).Show();
            return;
        }

        _Alert.Name = Name.Text;
        _Alert.Codes = Adapter.Selection.ToArray();
        App.Current.AlertsManager.AddAlert(_Alert);
        App.Current.AlertsManager.SaveAlertsList();
        // The speedtraps of the chosen types take the new alert.
        App.Current.DetectionSystem.ForceSpeedtrapsUpdate();

        SetResult(Result.Ok);
        Finish();
    }
}
