using System;
using System.Collections.Generic;

using Android.Content;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;

using BraveRia.Helpers;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>The holder for the the color items</summary>
    internal class ColorItemViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>Event for list item clicks</summary>
        public event EventHandler<int> Click;

        /// <summary>Color display</summary>
        public FrameLayout ColorItem { get; set; }

        /// <summary>Backing view of the holder</summary>
        public View Container { get; set; }

        /// <summary>Color to display</summary>
        public int Index { get; set; }

        /// <summary>Initializes an instance</summary>
        /// <param name="itemView">The containing view of the holder</param>
        public ColorItemViewHolder(View itemView) : base(itemView)
        {
            // Access to the views
            Container = itemView;
            // ItemView_Click needs this FrameLayout; if color_picker_item lacks color_item, the
            // first tap throws.
            ColorItem = itemView.FindViewById<FrameLayout>(Resource.Id.color_item);

            // Default
            Index = -1;

            // Events
            itemView.Click += ItemView_Click;
        }

        /// <summary>Invoked when the item view is clicked</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="e">Event arguments for the event</param>
        protected void ItemView_Click(object sender, EventArgs e)
        {
            // Only of there is an index and the containers is enabled
            if ((Index >= 0) && ColorItem.Enabled)
            {
                // Reflect the selection
                ColorItem.Selected = true;

                // Forward to the activity
                RaiseClickEvent(Index);
            }
        }

        /// <summary>Triggers the click event</summary>
        /// <param name="index">Color index that was clicked on</param>
        protected void RaiseClickEvent(int index)
        {
            // Each holder has exactly one subscriber, the adapter that created it, attached in
            // OnCreateViewHolder.
            Click?.Invoke(this, index);
        }
    }

    /// <summary>Recyclable view adapter for colors</summary>
    public class ColorsListAdapter : RecyclerView.Adapter
    {
        /// <summary>Event for color clicks</summary>
        public event EventHandler<int> ColorClick;

        /// <summary>The backing view model</summary>
        private readonly IList<uint> ViewModel;

        /// <summary>The currently selected color index or -1 if none is selected</summary>
        public int Selected { get; set; }

        /// <summary>Initializing constructor</summary>
        public ColorsListAdapter(IList<uint> viewModel)
        {
            // Default
            ViewModel = viewModel;

            // Default selection
            Selected = -1;
        }

        /// <summary>Return the number of items in the list</summary>
        public override int ItemCount => ViewModel.Count;

        /// <summary>Creates a new view holder for item views</summary>
        /// <param name="parent">The containing view</param>
        /// <param name="viewType">View type ID to create the holder for</param>
        /// <returns>A new view holder</returns>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Create the view holder for the type
            ColorItemViewHolder holder = new ColorItemViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.color_picker_item, parent, false));

            // Attach to the click event for forwarding
            holder.Click += OnClick;

            return holder;
        }

        /// <summary>Shows the color of a position in a view holder</summary>
        /// <param name="holder">The view holder to fill</param>
        /// <param name="position">Color index of the item</param>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            var viewHolder = holder as ColorItemViewHolder;
            // The index a click on the item reports
            viewHolder.Index = position;
            uint argb = ViewModel[position];
            (viewHolder.ColorItem.Background as Android.Graphics.Drawables.GradientDrawable).SetColor(Android.Graphics.Color.Argb(argb.Alpha(), argb.Red(), argb.Green(), argb.Blue()));
            viewHolder.ColorItem.Selected = (position == Selected);
        }

        /// <summary>Invoked when the color item was clicked</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="index">Color index that was clicked on</param>
        private void OnClick(object sender, int index)
        {
            // Forwarded without a range check; the picker indexes Colors with this value.
            RaiseClickEvent(index);
        }

        /// <summary>Triggers the click event</summary>
        /// <param name="index">Color index that was clicked on</param>
        private void RaiseClickEvent(int index)
        {
            // ColorPicker subscribes once and unsubscribes after the first pick, so only one
            // selection gets through per dialog.
            ColorClick?.Invoke(this, index);
        }
    }

    /// <summary>Helper class for a color selection dialog</summary>
    public class ColorPicker
    {
        /// <summary>The backing context</summary>
        protected Context _Context;
        protected RecyclerView _ColorsRecycler;
        protected ColorsListAdapter _Adapter;
        protected AlertDialog _Dialog;
        protected EventHandler<uint> OnColorClick;
        public IList<uint> Colors { get; set; }

        /// <summary>Constructs a color picker</summary>
        /// <param name="colors">Colors to pick from</param>
        /// <param name="color">Current color</param>
        /// <param name="context">The context of the picker</param>
        /// <param name="resId">ID of the layout to display</param>
        /// <param name="listId">ID of the list within the inflated views</param>
        /// <param name="title">The caption of the dialog</param>
        /// <param name="closeButtonText">Text of the close button</param>
        /// <param name="onColorClick">Trigger for selected color.</param>
        public ColorPicker(IList<uint> colors, uint color, Context context, int resId, int listId, string title, string closeButtonText, EventHandler<uint> onColorClick)
        {
            // Default
            if ((colors == null) || (colors.Count == 0))
            {
                // An empty or null list would leave nothing to pick and a grid with no items.
                throw new ArgumentException();
            }
            Colors = colors;
            OnColorClick = onColorClick;

            // Construct the dialog
            _Context = context;
            View view = LayoutInflater.From(context).Inflate(resId, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(context)
                                                         .SetTitle(title)
                                                         .SetView(view)
                                                         .SetNegativeButton(closeButtonText, (EventHandler<DialogClickEventArgs>)null);
            _ColorsRecycler = view.FindViewById<RecyclerView>(listId);
            // A horizontal grid with 9 rows fills columns top to bottom, so 27 colors give 3
            // columns of 9.
            _ColorsRecycler.SetLayoutManager(new GridLayoutManager(view.Context, 9, GridLayoutManager.Horizontal, false));
            // IndexOf returns -1 when the current color is not in the list, which matches the
            // adapter's "nothing selected" value.
            _Adapter = new ColorsListAdapter(colors) { Selected = colors.IndexOf(color) };
            _Adapter.ColorClick += OnClick;
            _ColorsRecycler.SetAdapter(_Adapter);
            _Dialog = builder.Create();
        }

        /// <summary>Shows the dialog</summary>
        public void Show()
        {
            _Dialog?.Show();
        }

        /// <summary>Invoked when a color was selected</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="e">Event arguments for the event</param>
        private void OnClick(object sender, int e)
        {
            // Hide leaves the dialog instance intact, so Show can open the same dialog again.
            _Dialog.Hide();
            // After unsubscribing, a later Show would still list the colors but no longer report
            // clicks.
            _Adapter.ColorClick -= OnClick;
            // e is used as an index into Colors, so it must lie in 0..Colors.Count-1.
            OnColorClick?.Invoke(this, Colors[e]);
        }
    }
}
