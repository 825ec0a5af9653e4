/*
 * Shows live tracking and web status on one screen and lets the user share it as text. OnCreate
 * finds the text views and creates two view models over the app's tracking and communication
 * systems. It subscribes to their PropertyChanged events, and each handler copies the changed
 * formatted value into its view, showing "--" when the value is empty. OnDestroy removes all three
 * subscriptions and clears both data contexts. The share menu item builds a text snapshot from the
 * same view-model values and hands it to a send chooser.
 */
using System;
using System.ComponentModel;
using System.Runtime;

using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Runtime;
using Android.Locations;
using Android.Media;

using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.ViewModel;

using SpeedtrapAlertAndroid.ViewModel;

namespace SpeedtrapAlertAndroid.Activities;

[Activity(Label = "@string/status_title")]
public class StatusActivity : BaseActivity
{
    private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.Status;
    /// <summary>
    /// Shown in a view or in the shared text when a formatted value is null or empty.
    /// </summary>
    private const string NO_VALUE = "--";

    private TextView Events;
    private TextView Accuracy;
    private TextView Longitude;
    private TextView Latitude;
    private TextView Speed;
    private TextView Heading;
    private TextView Distance;
    private TextView Started;
    private TextView WebStats;

    /// <summary>
    /// Created in OnCreate and released in OnDestroy; the change handlers and ShareStatus read
    /// them.
    /// </summary>
    private CommSystemViewModel CommSysViewModel;
    private TrackingSystemViewModel TrackingSysViewModel;

    protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

    /// <summary>
    /// Fills the status_message resource with these values in order: current time, event count,
    /// accuracy, longitude, latitude, speed, heading, distance, web status and start time. The
    /// resource's placeholders must follow that order. Empty values become "--", except distance
    /// and web status, which are passed as they are. The text is sent as plain text through a
    /// chooser titled with the menu_share string.
    /// </summary>
    private void ShareStatus(TrackingSystemViewModel vm, CommSystemViewModel csvm)
    {
        var text = Resources!.GetString(Resource.String.status_message);

        text = string.Format(text!, 
            DateTime.Now, vm.GeolocatorEvents,
            string.IsNullOrEmpty(vm.AccuracyFullyFormatted) ? NO_VALUE : vm.AccuracyFullyFormatted,
            string.IsNullOrEmpty(vm.LongitudeFormatted) ? NO_VALUE : vm.LongitudeFormatted,
            string.IsNullOrEmpty(vm.LatitudeFormatted) ? NO_VALUE : vm.LatitudeFormatted,
            string.IsNullOrEmpty(vm.SpeedFullyFormatted) ? NO_VALUE : vm.SpeedFullyFormatted,
            string.IsNullOrEmpty(vm.HeadingFormatted) ? NO_VALUE : vm.HeadingFormatted + (vm.HeadingCorrection != 0 ? "*" : ""),
            vm.TotalDistanceFullyFormatted + " / ∆d = " + vm.DistanceDeltaFormatted,
            csvm.StatusFormatted, 
            string.IsNullOrEmpty(vm.StartTimeFormatted) ? NO_VALUE : vm.StartTimeFormatted
        );

        var intent = new Intent();
        intent.SetAction(Intent.ActionSend);
        intent.PutExtra(Intent.ExtraText, text);
        intent.SetType("text/plain");
        StartActivity(Intent.CreateChooser(intent, Resources.GetString(Resource.String.menu_share)));
    }

    protected override void OnCreate(Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // find views
        Events = FindViewById<TextView>(Resource.Id.events)!;
        Accuracy = FindViewById<TextView>(Resource.Id.accuracy)!;
        Longitude = FindViewById<TextView>(Resource.Id.longitude)!;
        Latitude = FindViewById<TextView>(Resource.Id.latitude)!;
        Speed = FindViewById<TextView>(Resource.Id.speed)!;
        Heading = FindViewById<TextView>(Resource.Id.heading)!;
        Distance = FindViewById<TextView>(Resource.Id.distance)!;
        Started = FindViewById<TextView>(Resource.Id.started)!;
        WebStats = FindViewById<TextView>(Resource.Id.web_stats)!;

        // display activity edge-to-edge
        Window!.AddFlags(WindowManagerFlags.LayoutNoLimits);
        ExitEdgeToEdge(Resource.Id.activity_root);

        // RegionSystem is set in the initializer, before DataContext, so it is already in place
        // when the context is assigned.
        TrackingSysViewModel = new TrackingSystemViewModel { RegionSystem = App.Current!.RegionSystem! };
        // Handlers are attached before the contexts are assigned, so no change notification from
        // the assignment onward is missed.
        TrackingSysViewModel.PropertyChanged += TrackingSysViewModel_PropertyChanged;
        TrackingSysViewModel.DataContext = App.Current.TrackingSystem;

        CommSysViewModel = new CommSystemViewModel(GetString(Resource.String.web_status_default)!);
        CommSysViewModel.PropertyChanged += CommSysViewModel_PropertyChanged;
        CommSysViewModel.DataContext = App.Current.CommSystem;

        // Unsubscribed in OnDestroy, so the long-lived App.Current no longer holds a delegate to
        // this activity.
        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }
    
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Detaching the handlers and setting DataContext to null undoes the OnCreate wiring
        // between the app-wide systems and this screen.
        TrackingSysViewModel.PropertyChanged -= TrackingSysViewModel_PropertyChanged;
        TrackingSysViewModel.DataContext = null;

