/*
 * Binds one row of the radar source list to a RadarSourceViewModel and turns the row's widgets
 * into events keyed by the view model's Id. The constructor looks up each child view once and
 * subscribes to the switch, the context-menu button and the row itself. Every handler does nothing
 * while ViewModel is null, so an owner can write widget values first and bind afterwards without
 * those writes being fed back. A switch change updates the view model's active state before
 * Activation is raised with the switch that changed.
 */
using System;
using System.ComponentModel;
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

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RadarSourceViewHolder : RecyclerView.ViewHolder
    {
        #region Event

        public event EventHandler<RadarSourceActivationEventArgs> Activation;
        public event EventHandler<Guid> Click;
        public event EventHandler<RadarSourceContextMenuEventArgs> ContextMenuClick;

        #endregion
        #region Binding

        /// <summary>
        /// Set by the owner once the widgets hold an item's values; null means unbound, and every
        /// input handler then returns without effect.
        /// </summary>
        public RadarSourceViewModel ViewModel { get; set; }

        #endregion

        #region Items

        public TextView Name { get; private set; }

        public TextView Description { get; private set; }

        public TextView Credits { get; private set; }

        public TextView SourceType { get; private set; }

        public TextView LastUpdated { get; private set; }

        public TextView TotalPI { get; private set; }
        
        public TextView ActivePI { get; private set; }

        public ProgressBar Progress { get; private set; }

        public TextView UpdateFail { get; private set;}

        public SwitchCompat IsActiveSwitch { get; private set; }

        public ImageButton ContextMenuButton { get; private set; }

        #endregion

        /// <summary>
        /// The row layout must contain the switch and the context-menu button, since both are
        /// subscribed without a null check.
        /// </summary>
        public RadarSourceViewHolder(View itemView) : base(itemView)
        {
            ViewModel = null;

            Name = itemView.FindViewById<TextView>(Resource.Id.name);
            Description = itemView.FindViewById<TextView>(Resource.Id.description);
            Credits = itemView.FindViewById<TextView>(Resource.Id.credits);
            SourceType = itemView.FindViewById<TextView>(Resource.Id.sourceType);
            LastUpdated = itemView.FindViewById<TextView>(Resource.Id.lastUpdated);
            TotalPI = itemView.FindViewById<TextView>(Resource.Id.totalPi);
            ActivePI = itemView.FindViewById<TextView>(Resource.Id.activePi);
            Progress = itemView.FindViewById<ProgressBar>(Resource.Id.downloadProgress);
            UpdateFail = itemView.FindViewById<TextView>(Resource.Id.updateFailed);
            IsActiveSwitch = itemView.FindViewById<SwitchCompat>(Resource.Id.isActive);
            ContextMenuButton = itemView.FindViewById<ImageButton>(Resource.Id.contextMenu);

            IsActiveSwitch.CheckedChange += IsActiveSwitch_CheckedChange;
            ContextMenuButton.Click += ContextMenuButton_Click;
            itemView.Click += ItemView_Click;
        }

        private void IsActiveSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            if (ViewModel != null)
            {
                // The view model changes before listeners hear of it, so an Activation handler
                // already sees the new state.
                ViewModel.SetActiveState(e.IsChecked);
                RaiseActivationEvent(ViewModel.Id, e.IsChecked, sender as SwitchCompat);
            }
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
                RaiseClickEvent(ViewModel.Id);
        }

        private void ContextMenuButton_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
                RaiseContextMenuClickEvent(ViewModel.Id, sender as View);
        }

        private void RaiseActivationEvent(Guid id, bool isChecked, SwitchCompat toggle)
        {
            // Toggle carries the switch that raised the change, so a listener can act on that
            // widget directly.
            Activation?.Invoke(this, new RadarSourceActivationEventArgs() 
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

        private void RaiseContextMenuClickEvent(Guid id, View view)
        {
            // View is the tapped button, so a listener knows which widget the menu request came
            // from.
            ContextMenuClick?.Invoke(this, new RadarSourceContextMenuEventArgs()
            {
                Id = id,
                View = view
            });
        }
    }
    
    /// <summary>
    /// Payload of Activation: which source changed, its new checked state and the switch that
    /// changed.
    /// </summary>
    public class RadarSourceActivationEventArgs
    {
        public Guid Id { get; set; }

        public bool IsChecked { get; set; }

        public SwitchCompat Toggle { get; set; }
    }

    /// <summary>
    /// Payload of ContextMenuClick: the source Id and the tapped button.
    /// </summary>
    public class RadarSourceContextMenuEventArgs
    {
        public Guid Id { get; set; }

        public View View { get; set; }
    }
}
