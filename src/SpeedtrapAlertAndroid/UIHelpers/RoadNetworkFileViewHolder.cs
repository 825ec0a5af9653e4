/*
 * Binds one row of the road network file list to a RoadNetworkFileViewModel and turns taps into
 * events keyed by the view model's Id. It works like the radar source row but adds an Update event
 * raised from its own button. The switch, the update button and the context-menu button are each
 * subscribed only when the layout contains them, so layouts may leave them out. Every handler
 * returns at once while ViewModel is null, so an owner can fill the widgets before binding without
 * those writes being sent back.
 */
using System;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.ViewModel;
using System.ComponentModel;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RoadNetworkFileViewHolder : RecyclerView.ViewHolder
    {
        #region Event

        public event EventHandler<RoadNetworkFileActivationEventArgs> Activation;
        public event EventHandler<Guid> Click;
        public event EventHandler<Guid> Update;
        public event EventHandler<RoadNetworkFileContextMenuEventArgs> ContextMenuClick;

        #endregion
        #region Binding

        /// <summary>
        /// Null until bound; while null, switch changes and taps are ignored.
        /// </summary>
        public RoadNetworkFileViewModel ViewModel { get; set; }

        #endregion

        #region Items

        public TextView Name { get; private set; }

        public TextView Description { get; private set; }

        public TextView Size { get; private set; }

        public TextView Version { get; private set; }

        public TextView SizeProgress { get; private set; }

        public ProgressBar Progress { get; private set; }

        public TextView LastError { get; private set; }

        public SwitchCompat IsActiveSwitch { get; private set; }

        public ImageButton UpdateButton { get; private set; }

        public ImageButton ContextMenuButton { get; private set; }

        #endregion

        public RoadNetworkFileViewHolder(View itemView) : base(itemView)
        {
            ViewModel = null;

            Name = itemView.FindViewById<TextView>(Resource.Id.name);
            Description = itemView.FindViewById<TextView>(Resource.Id.description);
            Size = itemView.FindViewById<TextView>(Resource.Id.size);
            Version = itemView.FindViewById<TextView>(Resource.Id.version);
            Progress = itemView.FindViewById<ProgressBar>(Resource.Id.downloadProgress);
            SizeProgress = itemView.FindViewById<TextView>(Resource.Id.sizeProgress);
            IsActiveSwitch = itemView.FindViewById<SwitchCompat>(Resource.Id.isActive);
            UpdateButton = itemView.FindViewById<ImageButton>(Resource.Id.update);
            ContextMenuButton = itemView.FindViewById<ImageButton>(Resource.Id.contextMenu);
            LastError = itemView.FindViewById<TextView>(Resource.Id.error);

            itemView.Click += ItemView_Click;

            // The switch and both buttons may be missing from the inflated layout, so each handler
            // is attached only when its view was found.
            if (IsActiveSwitch != null)
                IsActiveSwitch.CheckedChange += IsActiveSwitch_CheckedChange;

            if (UpdateButton != null)
                UpdateButton.Click += OnUpdateClick;

            if (ContextMenuButton != null)
                ContextMenuButton.Click += ContextMenuButton_Click;
        }

        private void IsActiveSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel != null)
            {
                // The state changes before Activation is raised, so listeners see the updated view
                // model.
                ViewModel.SetActiveState(e.IsChecked);
                RaiseActivationEvent(ViewModel.Id, e.IsChecked, sender as SwitchCompat);
            }
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
                RaiseClickEvent(ViewModel.Id);
        }

        private void OnUpdateClick(object sender, EventArgs e)
        {
            // Only the Id is sent; the listener decides what an update of that file involves.
            if (ViewModel != null)
                RaiseUpdateEvent(ViewModel.Id);
        }

        private void ContextMenuButton_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
                RaiseContextMenuClickEvent(ViewModel.Id, sender as View);
        }

        private void RaiseActivationEvent(Guid id, bool isChecked, SwitchCompat toggle)
        {
            // Toggle carries the switch that changed, so a listener can act on that widget
            // directly.
            Activation?.Invoke(this, new RoadNetworkFileActivationEventArgs()
            {
                Id = id,
                IsChecked = isChecked,
                Toggle = toggle,
            });
        }

        private void RaiseClickEvent(Guid id)
        {
            Click?.Invoke(this, id);
        }

        private void RaiseUpdateEvent(Guid id)
        {
            Update?.Invoke(this, id);
        }

        private void RaiseContextMenuClickEvent(Guid id, View view)
        {
            // View is the tapped button from which the menu request came.
            ContextMenuClick?.Invoke(this, new RoadNetworkFileContextMenuEventArgs()
            {
                Id = id,
                View = view
            });
        }
    }
    
    /// <summary>
    /// Payload of Activation: the file's Id, its new checked state and the switch that changed.
    /// </summary>
    public class RoadNetworkFileActivationEventArgs
    {
        public Guid Id { get; set; }

        public bool IsChecked { get; set; }

        public SwitchCompat Toggle { get; set; }
    }

    /// <summary>
    /// Payload of ContextMenuClick: the file's Id and the tapped button.
    /// </summary>
    public class RoadNetworkFileContextMenuEventArgs
    {
        public Guid Id { get; set; }

        public View View { get; set; }
    }
}
