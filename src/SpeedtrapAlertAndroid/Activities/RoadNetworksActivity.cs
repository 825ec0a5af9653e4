using System.Collections.Specialized;
using System.ComponentModel;
using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using BraveRia.SpeedtrapAlert.ViewModel;
using SpeedtrapAlertAndroid.UIHelpers;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;
using PopupMenu = AndroidX.AppCompat.Widget.PopupMenu;

namespace SpeedtrapAlertAndroid.Activities
{
    /// <summary>
    /// Exported with an intent filter so the road network screen can be opened by its action string
    /// from outside the app's own navigation.
    /// </summary>
    [Activity(
        Label = "@string/rn_title",
        Name = "com.braveria.speedtrapalert.RoadNetworksActivity",
        Exported = true)]
    [IntentFilter(actions: new[] { "com.braveria.speedtraps.settings.roadnetworks" },
        Categories = new[] { Android.Content.Intent.CategoryDefault })]
    public class RoadNetworksActivity : BaseActivity
    {
        private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_road_networks;
        private const string NO_VALUE = "--";

        private RecyclerView RoadNetworksList;
        private RoadNetworkManagerViewModel ViewModel;
        private RoadNetworkFileListAdapter Adapter;
        private RoadNetworkPicker Picker;
        private RoadNetwork.RoadNetworkFile Selected;
        private bool RepeatPickerRequest;

        protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

        // Downloads start right away on Wi-Fi; on any other connection the user must confirm
        // first, and declining starts nothing.
        protected void ConfirmWiFiAndLoad(RoadNetwork.RoadNetworkFile file, bool update)
        {
            if (App.WiFiConnected())
                _ = LoadRoadNetwork(file, update);
            else
                new AlertDialog.Builder(this)
                    .SetTitle(Resources.GetString(Resource.String.menu_roadnetworks_name))
                    .SetMessage(Resources.GetString(Resource.String.rn_wifi_alert))
                    .SetPositiveButton(Resources.GetString(Resource.String.ask_dialog_yes),
                        (dlg, ev) => { _ = LoadRoadNetwork(file, update); })
                    .SetNegativeButton(Resources.GetString(Resource.String.ask_dialog_no), static (s, e) => { })
                    .Show();
        }

        // An update removes the network from detection before it is downloaded again, while a new
        // download goes through a copy of the picker entry. Both are fire-and-forget from the
        // caller, so errors only surface as toasts or through the communication system.
        protected async Task LoadRoadNetwork(RoadNetwork.RoadNetworkFile file, bool update)
        {
            var clients = App.Current.CommSystem.ActiveClientTypes;
            // If a DownloadOSM client is already running, the new download shows progress only
            // when none is specified, which keeps a second spinner from opening over the first.
            var progress = clients.Any(t => t == CommunicationClientType.DownloadOSM) ?
                ShowCommunicationProgress.ProgressBarWhenUnspecified : ShowCommunicationProgress.Always;

            if (update)
            {
                // The old data must leave the detection system before the same file object is
                // queued for re-download, otherwise stale roads would still raise warnings during
                // the update.
                await Task.Run(() => App.Current.DetectionSystem.RemoveRoadNetworks(file.Id));
                file.UseZip = true;
                file.ShowProgress = progress;
                file.Update = true;
                int result = App.Current.CommSystem.AddClient(file);
                // AddClient returns -2 when another download blocks this one; any other negative
                // value counts as a general error.
                if (result == -2)
                    Toast.MakeText(this, Resource.String.communication_results_AnotherDownload, ToastLength.Short).Show();
                else if (result < 0)
                    Toast.MakeText(this, Resource.String.communication_results_Error, ToastLength.Short).Show();
            }
            else
            {
                //Load a copy of the file to not interfere with adapter, which uses the RoadNetworkFileManager instance.
                var fileClone = new RoadNetwork.RoadNetworkFile(file)
                {
                    UseZip = true,
                    ShowProgress = progress
                };
                // The clone is registered with the manager before it is queued, so the manager's
                // list already holds the entry when progress events arrive.
                App.Current.RoadNetworkManager.AddRoadNetworkFile(fileClone);
                _ = App.Current.CommSystem.AddClient(fileClone);
            }
        }

