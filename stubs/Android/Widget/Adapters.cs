// Stand-in for the Android platform: adapter views (Spinner, ListView) and array adapters. A spinner
// reports a new selection with ItemSelected on the UI thread, as after a layout pass.
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public interface IAdapter : Runtime.IJavaObject
    {
        int Count { get; }

        Java.Lang.Object GetItem(int position);

        long GetItemId(int position);

        View GetView(int position, View convertView, ViewGroup parent);
    }

    public interface IListAdapter : IAdapter
    {
    }

    public interface ISpinnerAdapter : IAdapter
    {
        View GetDropDownView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter, ISpinnerAdapter
    {
        public abstract int Count { get; }

        public abstract Java.Lang.Object GetItem(int position);

        public abstract long GetItemId(int position);

        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public virtual View GetDropDownView(int position, View convertView, ViewGroup parent) => GetView(position, convertView, parent);
    }

    public class ArrayAdapter : BaseAdapter
    {
        private readonly Context _Context;
        private readonly int _Resource;

        public ArrayAdapter(Context context, int resource, IList<object> objects)
        {
            _Context = context;
            _Resource = resource;
            Items = objects;
        }

        internal IList<object> Items { get; }

        public Context Context => _Context;

        public override int Count => Items.Count;

        public override Java.Lang.Object GetItem(int position) => Items[position] as Java.Lang.Object ?? new Java.Lang.Object(Items[position]);

        public override long GetItemId(int position) => position;

        /// <summary>A text view showing the item's text, in the item layout's first text view if the app gave one.</summary>
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            // Unlike Android's ArrayAdapter, which always inflates its resource, a layout whose
            // name starts with "android:" or is unknown to the resource table is not inflated
            // here; a bare TextView with the Text1 id is used in its place.
            var view = convertView ?? (ResourceTable.NameOf(_Resource)?.Name.StartsWith("android:", StringComparison.Ordinal) != false
                ? new TextView(_Context) { Id = Android.Resource.Id.Text1 }
                : LayoutInflater.From(_Context).Inflate(_Resource, parent, false));
            var text = view as TextView ?? view.FindViewById<TextView>(Android.Resource.Id.Text1);
            // A view with no TextView gets no item text and no error here, while Android's
            // ArrayAdapter throws IllegalStateException.
            if (text != null)
            {
                text.Text = Items[position]?.ToString();
            }

            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects.Cast<object>().ToList())
        {
        }

        public ArrayAdapter(Context context, int textViewResourceId, IList<T> objects) : base(context, textViewResourceId, objects.Cast<object>().ToList())
        {
        }

        public new T GetItem(int position) => (T)Items[position];
    }

    public abstract class AdapterView : ViewGroup
    {
        public const int InvalidPosition = -1;

        private int _Selected = InvalidPosition;
        private int _Reported = InvalidPosition;
        private bool _CheckPosted;

        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public event EventHandler<ItemSelectedEventArgs> ItemSelected;

        public event EventHandler<NothingSelectedEventArgs> NothingSelected;

        public event EventHandler<ItemClickEventArgs> ItemClick;

        internal abstract IAdapter RawAdapter { get; }

        public int Count => RawAdapter?.Count ?? 0;

        public int SelectedItemPosition => _Selected;

        public Java.Lang.Object SelectedItem => _Selected >= 0 && _Selected < Count ? RawAdapter.GetItem(_Selected) : null;

        public virtual void SetSelection(int position)
        {
            _Selected = position >= 0 && position < Count ? position : InvalidPosition;
            ReportSelectionLater();
        }

        /// <summary>A tap on an item of the list.</summary>
        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null)
            {
                return false;
            }

            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        internal void AdapterChanged()
        {
            // Unlike Android's spinner, which moves the selection to 0 whenever a non-empty
            // adapter is set, this keeps the old position where it fits. A selection of 2 stays 2
            // with a new five-item adapter, and a selection of 7 becomes 2 with a three-item
            // adapter.
            _Selected = Count > 0 ? Math.Clamp(_Selected, 0, Count - 1) : InvalidPosition;
            ReportSelectionLater();
        }

        private void ReportSelectionLater()
        {
            if (_CheckPosted)
            {
                return;
            }

            _CheckPosted = true;
            Platform.Post(() =>
            {
                _CheckPosted = false;
                if (_Reported == _Selected)
                {
                    return;
                }

                _Reported = _Selected;
                if (_Selected >= 0)
                {
                    // The selected view is always passed as null here, where Android normally
                    // passes the spinner's view for the selected item.
                    ItemSelected?.Invoke(this, new ItemSelectedEventArgs(this, null, _Selected, RawAdapter.GetItemId(_Selected)));
                }
                else
                {
                    NothingSelected?.Invoke(this, new NothingSelectedEventArgs(this));
                }
            });
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }

        public class NothingSelectedEventArgs : EventArgs
        {
            public NothingSelectedEventArgs(AdapterView parent)
            {
                Parent = parent;
            }

            public AdapterView Parent { get; }
        }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id)
            {
                Parent = parent;
                View = view;
                Position = position;
                Id = id;
            }

            public AdapterView Parent { get; }

            public View View { get; }

            public int Position { get; }

            public long Id { get; }
        }
    }

    public abstract class AdapterView<T> : AdapterView where T : class, IAdapter
    {
        private T _Adapter;

        protected AdapterView(Context context) : base(context)
        {
        }

        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public T Adapter
        {
            get => _Adapter;
            set
            {
                _Adapter = value;
                AdapterChanged();
            }
        }

        internal override IAdapter RawAdapter => _Adapter;
    }

    public abstract class AbsSpinner : AdapterView<ISpinnerAdapter>
    {
        protected AbsSpinner(Context context) : base(context)
        {
        }

        protected AbsSpinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            var entries = new AttributeReader(attrs).Id("entries");
            if (entries.HasValue && entries.Value != 0)
            {
                Adapter = new ArrayAdapter<string>(context, Android.Resource.Layout.SimpleSpinnerItem, context.Resources.GetTextArray(entries.Value));
            }
        }
    }

    public class Spinner : AbsSpinner
    {
        public Spinner(Context context) : base(context)
        {
        }

        public Spinner(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public Spinner(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        internal override bool ClickableByDefault => true;
    }

    public abstract class AbsListView : AdapterView<IListAdapter>
    {
        protected AbsListView(Context context) : base(context)
        {
        }

        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context)
        {
        }

        public ListView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public ListView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }
    }
}
