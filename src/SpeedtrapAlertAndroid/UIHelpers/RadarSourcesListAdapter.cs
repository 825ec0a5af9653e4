/*
 * Fills the radar source list from a RadarSourceManagerViewModel and forwards row events to the
 * screen that owns it. The constructor attaches the caller's ItemChanged handler to every item
 * present at that moment and ListChanged to the collection. The caller therefore decides how data
 * changes reach the view. Each new holder gets the alert icon font on its failure marker. Its
 * three events are routed through the adapter and raised again as RadarSourceActivation,
 * RadarSourceClick and RadarSourceContextMenu.
 */
using System;
using System.Collections.Specialized;
using System.ComponentModel;
using Android.Graphics;
using Android.Views;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.ViewModel;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class RadarSourcesListAdapter : RecyclerView.Adapter
    {
        RadarSourceManagerViewModel ViewModel;

        #region Event

        public event EventHandler<RadarSourceActivationEventArgs> RadarSourceActivation;
        public event EventHandler<Guid> RadarSourceClick;
        public event EventHandler<RadarSourceContextMenuEventArgs> RadarSourceContextMenu;
        
        /// <summary>
        /// Handlers supplied by the caller; the adapter only attaches them and does not react to
        /// the changes itself.
        /// </summary>
        private readonly PropertyChangedEventHandler ItemChanged;
        private readonly NotifyCollectionChangedEventHandler ListChanged;

        #endregion
        #region Properties

        public Typeface AlertIconFont { get; set; }

        public override int ItemCount => ViewModel.Items.Count;

        #endregion

        public RadarSourcesListAdapter(
            RadarSourceManagerViewModel viewModel,
            PropertyChangedEventHandler itemChanged,
            NotifyCollectionChangedEventHandler listChanged)
        {
            ItemChanged = itemChanged;
            ListChanged = listChanged;

            ViewModel = viewModel;

            // Only items present at construction get ItemChanged; items added to the collection
            // later are not subscribed here.
            foreach (var item in viewModel.Items)
                item.PropertyChanged += ItemChanged;

            ViewModel.Items.CollectionChanged += ListChanged;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.radar_source_item, parent, false);

            var holder = new RadarSourceViewHolder(itemView);

            // AlertIconFont must be set before the list creates rows, because holders read it only
            // at this point.
            holder.UpdateFail.SetTypeface(AlertIconFont, TypefaceStyle.Normal);

            holder.Activation += OnActivation;
            holder.Click += OnClick;
            holder.ContextMenuClick += OnContextMenuClick;

            return holder; 
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            RadarSourceViewHolder rsHolder = holder as RadarSourceViewHolder;

            RadarSourceViewModel viewModel = ViewModel.Items[position];

            // Unbinding first makes the holder's switch handler ignore the Checked write below.
            // Otherwise, on a recycled row, that write would pass this item's state to the
            // previously bound view model and raise Activation.
            rsHolder.ViewModel = null;

            rsHolder.IsActiveSwitch.Checked = viewModel.Active;
            rsHolder.Name.Text = viewModel.Name;

            rsHolder.Description.Text = viewModel.Description;
            // Empty text collapses the view with Gone, so it takes no space in the row.
            rsHolder.Description.Visibility = string.IsNullOrEmpty(viewModel.Description)
                ? ViewStates.Gone
                : ViewStates.Visible;

            rsHolder.Credits.Text = viewModel.Credits;
            rsHolder.Credits.Visibility = string.IsNullOrEmpty(viewModel.Credits)
                ? ViewStates.Gone
                : ViewStates.Visible;
            
            rsHolder.SourceType.Text = viewModel.SourceTypeFormatted;
            rsHolder.LastUpdated.Text = viewModel.LastUpdatedFormatted;
            rsHolder.TotalPI.Text = viewModel.TotalSpeedtraps.ToString();
            rsHolder.ActivePI.Text = viewModel.ActiveSpeedtraps.ToString();
            rsHolder.Progress.Visibility = viewModel.Downloading ? ViewStates.Visible : ViewStates.Gone;
            // Invisible rather than Gone keeps the marker's space, so the row does not shift when
            // a failure appears or clears.
            rsHolder.UpdateFail.Visibility = viewModel.LastUpdateFail ? ViewStates.Visible : ViewStates.Invisible;

            // Bound last, once every widget holds this item's values.
            rsHolder.ViewModel = viewModel;
        }

        /// <summary>
        /// Sets the bound view model's active state from the event, then forwards the same args
        /// object to RadarSourceActivation listeners.
        /// </summary>
        private void OnActivation(object? sender, RadarSourceActivationEventArgs e)
        {
            (sender as RadarSourceViewHolder).ViewModel.SetActiveState(e.IsChecked);

            RaiseRadarSourceActivationEvent(e);
        }

        private void OnClick(object? sender, Guid id)
        {
            RaiseRadarSourceClickEvent(id);
        }

        private void OnContextMenuClick(object? sender, RadarSourceContextMenuEventArgs e)
        {
            RaiseRadarSourceContextMenuEvent(e.Id, e.View);
        }

        private void RaiseRadarSourceActivationEvent(RadarSourceActivationEventArgs e)
        {
            RadarSourceActivation?.Invoke(this, e);
        }

        private void RaiseRadarSourceClickEvent(Guid id)
        {
            RadarSourceClick?.Invoke(this, id);
        }

        private void RaiseRadarSourceContextMenuEvent(Guid id, View view)
        {
            RadarSourceContextMenu?.Invoke(this, new RadarSourceContextMenuEventArgs() 
            { 
                Id = id,
                View = view
            });
        }
    }
}
