// Stand-in for the Android platform: AndroidX.RecyclerView. On the UI thread after an adapter is set or
// notifies a change, the list asks its adapter for the items and binds one view holder per item; its
// children are the item views, in order. Item drags go to the attached ItemTouchHelper's callback.
using Android.Content;
using Android.StandIn;
using Android.Util;
using Android.Views;

namespace AndroidX.RecyclerView.Widget
{
    public class RecyclerView : ViewGroup
    {
        private readonly List<ViewHolder> _Holders = new();
        private readonly Dictionary<int, List<Java.Lang.Object>> _Payloads = new();
        private Adapter _Adapter;
        private bool _LayoutPosted;

        public RecyclerView(Context context) : base(context)
        {
        }

        /// <summary>
        /// Whatever class app:layoutManager names, this stub makes a LinearLayoutManager and reads
        /// only android:orientation, with reverseLayout fixed at false; the platform builds the
        /// named class by reflection.
        /// </summary>
        public RecyclerView(Context context, IAttributeSet attrs) : base(context, attrs)
        {
            // app:layoutManager names the layout manager the list makes for itself (a linear one in the app's layouts).
            if (attrs?.GetAttributeValue(null, "layoutManager") != null)
            {
                CurrentLayoutManager = new LinearLayoutManager(context, attrs.GetAttributeValue(ResourceTable.AndroidNamespace, "orientation") == "horizontal" ? LinearLayoutManager.Horizontal : LinearLayoutManager.Vertical, false);
            }
        }

        /// <summary>
        /// Ignores defStyleAttr and reads no app:layoutManager attribute, unlike the two-argument
        /// constructor here and the platform's three-argument one, which creates the named layout
        /// manager.
        /// </summary>
        public RecyclerView(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public LayoutManager GetLayoutManager() => CurrentLayoutManager;

        internal LayoutManager CurrentLayoutManager { get; private set; }

        internal ItemTouchHelper TouchHelper { get; set; }

        public Adapter GetAdapter() => _Adapter;

        public void SetAdapter(Adapter adapter)
        {
            _Adapter?.Attached.Remove(this);
            foreach (var holder in _Holders)
            {
                RemoveView(holder.ItemView);
            }

            _Holders.Clear();
            _Adapter = adapter;
            _Adapter?.Attached.Add(this);
            RequestItems(-1, null);
        }

        public void SetLayoutManager(LayoutManager layout)
        {
            CurrentLayoutManager = layout;
            RequestItems(-1, null);
        }

        /// <summary>The holder bound to an adapter position, if shown.</summary>
        public ViewHolder FindViewHolderForAdapterPosition(int position) => position >= 0 && position < _Holders.Count ? _Holders[position] : null;

        internal void RequestItems(int position, Java.Lang.Object payload)
        {
            // A payload asks for a partial bind; a change without one asks for a full bind, which wins.
            if (position >= 0 && payload != null)
            {
                if (!_Payloads.TryGetValue(position, out var list))
                {
                    _Payloads[position] = list = new List<Java.Lang.Object>();
                }

                list?.Add(payload);
            }
            else if (position >= 0)
            {
                _Payloads[position] = null;
            }

            if (!_LayoutPosted)
            {
                _LayoutPosted = true;
                Platform.Post(LayoutItems);
            }
        }

        /// <summary>Binds a holder for each of the adapter's items, reusing holders of the same view type.</summary>
        private void LayoutItems()
        {
            _LayoutPosted = false;
            var payloads = new Dictionary<int, List<Java.Lang.Object>>(_Payloads);
            _Payloads.Clear();
            if (_Adapter == null || CurrentLayoutManager == null)
            {
                return;
            }

            var count = _Adapter.ItemCount;
            for (var position = 0; position < count; position++)
            {
                var viewType = _Adapter.GetItemViewType(position);
                var holder = position < _Holders.Count ? _Holders[position] : null;
                if (holder == null || holder.ItemViewType != viewType)
                {
                    if (holder != null)
                    {
                        RemoveView(holder.ItemView);
                    }

                    holder = _Adapter.OnCreateViewHolder(this, viewType);
                    holder.ItemViewType = viewType;
                    if (position < _Holders.Count)
                    {
                        _Holders[position] = holder;
                    }
                    else
                    {
                        _Holders.Add(holder);
                    }

                    AddView(holder.ItemView, position);
                    payloads.Remove(position);
                }

                holder.Owner = this;
                holder.Position = position;
                var itemPayloads = payloads.TryGetValue(position, out var list) && list != null ? list : new List<Java.Lang.Object>();
                _Adapter.OnBindViewHolder(holder, position, itemPayloads);
            }

            while (_Holders.Count > count)
            {
                var last = _Holders[^1];
                _Holders.RemoveAt(_Holders.Count - 1);
                last.Position = NoPosition;
                RemoveView(last.ItemView);
            }
        }

        public const int NoPosition = -1;

        public abstract class Adapter : Java.Lang.Object
        {
            internal readonly List<RecyclerView> Attached = new();

            public abstract int ItemCount { get; }

            public abstract ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType);

            public virtual void OnBindViewHolder(ViewHolder holder, int position)
            {
            }

            public virtual void OnBindViewHolder(ViewHolder holder, int position, IList<Java.Lang.Object> payloads) => OnBindViewHolder(holder, position);

            public virtual int GetItemViewType(int position) => 0;

            public virtual long GetItemId(int position) => NoPosition;

            public void NotifyDataSetChanged() => Changed(-1, null);

            public void NotifyItemChanged(int position) => Changed(position, null);

            public void NotifyItemChanged(int position, Java.Lang.Object payload) => Changed(position, payload);

            public void NotifyItemRangeChanged(int positionStart, int itemCount)
            {
                for (var i = 0; i < itemCount; i++)
                {
                    Changed(positionStart + i, null);
                }
            }

            /// <summary>
            /// Insert, range-insert, remove and move notices all rebind the whole list here, like
            /// NotifyDataSetChanged; the platform updates and animates only the items affected.
            /// </summary>
            public void NotifyItemInserted(int position) => Changed(-1, null);

            public void NotifyItemRangeInserted(int positionStart, int itemCount) => Changed(-1, null);

            public void NotifyItemRemoved(int position) => Changed(-1, null);

            public void NotifyItemMoved(int fromPosition, int toPosition) => Changed(-1, null);

            private void Changed(int position, Java.Lang.Object payload)
            {
                foreach (var view in Attached.ToArray())
                {
                    view.RequestItems(position, payload);
                }
            }
        }