        CommSysViewModel.PropertyChanged -= CommSysViewModel_PropertyChanged;
        CommSysViewModel.DataContext = null;

        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
    }

    public override bool OnCreateOptionsMenu(IMenu? menu)
    {
        MenuInflater!.Inflate(Resource.Menu.status, menu);
        return base.OnCreateOptionsMenu(menu);
    }

    /// <summary>
    /// Home closes the screen, share_menu sends the current snapshot, and any other item goes to
    /// the base class.
    /// </summary>
    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        switch (item.ItemId)
        {
            case Android.Resource.Id.Home:
                Finish();
                return true;
            case Resource.Id.share_menu:
                ShareStatus(TrackingSysViewModel, CommSysViewModel);
                return true;
            default:
                return base.OnOptionsItemSelected(item);
        }
    }

    private void CommSysViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only StatusFormatted is shown, and it is shown as it is, with no "--" fallback; other
        // property names are ignored.
        if (e.PropertyName == nameof(CommSystemViewModel.StatusFormatted))
        {
            WebStats!.Text = CommSysViewModel.StatusFormatted;
        }
    }

    /// <summary>
    /// Maps each changed property name to its view; names not listed here leave the screen
    /// unchanged.
    /// </summary>
    private void TrackingSysViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        var viewModel = TrackingSysViewModel;

        switch (e.PropertyName)
        {
            case nameof(TrackingSystemViewModel.GeolocatorEvents):
                Events!.Text = viewModel.GeolocatorEvents.ToString();
                break;

            case nameof(TrackingSystemViewModel.LongitudeFormatted):
                Longitude!.Text = string.IsNullOrEmpty(viewModel.LongitudeFormatted) ? NO_VALUE : viewModel.LongitudeFormatted;
                break;

            case nameof(TrackingSystemViewModel.LatitudeFormatted):
                Latitude!.Text = string.IsNullOrEmpty(viewModel.LatitudeFormatted) ? NO_VALUE : viewModel.LatitudeFormatted;
                break;

            case nameof(TrackingSystemViewModel.AccuracyFullyFormatted):
                Accuracy!.Text = string.IsNullOrEmpty(viewModel.AccuracyFullyFormatted) ? NO_VALUE : viewModel.AccuracyFullyFormatted;
                break;

            case nameof(TrackingSystemViewModel.SpeedFullyFormatted):
                Speed!.Text = string.IsNullOrEmpty(viewModel.SpeedFullyFormatted) ? NO_VALUE : viewModel.SpeedFullyFormatted;
                break;

            case nameof(TrackingSystemViewModel.HeadingFormatted):
                // An asterisk after the heading marks a nonzero HeadingCorrection, the same as in
                // the shared text.
                Heading!.Text = string.IsNullOrEmpty(viewModel.HeadingFormatted) ? NO_VALUE : viewModel.HeadingFormatted + (viewModel.HeadingCorrection != 0 ? "*" : "");
                break;

            // A change to either the total or the delta rebuilds the whole line: the total, then "
            // / ∆d = ", then DistanceDeltaFormatted.
            case nameof(TrackingSystemViewModel.TotalDistanceFullyFormatted):
            case nameof(TrackingSystemViewModel.DistanceDeltaFullyFormatted):
                Distance!.Text = viewModel.TotalDistanceFullyFormatted + " / ∆d = " + viewModel.DistanceDeltaFormatted;
                break;

            case nameof(TrackingSystemViewModel.StartTimeFormatted):
                Started!.Text = string.IsNullOrEmpty(viewModel.StartTimeFormatted) ? NO_VALUE : viewModel.StartTimeFormatted;
                break;
        }
    }
}
