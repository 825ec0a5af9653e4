/*
 * Feeds IconListItem bitmaps to a RecyclerView, paints every cell with the same background color
 * and marks the cell at Selected. Each holder created here forwards its Click to OnClick, which
 * raises IconClick again with the tapped position.
 */
using AndroidX.RecyclerView.Widget;
using BraveRia.Helpers;
using SpeedtrapAlertAndroid.Graphics;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class IconsListAdapter : RecyclerView.Adapter
    {
        protected IList<IconListItem> ViewModel;
        protected uint IconBackgroundColor;

        public IconsListAdapter(IList<IconListItem> viewModel, uint defaultBackground)
        {
            ViewModel = viewModel;
            IconBackgroundColor = defaultBackground;
            // -1 matches no position, so no cell starts highlighted unless the caller sets
            // Selected.
            Selected = -1;
        }

        public event EventHandler<int> IconClick;

        public int Selected { get; set; }

        public override int ItemCount => ViewModel.Count;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            IconItemViewHolder holder = new IconItemViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.layout_iconItem, parent, false));
            // The handler is attached once, when the holder is created, and not on each bind. A
            // recycled holder therefore raises one event per tap.
            holder.Click += OnClick;
            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = holder as IconItemViewHolder;
            // A click on the cell reports this index.
            viewHolder.Index = position;
            viewHolder.Icon.SetImageBitmap(ViewModel[position].Icon);
            (viewHolder.IconFrame.Background as Android.Graphics.Drawables.GradientDrawable).SetColor(Android.Graphics.Color.Argb(IconBackgroundColor.Alpha(), IconBackgroundColor.Red(), IconBackgroundColor.Green(), IconBackgroundColor.Blue()));
            // Selection is set again on every bind, so a recycled holder drops the highlight of
            // its previous position.
            viewHolder.Container.Selected = (position == Selected);
        }

        private void OnClick(object sender, int index)
        {
            RaiseClickEvent(index);
        }

        private void RaiseClickEvent(int index) => IconClick?.Invoke(this, index);
    }
}
