/*
 * Binds the road-network file items of a view model to RecyclerView rows and re-raises row events
 * as adapter events. The constructor attaches the caller's handlers to each existing item's
 * PropertyChanged and to the item collection's CollectionChanged, so the caller decides how
 * changes get redrawn. Each new view holder has its activation, click, update and context-menu
 * events sent through private handlers, which raise the matching public event with the adapter as
 * sender. Binding writes every row field when there is no payload, and the progress views on every
 * call.
 */
using Android.Views;
using AndroidX.RecyclerView.Widget;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.ViewModel;
using System.Collections.Specialized;

#nullable enable

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RoadNetworkFileListAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Layout resource inflated for every row.
        /// </summary>
        private readonly int ListItemResourceId;
        private readonly RoadNetworkManagerViewModel ViewModel;
        /// <summary>
        /// Stored as given and may be null; adding a null delegate to an event changes nothing,
        /// which is how the road-network picker passes null for both.
        /// </summary>
        private PropertyChangedEventHandler? ItemChanged;
        private NotifyCollectionChangedEventHandler ListChanged;

        public event EventHandler<RoadNetworkFileActivationEventArgs>? ItemActivation;
        public event EventHandler<Guid>? ItemClick;
        public event EventHandler<Guid>? ItemUpdate;
        public event EventHandler<RoadNetworkFileContextMenuEventArgs>? ItemContextMenu;

        public RoadNetworkFileListAdapter(int listItemResId, RoadNetworkManagerViewModel viewModel, PropertyChangedEventHandler? itemChanged, NotifyCollectionChangedEventHandler listChanged)
        {
            ItemChanged = itemChanged;
            ListChanged = listChanged;
            ViewModel = viewModel;
            ListItemResourceId = listItemResId;

            // Only items present now are attached here; items added later reach the caller only
            // through the collection handler.
            foreach (var item in viewModel.Items)
            {
                item.PropertyChanged += ItemChanged;
            }
            this.ViewModel.Items.CollectionChanged += ListChanged;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // attachToRoot is false because RecyclerView adds the row view itself.
            var ret = new RoadNetworkFileViewHolder(LayoutInflater.From(parent.Context).Inflate(ListItemResourceId, parent, false));
            ret.Activation += OnActivation;
            ret.Click += OnClick;
            ret.Update += OnUpdate;
            ret.ContextMenuClick += OnContextMenuClick;
            return ret;
        }

        /// <summary>
        /// Read live from the collection, so a change to Items must be followed by a notify call
        /// before the list next lays out.
        /// </summary>
        public override int ItemCount { get => ViewModel.Items.Count; }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position, IList<Java.Lang.Object>? payloads)
        {
            if (payloads != null)
            {
                // The base method forwards to the two-argument overload, which comes back here
                // with null payloads and binds every field before the progress-only pass below.
                base.OnBindViewHolder(holder, position, payloads);
            }
            var self = holder as RoadNetworkFileViewHolder;
            var vm = ViewModel.Items[position];
            var bindAll = payloads == null;
            // The holder's item stays null while widgets such as the switch are written and is set
            // only at the end, so a holder event raised meanwhile has no item behind it.
            self.ViewModel = null;
            if (bindAll)
            {
                self.Name.Text = vm.Name;
                self.Description.Text = vm.Description;
                // An empty or null description removes the line from the layout instead of leaving
                // a blank gap.
                self.Description.Visibility = string.IsNullOrEmpty(vm.Description) ? ViewStates.Gone : ViewStates.Visible;
                self.Size.Text = vm.SizeFormatted;
                self.Version.Text = vm.FileInfoFormatted;
                if (self.IsActiveSwitch != null)
                {
                    self.IsActiveSwitch.Checked = vm.Active;
                    // The switch accepts taps only once the file is loaded.
                    self.IsActiveSwitch.Clickable = vm.LoadState == RoadNetworkFileLoadState.Loaded;
                }
                if (self.UpdateButton != null)
                {
                    // The button appears for a file that needs an update or has not been loaded
                    // yet.
                    self.UpdateButton.Visibility = vm.UpdateRequired || vm.LoadState == RoadNetworkFileLoadState.NotLoaded ? ViewStates.Visible : ViewStates.Gone;
                }
                if (self.LastError != null)
                {
                    self.LastError.Visibility = !string.IsNullOrEmpty(vm.LastError) ? ViewStates.Visible : ViewStates.Gone;
                    self.LastError.Text = vm.LastError;
                }
            }
            if (self.Progress != null)
            {
                // Unzipping is checked first, so it wins over downloading when both flags are set.
                self.Progress.Visibility = vm.IsDownloading || vm.Unzipping ? ViewStates.Visible : ViewStates.Gone;
                if (vm.Unzipping)
                {
                    // The 100L literal keeps the product in 64-bit arithmetic and the division
                    // truncates: 3,000,000 of 12,000,000 bytes gives 25.
                    self.Progress.Progress = (int)(100L * vm.BytesUnzipped / vm.Size);
                }
                else if (vm.IsDownloading)
                {
                    self.Progress.Progress = (int)(100L * vm.BytesReceived / vm.BytesToDownload);
                }
            }

            if (self.SizeProgress != null)
            {
                self.SizeProgress.Visibility = vm.IsDownloading || vm.Unzipping ? ViewStates.Visible : ViewStates.Gone;
                if (vm.Unzipping)
                {
                    self.SizeProgress.Text = vm.BytesUnzippingProgress;
                }
                else if (vm.IsDownloading)
                {
                    self.SizeProgress.Text = vm.BytesReceivingProgress;
                }
            }

            self.ViewModel = vm;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Null payloads select the full bind.
            OnBindViewHolder(holder, position, null);
        }

        private void OnActivation(object? sender, RoadNetworkFileActivationEventArgs e)
        {
            (sender as RoadNetworkFileViewHolder).ViewModel.SetActiveState(e.IsChecked);
            RaiseItemActivationEvent(e);
        }

        private void OnClick(object? sender, Guid id)
        {
            RaiseItemClickEvent(id);
        }

        private void OnUpdate(object? sender, Guid id)
        {
            RaiseItemUpdateEvent(id);
        }

        private void OnContextMenuClick(object? sender, RoadNetworkFileContextMenuEventArgs e)
        {
            RaiseItemContextMenuEvent(e.Id, e.View);
        }

        private void RaiseItemActivationEvent(RoadNetworkFileActivationEventArgs e)
        {
            ItemActivation?.Invoke(this, e);
        }

        private void RaiseItemClickEvent(Guid id)
        {
            ItemClick?.Invoke(this, id);
        }

        private void RaiseItemUpdateEvent(Guid id)
        {
            ItemUpdate?.Invoke(this, id);
        }

        private void RaiseItemContextMenuEvent(Guid id, View view)
        {
            // The id and view are copied into new event args, so subscribers never get the
            // holder's own args object.
            ItemContextMenu?.Invoke(this, new RoadNetworkFileContextMenuEventArgs() { Id = id, View = view });
        }
    }
}
