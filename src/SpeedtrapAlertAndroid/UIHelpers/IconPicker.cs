/*
 * Builds an alert dialog holding a six-column grid of icons and preselects the icon whose Key
 * equals iconKey. A tap reaches OnClick through IconsListAdapter. OnClick hides the dialog,
 * detaches itself and passes the tapped icon's Key, not its position, to the callback. The dialog
 * appears only when Show is called.
 */
using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;
using SpeedtrapAlertAndroid.Graphics;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class IconPicker
    {
        protected Context _Context;
        protected RecyclerView _ColorsRecycler;
        protected IconsListAdapter _Adapter;
        protected AlertDialog _Dialog;
        protected EventHandler<int> OnIconClick;

        public IList<IconListItem> Icons { get; set; }

        public IconPicker(IList<IconListItem> icons, int iconKey, Context context, int resId, int listId, uint defaultBackground, string title, string closeButtonText, EventHandler<int> onIconClick)
        {
            if (icons is null || icons.Count == 0)
                throw new ArgumentException();

            Icons = icons;
            OnIconClick = onIconClick;

            _Context = context;

            View contents = LayoutInflater.From(context).Inflate(resId, null);
            var builder = new AlertDialog.Builder(context)
                .SetTitle(title)
                .SetView(contents)
                .SetNegativeButton(closeButtonText, (EventHandler<DialogClickEventArgs>)null);

            _ColorsRecycler = contents.FindViewById<RecyclerView>(listId);
            _ColorsRecycler.SetLayoutManager(new GridLayoutManager(contents.Context, 6));
            // Selected is the position of the first icon whose Key equals iconKey. If no key
            // matches, FindIndex gives -1 and no cell is highlighted.
            _Adapter = new IconsListAdapter(icons, defaultBackground) { Selected = icons.Select(ic => ic.Key).ToList().FindIndex(key => key == iconKey) };
            _Adapter.IconClick += OnClick;
            _ColorsRecycler.SetAdapter(_Adapter);

            _Dialog = builder.Create();
        }

        public void Show()
        {
            _Dialog?.Show();
        }

        private void OnClick(object sender, int e)
        {
            _Dialog.Hide();
            // OnClick is the only handler on the adapter, so removing it means one picker reports
            // at most one choice.
            _Adapter.IconClick -= OnClick;
            // e is the adapter position and is mapped back to the icon's Key. For example,
            // position 3 reports Icons[3].Key.
            OnIconClick?.Invoke(this, Icons[e].Key);
        }
    }
}
