/*
 * Shows the POI types that are not hidden, sorted by code, with the number of known speedtraps of
 * each type, in a RecyclerView. Tapping a row opens POIActivity for that code, and a row is
 * redrawn whenever its type raises PropertyChanged. The row toggle flips the type's Disabled flag,
 * then saves all types and enables or disables that code's speedtraps on a background thread.
 */
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

using AndroidX.RecyclerView.Widget;

using BraveRia.SpeedtrapAlert.POI;

using SpeedtrapAlertAndroid.UIHelpers;

namespace SpeedtrapAlertAndroid.Activities;

[Activity(Label = "@string/poitypes_title", Exported = true, Name = "com.braveria.speedtrapalert.POITypesActivity")]
[IntentFilter(new string[] { "com.braveria.speedtraps.settings.poitypes" }, Categories = new string[] { "android.intent.category.DEFAULT" })]
public class POITypesActivity : BaseActivity
{
    const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_poitypes;

    RecyclerView POITypesList;
    POITypesListAdapter Adapter;
    List<POIType> POITypes;
    Dictionary<int, int> GroupedPOITypes;

    protected override int LayoutResource { get { return RES_ID_LAYOUT_ACTIVITY; } }

    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        App.Current.LocationServiceStopped += OnLocationServiceStopped;

        // The list holds the manager's own POIType objects, not copies, so property changes made
        // elsewhere on them reach these rows.
        POITypes = App.Current.AlertsManager.POITypes.OrderBy(p => p.Key).Select(p => p.Value).Where(p => !p.Hidden).ToList();
        POITypes.ForEach(pt => pt.PropertyChanged += OnPropertyChanged);

        // Types with no speedtraps get no entry in this dictionary.
        var grouped = App.Current.DetectionSystem.Speedtraps.GroupBy(st => st.SpeedtrapType).Select(grp => new { Code = grp.Key, Number = grp.Count() });
        GroupedPOITypes = grouped.ToDictionary(g => g.Code, g => g.Number);

        POITypesList = FindViewById<RecyclerView>(Resource.Id.activity_poitype_list);
        var poiTypesListLayoutManager = new LinearLayoutManager(this);
        POITypesList.SetLayoutManager(poiTypesListLayoutManager);
        Adapter = new POITypesListAdapter(POITypes, GroupedPOITypes, App.Current.GraphicSystem.SpeedtrapMarkerIcons);
        Adapter.POITypeClick += OnPOITypeClick;
        Adapter.POITypeActivation += OnPOITypeActivation;
        POITypesList.SetAdapter(Adapter);

        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
        ExitEdgeToEdge(Resource.Id.layout_activity_container);
    }

    protected override void OnDestroy()
    {
        App.Current.LocationServiceStopped -= OnLocationServiceStopped;

        // The POIType objects stay in the alerts manager after this activity ends, so their
        // handlers must be removed here.
        POITypes.ForEach(pt => pt.PropertyChanged -= OnPropertyChanged);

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

    void OnPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // A sender that is not in the list, such as a hidden type, is ignored.
        var idx = POITypes.IndexOf(sender as POIType);
        if (idx >= 0)
            Adapter.NotifyItemChanged(idx);
    }

    void OnPOITypeClick(object sender, int e)
    {
        var intent = new Intent(this, typeof(POIActivity));
        intent.PutExtra("CODE", e);
        StartActivity(intent);
    }

    async void OnPOITypeActivation(object sender, POITypeActivationEventArgs e)
    {
        // The toggle stays unclickable until the background work ends, so two saves for one row
        // never overlap.
        e.Toggle.Clickable = false;
        var poi = POITypes.FirstOrDefault(pt => pt.Code == e.Code);
        if (poi is not null)
        {
            // Disabled is set before the background task, so SavePOITypes stores the new state.
            poi.Disabled = !e.IsChecked;
            if (e.IsChecked)
                await Task.Run(() =>
                {
                    App.Current.AlertsManager.SavePOITypes();
                    App.Current.DetectionSystem.EnableSpeedtraps(e.Code);
                });
            else
                await Task.Run(() =>
                {
                    App.Current.AlertsManager.SavePOITypes();
                    App.Current.DetectionSystem.DisableSpeedtraps(e.Code);
                });
        }
        e.Toggle.Clickable = true;
    }
}
