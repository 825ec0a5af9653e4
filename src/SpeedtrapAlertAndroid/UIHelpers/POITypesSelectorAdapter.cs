/*
 * Shows POI types with checkboxes and keeps Selection, the list of checked type codes, in step
 * with the user's ticks. Codes in NotAllowed are shown disabled and unchecked. Each holder's Check
 * goes to OnCheck, which adds or removes the code and then raises POITypeCheck again.
 * UpdateSelection replaces the selection from outside and asks the RecyclerView to rebind only the
 * rows whose checked state changes.
 */
using Android.Graphics;
using Android.Graphics.Drawables;
using AndroidX.RecyclerView.Widget;
using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypesSelectorAdapter : RecyclerView.Adapter
    {
        private Dictionary<int, Bitmap> Icons;
        /// <summary>
        /// Null when no disallowed codes were given. Every check below treats null as allowing all
        /// codes.
        /// </summary>
        private HashSet<int> NotAllowed;

        public event EventHandler<POITypeCheckEventArgs> POITypeCheck;

        public List<POIType> ViewModel { get; set; }
        public List<int> Selection { get; set; }

        public override int ItemCount => ViewModel.Count;

        public POITypesSelectorAdapter(List<POIType> viewModel, Dictionary<int, Bitmap> icons, IEnumerable<int> selection, IEnumerable<int> notAllowed)
        {
            ViewModel = viewModel;
            Icons = icons;
            // A new list is built, so later changes to the caller's sequence do not affect
            // Selection.
            Selection = new List<int>(selection);
            // Мы можем получить список кодов, которые будет недопустимо использовать в условиях, которые выбирает пользователь.
            if (notAllowed is not null)
                NotAllowed = new HashSet<int>(notAllowed);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            POITypeSelectorViewHolder holder = new POITypeSelectorViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_pointype, parent, false));
            holder.Check += OnCheck;

            return holder;
        }

        public void UpdateSelection(IEnumerable<int> codes)
        {
            // The rows to refresh are the codes in exactly one of the old and new sets. For
            // example, old {1,2,3} and new {2,4} give same {2} and toRefresh {1,3,4}.
            var same = Selection.Intersect(codes).ToArray();
            var toRefresh = Selection.Except(same).ToHashSet();
            foreach (var c in codes.Except(same))
                toRefresh.Add(c);

            int size = ViewModel.Count;
            for (int i = 0; i < size; i++)
            {
                // Disallowed rows are skipped because they always show unchecked.
                if (toRefresh.Contains(ViewModel[i].Code) && (NotAllowed is null || !NotAllowed.Contains(ViewModel[i].Code)))
                    NotifyItemChanged(i);
            }

            // Selection is replaced after the notifications are queued. The rebinds run in a later
            // layout pass and read the new list.
            Selection.Clear();
            // Disallowed codes are dropped. For example, new {2,4} with NotAllowed {4} leaves
            // Selection as {2}.
            Selection.AddRange(codes.Where(c => NotAllowed is null || !NotAllowed.Contains(c)));
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Update page
            var viewHolder = holder as POITypeSelectorViewHolder;

            POIType viewModel = ViewModel[position];
            // Clearing ViewModel before Checked is set keeps the holder from reporting this bind
            // as a user check.
            viewHolder.ViewModel = null;

            var background = viewHolder.IconFrame.Background as GradientDrawable;
            background.SetColor(Color.Argb(ArgbHelper.Alpha(viewModel.ColorArgb),
                ArgbHelper.Red(viewModel.ColorArgb),
                ArgbHelper.Green(viewModel.ColorArgb),
                ArgbHelper.Blue(viewModel.ColorArgb)));
            viewHolder.Icon.SetImageBitmap(Icons[viewModel.IconIndex]);
            viewHolder.Name.Text = viewModel.Name;

            viewHolder.Code.Text = viewModel.Code.ToString();

            // Смотрим, запрещено ли выбирать этот тип, например, поскольку он уже задействован в других условиях
            if (NotAllowed is not null && NotAllowed.Contains(viewModel.Code))
            {
                viewHolder.IsChecked.Enabled = false;
                viewHolder.IsChecked.Clickable = false;
                // A disallowed code is forced unchecked without raising Check, and Selection is
                // not changed here.
                viewHolder.IsChecked.Checked = false;
            }
            else
            {
                viewHolder.IsChecked.Enabled = true;
                viewHolder.IsChecked.Clickable = true;
                // On a recycled holder the checkbox follows Selection, not its previous state.
                viewHolder.IsChecked.Checked = Selection.Contains(viewModel.Code);
            }

            // Restored last, so user taps are reported again.
            viewHolder.ViewModel = viewModel;
        }

        private void OnCheck(object sender, POITypeCheckEventArgs e)
        {
            if (e.IsChecked)
            {
                // Prevents duplicate codes if the same code is reported as checked twice.
                if (!Selection.Contains(e.Code))
                    Selection.Add(e.Code);
            }
            else
            {
                // List.Remove removes the first match and does nothing if the code is absent.
                Selection.Remove(e.Code);
            }

            // Raised after Selection is updated, so handlers see the new selection.
            RaisePOITypeCheckEvent(e);
        }

        private void RaisePOITypeCheckEvent(POITypeCheckEventArgs e) => POITypeCheck?.Invoke(this, e);
    }
}
