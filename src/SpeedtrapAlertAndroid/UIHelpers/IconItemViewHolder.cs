/*
 * Holds the views of one icon cell in a RecyclerView grid. A tap on the cell becomes a Click event
 * that carries the cell's list position, which the adapter writes into Index when it binds the
 * cell.
 */
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    internal class IconItemViewHolder : RecyclerView.ViewHolder
    {
        public event EventHandler<int> Click;

        public FrameLayout IconFrame { get; private set; }
        public ImageView Icon { get; private set; }
        public View Container { get; set; }
        public int Index { get; set; }

        public IconItemViewHolder(View itemView) : base (itemView) 
        {
            Container = itemView;
            IconFrame = itemView.FindViewById<FrameLayout>(Resource.Id.icon_frame);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.icon);
            // -1 means the holder is not bound yet, so taps are ignored until a position is
            // assigned.
            Index = -1;
            itemView.Click += ItemView_Click;
        }

        protected void ItemView_Click(object sender, EventArgs e)
        {
            // Marks the tapped cell as selected before reporting it.
            if (Index >= 0)
            {
                (sender as View).Selected = true;
                RaiseClickEvent(Index);
            }
        }

        protected void RaiseClickEvent(int index) => Click?.Invoke(this, index);
    }
}
