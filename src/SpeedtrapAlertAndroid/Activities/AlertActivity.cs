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
/// Makes the alert profile of a POI type that has none (extra "CODE"): its name and the POI types it
/// applies to are edited here, the other values are the defaults of a new alert.
/// </summary>
[Activity]
public class AlertActivity : BaseActivity
{
    POIType _POI;

    EditText Name;
    RecyclerView POITypesList;
    POITypesSelectorAdapter Adapter;

    protected override int LayoutResource { get { return Resource.Layout.activity_alert; } }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_toolbar_close);
        SupportActionBar.Title = "";

        Name = FindViewById<EditText>(Resource.Id.activity_alert_et_name);

        // A missing or unknown code leaves nothing to make; the save item then only closes the screen.
        if (App.Current.AlertsManager.POITypes.TryGetValue(Intent.GetIntExtra("CODE", -1), out _POI))
        {
            Name.Text = _POI.Name;
        }

        // The types POITypesActivity lists, without negative codes, which never get an alert; the
        // codes of other alerts cannot be chosen.
        var types = App.Current.AlertsManager.POITypes.OrderBy(p => p.Key).Select(p => p.Value).Where(p => !p.Hidden && p.Code > -1).ToList();
        var taken = App.Current.AlertsManager.Alerts.Where(a => a.Codes is not null).SelectMany(a => a.Codes);
        POITypesList = FindViewById<RecyclerView>(Resource.Id.activity_alert_poitypes);
        POITypesList.SetLayoutManager(new LinearLayoutManager(this));
        Adapter = new POITypesSelectorAdapter(types, App.Current.GraphicSystem.SpeedtrapMarkerIcons, _POI is not null ? [_POI.Code] : [], taken);
        POITypesList.SetAdapter(Adapter);

        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    protected override void OnDestroy()
    {
        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
        base.OnDestroy();
    }

    public override bool OnCreateOptionsMenu(IMenu menu)
    {
        MenuInflater.Inflate(Resource.Menu.menu_activity_alert, menu);
        return base.OnCreateOptionsMenu(menu);
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        switch (item.ItemId)
        {
            case Android.Resource.Id.Home:
                Finish();
                return true;
            case Resource.Id.menu_alert_save:
                if (string.IsNullOrWhiteSpace(Name.Text))
                {
                    Toast.MakeText(this, Resource.String.activity_poi_et_name_empty, ToastLength.Short).Show();
                }
                else
                {
                    if (_POI is not null)
                    {
                        // The alert's look wins over the type's on the map, so it takes the type's own.
                        App.Current.AlertsManager.AddAlert(new Alert(_POI.Code, Name.Text, App.Current.RegionSystem.Units) { Codes = Adapter.Selection.ToArray(), IconIndex = _POI.IconIndex, ColorArgb = _POI.ColorArgb });
                        App.Current.AlertsManager.SaveAlertsList();
                        // The speedtraps of the chosen types take their new alert.
                        App.Current.DetectionSystem.ForceSpeedtrapsUpdate();
                        SetResult(Result.Ok);
                    }

                    Finish();
                }
                return true;
            default:
                return base.OnOptionsItemSelected(item);
        }
    }
}