        protected override void OnCreate(Android.OS.Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Every subscription made here is undone in OnDestroy; the app-wide objects outlive
            // this activity and would otherwise keep it alive.
            App.Current.LocationServiceStopped += OnLocationServiceStopped;
            App.Current.RoadNetworkManager.DataReady += OnRoadNetworkManagerDataReady;

            Picker = new RoadNetworkPicker(App.Current.UseRuMirror);
            Picker.CommunicationCompleted += OnPickerCommunicationCompleted;
            // The picker's list request starts at once, so the list of available networks may
            // already be there when the user opens the add dialog.
            _ = App.Current.CommSystem.AddClient(Picker);

            ViewModel = new RoadNetworkManagerViewModel
            {
                DisplayFormat = RoadNetworkFileDisplayFormat.OnlyUnzipped,
                DataContext = App.Current.RoadNetworkManager
            };

            RoadNetworksList = FindViewById<RecyclerView>(Resource.Id.roadNetworksList);
            var layoutManager = new LinearLayoutManager(this);
            RoadNetworksList.SetLayoutManager(layoutManager);
            Adapter = new RoadNetworkFileListAdapter(
                        Resource.Layout.list_item_roadnetworks, ViewModel,
                        OnRoadNetworkFileChanged, OnCollectionChanged);
            Adapter.ItemActivation += OnRoadNetworkFileActivation;
            Adapter.ItemUpdate += OnRoadNetworkFileUpdate;
            Adapter.ItemContextMenu += OnRoadNetworkFileContextMenu;
            RoadNetworksList.SetAdapter(Adapter);

            Window.AddFlags(Android.Views.WindowManagerFlags.DrawsSystemBarBackgrounds);
            ExitEdgeToEdge(Resource.Id.rootViewRN);
        }

        protected override void OnDestroy()
        {
            // The picker's request is cancelled and its handlers are detached first, so a late
            // completion cannot touch a destroyed activity.
            Picker.CommunicationCompleted -= OnPickerCommunicationCompleted;
            Picker.CancelCommunication();
            Adapter.ItemActivation -= OnRoadNetworkFileActivation;
            Adapter.ItemContextMenu -= OnRoadNetworkFileContextMenu;
            Adapter.ItemUpdate -= OnRoadNetworkFileUpdate;
            // Clearing DataContext detaches the view model from the shared manager so the manager
            // no longer drives this adapter.
            ViewModel.DataContext = null;

            App.Current.RoadNetworkManager.DataReady -= OnRoadNetworkManagerDataReady;
            App.Current.LocationServiceStopped -= OnLocationServiceStopped;
            base.OnDestroy();
        }

        public override bool OnCreateOptionsMenu(Android.Views.IMenu menu)
        {
            MenuInflater.Inflate(Resource.Menu.menu_roadnetworks, menu);
            return base.OnCreateOptionsMenu(menu);
        }

        public override bool OnOptionsItemSelected(Android.Views.IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home:
                    Finish();
                    return true;
                case Resource.Id.menu_rn_action_add:
                    // The earlier list request failed, so it is queued again before the dialog is
                    // shown.
                    if (RepeatPickerRequest)
                        _ = App.Current.CommSystem.AddClient(Picker);
                    Picker.CreateDialog(this, Resource.Layout.dialog_roadnetworks,
                                        Resource.Id.roadNetworksPicker, GetString(Resource.String.menu_roadnetworks_add),
                                        GetString(Resource.String.dialog_close), OnRoadNetworkSelect);
                    Picker.Show();
                    return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        private void OnRoadNetworkFileChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is RoadNetworkFileViewModel file)
            {
                // An item that is no longer in the list is ignored, because a stale position would
                // notify the wrong row.
                int pos = ViewModel.Items.IndexOf(file);
                if (pos >= 0)
                {
                    // Progress changes send payload 1 so the adapter can redraw only the progress
                    // part instead of the whole row.
                    if (e.PropertyName == nameof(RoadNetworkFileViewModel.BytesReceivingProgress)
                        || e.PropertyName == nameof(RoadNetworkFileViewModel.BytesUnzippingProgress))
                        RunOnUiThread(() => Adapter.NotifyItemChanged(pos, (Java.Lang.Object)1));
                    else
                        RunOnUiThread(() => Adapter.NotifyItemChanged(pos));
                }
            }
        }

