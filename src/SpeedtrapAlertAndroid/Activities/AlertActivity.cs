using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Makes the alert profile of a POI type that has none (extra "CODE"): its name is edited here, the
/// other values are the defaults of a new alert.
/// </summary>
[Activity]
public class AlertActivity : BaseActivity
{
    POIType _POI;

    EditText Name;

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
                        App.Current.AlertsManager.AddAlert(new Alert(_POI.Code, Name.Text, App.Current.RegionSystem.Units));
                        App.Current.AlertsManager.SaveAlertsList();
                        // The speedtraps of the type take their new alert.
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
