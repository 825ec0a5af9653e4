/*
 * Backs a RecyclerView list of zip archive entries. Each view model keeps the full entry path, its
 * display name and its size. The adapter inflates a row per holder and binds the name and
 * SizeFormatted text. A row tap goes through the holder's Click event to the adapter's
 * ZipEntrySelection. The constructor never sets SizeFormatted, so callers have to fill it in.
 */
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class ZipEntryViewModel
    {
        public string DisplayName { get; set; }
        public string FullName { get; set; }
        public long Size { get; set; }
        public string SizeFormatted { get; set; }

        /// <summary>
        /// The display name is whatever follows the last '/': "maps/a.db" becomes "a.db", and a
        /// path ending in '/' gives an empty name.
        /// </summary>
        public ZipEntryViewModel(string fullName, long size)
        {
            int i = fullName.LastIndexOf('/');
            DisplayName = i < 0 ? fullName : fullName.Substring(i + 1);
            FullName = fullName;
            Size = size;
        }
    }

    public class ZipEntryViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>
        /// Set by OnBindViewHolder to the current row's entry; taps are ignored while it is null.
        /// </summary>
        public ZipEntryViewModel? ViewModel { get; set; } = null;
        public TextView Name { get; private set; }
        public TextView Size { get; private set; }

        public event EventHandler<ZipEntryViewModel>? Click;

        public ZipEntryViewHolder(View itemView) : base(itemView)
        {
            Name = itemView.FindViewById<TextView>(Resource.Id.zipentryitem_name)!;
            Size = itemView.FindViewById<TextView>(Resource.Id.zipentryitem_size)!;

            // Subscribed once per holder; because holders are reused, a tap reports whichever
            // entry was bound last.
            itemView.Click += ItemView_Click;
        }

        private void ItemView_Click(object? sender, EventArgs e)
        {
            if (ViewModel != null)
            {
                RaiseClickEvent(ViewModel);
            }
        }

        private void RaiseClickEvent(ZipEntryViewModel e)
        {
            Click?.Invoke(this, e);
        }
    }

    public class ZipEntryListAdapter : RecyclerView.Adapter
    {
        private int ListItemResId;
        ZipEntryViewModel[] ViewModel;

        public event EventHandler<ZipEntryViewModel>? ZipEntrySelection;

        /// <summary>
        /// Reads the array passed to the constructor, which is kept by reference.
        /// </summary>
        public override int ItemCount => ViewModel.Length;

        public ZipEntryListAdapter(ZipEntryViewModel[] entries, int listItemResId)
        {
            ListItemResId = listItemResId;
            ViewModel = entries;
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemView = LayoutInflater.From(parent.Context)!.Inflate(ListItemResId, parent, false)!;

            var vh = new ZipEntryViewHolder(itemView);
            // Each created holder is hooked to the adapter once; binding only changes its
            // ViewModel.
            vh.Click += OnClick;
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            ZipEntryViewHolder vh = (holder as ZipEntryViewHolder)!;
            ZipEntryViewModel model = ViewModel![position];
            // The texts are filled before the entry is attached, and the entry is attached last.
            vh.ViewModel = null;
            vh.Name.Text = model.DisplayName;
            vh.Size.Text = model.SizeFormatted;
            vh.ViewModel = model;
        }

        private void OnClick(object? sender, ZipEntryViewModel e)
        {
            ZipEntrySelection?.Invoke(this, e);
        }
    }
}