        private void OnCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Move:
                    // Unlike the other cases, Move is not posted to the UI thread, so it relies on
                    // the collection being changed on that thread.
                    Adapter.NotifyItemMoved(e.OldStartingIndex, e.NewStartingIndex);
                    break;
                case NotifyCollectionChangedAction.Remove:
                    RunOnUiThread(() => Adapter.NotifyItemRemoved(e.OldStartingIndex));
                    // Handlers are detached from removed items and attached to added ones, so each
                    // visible item has exactly one PropertyChanged subscription.
                    foreach (RoadNetworkFileViewModel file in e.OldItems)
                        file.PropertyChanged -= OnRoadNetworkFileChanged;
                    break;
                case NotifyCollectionChangedAction.Add:
                    foreach (RoadNetworkFileViewModel file in e.NewItems)
                        file.PropertyChanged += OnRoadNetworkFileChanged;
                    RunOnUiThread(() => Adapter.NotifyItemInserted(e.NewStartingIndex));
                    break;
            }
        }

        private void OnRoadNetworkSelect(object sender, Guid e)
        {
            var found = Picker.AvailableRoadNetworks.FirstOrDefault(f => f.Id == e);
            if (found != null)
            {
                // A network that is already present is never downloaded twice; the user is told
                // instead.
                if (App.Current.RoadNetworkManager.FileExists(e))
                    Toast.MakeText(this, Resource.String.rn_working_existing, ToastLength.Short).Show();
                else
                    ConfirmWiFiAndLoad(found, false);
            }
        }

        private void OnPickerCommunicationCompleted(object sender, CommunicationCompletedEventArgs e)
        {
            if (e.Status == CommunicationStatus.Success)
            {
                // Only a successful list lets the manager mark installed files that need an
                // update; after a failure the next add request asks again.
                App.Current.RoadNetworkManager.CheckUpdates(Picker.AvailableRoadNetworks);
                RepeatPickerRequest = false;
            }
            else
                RepeatPickerRequest = true;
        }

        private async void OnRoadNetworkFileActivation(object sender, RoadNetworkFileActivationEventArgs e)
        {
            var file = App.Current.RoadNetworkManager.Files.FirstOrDefault(f => f.Id == e.Id);
            if (file != null)
            {
                file.Active = e.IsChecked;
                // Prevent user from changing state until load/unload is complete, so it can
                // prevent crash
                e.Toggle.Clickable = false; // Prevent user from changing state until load/unload is complete, so it can prevent crash
                if (e.IsChecked)
                    await Task.Run(() => App.Current.RoadNetworkManager.LoadFromBinaryFiles(new[] { file }));
                else
                {
                    // Detection data is removed before the manager unloads the file, the same
                    // order used for update and delete.
                    await Task.Run(() => App.Current.DetectionSystem.RemoveRoadNetworks(file.Id));
                    App.Current.RoadNetworkManager.UnloadFile(file.Id);
                }
                // The list is saved after either path so the Active flag survives a restart.
                App.Current.RoadNetworkManager.SaveRoadNetworksList();
                e.Toggle.Clickable = true;
            }
        }

        private void OnRoadNetworkFileUpdate(object sender, Guid e)
        {
            //Retrieve the actual road network to make an update request
            var file = App.Current.RoadNetworkManager.Files.FirstOrDefault(f => f.Id == e);
            if (file != null)
                ConfirmWiFiAndLoad(file, true);
        }

        private void OnRoadNetworkFileContextMenu(object sender, RoadNetworkFileContextMenuEventArgs e)
        {
            Selected = App.Current.RoadNetworkManager.Files.FirstOrDefault(f => f.Id == e.Id);
            if (Selected != null)
            {
                var popup = new PopupMenu(RoadNetworksList.Context, e.View);
                PopupIconicMenuHelper.EnableIcons(popup);
                popup.MenuInflater.Inflate(Resource.Menu.popup_menu_roadnetworks, popup.Menu);
                // Cancel is offered only while loading or updating; Update is hidden during those
                // states and for loaded files that need no update.
                if (Selected.LoadState != RoadNetworkFileLoadState.Loading
                    && Selected.LoadState != RoadNetworkFileLoadState.Updating)
                {
                    popup.Menu.RemoveItem(Resource.Id.rn_popup_cancel);
                    if (!Selected.UpdateRequired
                        && Selected.LoadState == RoadNetworkFileLoadState.Loaded)
                        popup.Menu.RemoveItem(Resource.Id.rn_popup_update);
                }
                else
                    popup.Menu.RemoveItem(Resource.Id.rn_popup_update);

                popup.MenuItemClick += OnPopupMenuItemClick;
                // Dismissal clears Selected, so the click handler takes its own copy first.
                popup.DismissEvent += (s, ev) => Selected = null;
                popup.Show();
            }
        }

        private void OnPopupMenuItemClick(object sender, PopupMenu.MenuItemClickEventArgs e)
        {
            var file = Selected;
            Selected = null;

            switch (e.Item.ItemId)
            {
                case Resource.Id.rn_popup_delete:
                    if (file != null)
                    {
                        // Deletion is refused while the file is still downloading or updating.
                        if (file.LoadState != RoadNetworkFileLoadState.Loading
                            && file.LoadState != RoadNetworkFileLoadState.Updating)
                            new AlertDialog.Builder(this)
                                .SetTitle(Resources.GetString(Resource.String.menu_roadnetworks_name))
                                .SetMessage(Resources.GetString(Resource.String.rn_delete_confirm))
                                .SetPositiveButton(Resources.GetString(Resource.String.ask_dialog_yes),
                                    async (dlg, ev) =>
                                    {
                                        await Task.Run(() => App.Current.DetectionSystem.RemoveRoadNetworks(file.Id));
                                        App.Current.RoadNetworkManager.RemoveRoadNetworkFile(file);
                                        App.Current.RoadNetworkManager.SaveRoadNetworksList();
                                    })
                                .SetNegativeButton(Resources.GetString(Resource.String.ask_dialog_no), static (s, e) => { })
                                .Show();
                        else
                            Toast.MakeText(RoadNetworksList.Context, Resource.String.communication_results_AnotherDownload, ToastLength.Short).Show();
                    }
                    break;
                case Resource.Id.rn_popup_cancel:
                    if (file != null)
                        App.Current.CommSystem.CancelCommunication(file);
                    break;
                case Resource.Id.rn_popup_update:
                    //Update recreates the road network.
                    if (file != null)
                        ConfirmWiFiAndLoad(file, true);
                    break;
            }
        }

        private void OnRoadNetworkManagerDataReady(object sender, RoadNetworkDataReadyEventArgs e)
        {
            //If the communication spinner is already closed, update its state and make it visible
            var dlCom = App.Current.CommSystem.ActiveClients.FirstOrDefault(c => c.CommClientType == CommunicationClientType.DownloadOSM);
            // Forcing Always brings back a progress display the user had already closed.
            if (dlCom != null)
                dlCom.ShowProgress = ShowCommunicationProgress.Always;
        }
    }
}
