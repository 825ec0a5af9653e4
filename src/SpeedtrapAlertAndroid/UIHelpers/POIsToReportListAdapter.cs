/*
 * Keeps the icon list of point-of-interest types that the report window offers, with exactly one
 * row marked as selected. The adapter inflates each row and subscribes to its holder's Click
 * event. On a click it clears the old row's Selected state, remembers the new row and raises
 * SelectionChanged. Binding the row at the Selected position also raises SelectionChanged, so a
 * listener learns the initial choice without any tap.
 */
using System;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>
    /// Pairs an icon bitmap with the point-of-interest type it stands for; each entry becomes one
    /// row.
    /// </summary>
    public class POIToReport
    {
        public POIToReport(Bitmap icon, BraveRia.SpeedtrapAlert.POI.POIType poiType)
        {
            Icon = icon;
            POIType = poiType;    
        }

        public Bitmap Icon { get; set; }

        public BraveRia.SpeedtrapAlert.POI.POIType POIType { get; set; }
    }

    internal class POIToReportViewHolder : RecyclerView.ViewHolder
    {
        #region Event

        public event EventHandler<int> Click;

        #endregion
        #region Properties

        public ImageView Icon { get; set; }
       
        public View Container { get; set; }

        public int Index { get; set; }

        #endregion

        public POIToReportViewHolder(View itemView) : base(itemView)
        {
            Container = itemView;
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            // -1 marks a holder that is not yet bound; OnBindViewHolder replaces it with the row
            // position.
            Index = -1;

            itemView.Click += ItemView_Click;
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            // Taps on an unbound holder are ignored. A bound holder highlights its own view at
            // once and reports its position, and the adapter then clears the previously
            // highlighted row.
            if (Index >= 0)
            {
                (sender as View).Selected = true;

                RaiseClickEvent(Index);
            }
        }

        private void RaiseClickEvent(int index)
        {
            Click?.Invoke(this, index);
        }
    };

    public class POIsToReportListAdapter : RecyclerView.Adapter
    {
        /// <summary>
        /// Container of the row currently shown as selected, kept so the next click can unselect it
        /// without rebinding; null until a selected row is bound or clicked.
        /// </summary>
        protected View SelectedContainer;

        #region Properties

        public POIToReport[] Items { get; set; }

        public int Selected { get; set; }

        /// <summary>
        /// Items must be assigned before the list is attached, since the count reads its length.
        /// </summary>
        public override int ItemCount => Items.Length;

        #endregion
        #region Event

        public event EventHandler<int> SelectionChanged;

        #endregion

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            var itemView = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.poi_report_container, parent, false);

            var holder = new POIToReportViewHolder(itemView);
            
            holder.Click += OnClick;

            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            POIToReportViewHolder tgHolder = holder as POIToReportViewHolder;

            POIToReport item = Items[position];

            tgHolder.Icon.SetImageBitmap(item.Icon);
            tgHolder.Index = position;
            
            // Selected is written on every bind, so a recycled holder never keeps the highlight of
            // the row it showed before.
            bool isSelected = position == Selected;

            tgHolder.Container.Selected = isSelected;

            if (isSelected)
            {
                SelectedContainer = tgHolder.Container;

                RaiseSelectionChangedEvent(position);
            }
        }

        private void OnClick(object sender, int index)
        {
            // A tap on the row that is already selected changes nothing and raises no event.
            if (index != Selected)
            {
                if (SelectedContainer != null)
                    SelectedContainer.Selected = false;

                Selected = index;
                SelectedContainer = (sender as POIToReportViewHolder).Container;
                
                RaiseSelectionChangedEvent(index);
            }
        }

        private void RaiseSelectionChangedEvent(int index)
        {
            SelectionChanged?.Invoke(this, index);
        }
    }
}