        public abstract class ViewHolder : Java.Lang.Object
        {
            protected ViewHolder(View itemView)
            {
                ItemView = itemView ?? throw new Java.Lang.IllegalArgumentException("itemView may not be null");
            }

            public View ItemView { get; }

            public int ItemViewType { get; internal set; }

            internal RecyclerView Owner { get; set; }

            internal int Position { get; set; } = NoPosition;

            /// <summary>
            /// All three positions give the same value in this stub; on the platform they can
            /// differ while adapter updates are pending or when the adapter is nested in a
            /// ConcatAdapter.
            /// </summary>
            public int AbsoluteAdapterPosition => Position;

            public int BindingAdapterPosition => Position;

            public int LayoutPosition => Position;
        }

        /// <summary>
        /// Empty in this stub; the platform's LayoutManager measures and places the child views.
        /// </summary>
        public abstract class LayoutManager : Java.Lang.Object
        {
        }

        public abstract class ItemDecoration : Java.Lang.Object
        {
        }
    }

    public class LinearLayoutManager : RecyclerView.LayoutManager
    {
        public const int Horizontal = 0;
        public const int Vertical = 1;

        public LinearLayoutManager(Context context) : this(context, Vertical, false)
        {
        }

        public LinearLayoutManager(Context context, int orientation, bool reverseLayout)
        {
            Orientation = orientation;
            ReverseLayout = reverseLayout;
        }

        public int Orientation { get; set; }

        public bool ReverseLayout { get; set; }
    }

    public class GridLayoutManager : LinearLayoutManager
    {
        public GridLayoutManager(Context context, int spanCount) : base(context)
        {
            SpanCount = spanCount;
        }

        public GridLayoutManager(Context context, int spanCount, int orientation, bool reverseLayout) : base(context, orientation, reverseLayout)
        {
            SpanCount = spanCount;
        }

        public int SpanCount { get; set; }
    }

    public class ItemTouchHelper : RecyclerView.ItemDecoration
    {
        public const int Up = 1;
        public const int Down = 2;
        public const int Left = 4;
        public const int Right = 8;

        public ItemTouchHelper(Callback callback)
        {
            TouchCallback = callback;
        }

        internal Callback TouchCallback { get; }

        public void AttachToRecyclerView(RecyclerView recyclerView)
        {
            if (recyclerView != null)
            {
                recyclerView.TouchHelper = this;
            }
        }

        /// <summary>The user drags the item at one position over the one at another, then lets go.</summary>
        internal bool Drag(RecyclerView recyclerView, int from, int to)
        {
            var holder = recyclerView.FindViewHolderForAdapterPosition(from);
            var target = recyclerView.FindViewHolderForAdapterPosition(to);
            if (holder == null || target == null)
            {
                return false;
            }

            var dragFlags = TouchCallback.GetMovementFlags(recyclerView, holder) >> 16;
            var direction = to < from ? Up : Down;
            if ((dragFlags & direction) == 0)
            {
                return false;
            }

            var moved = TouchCallback.OnMove(recyclerView, holder, target);
            TouchCallback.ClearView(recyclerView, holder);
            return moved;
        }

        public abstract class Callback : Java.Lang.Object
        {
            public abstract int GetMovementFlags(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder);

            public abstract bool OnMove(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder, RecyclerView.ViewHolder target);

            public abstract void OnSwiped(RecyclerView.ViewHolder viewHolder, int direction);

            public virtual void ClearView(RecyclerView recyclerView, RecyclerView.ViewHolder viewHolder)
            {
            }

            /// <summary>One byte of directions per state, as the platform packs them: idle (both), swipe, drag.</summary>
            public static int MakeMovementFlags(int dragFlags, int swipeFlags) => (swipeFlags | dragFlags) | (swipeFlags << 8) | (dragFlags << 16);
        }
    }
}
