/*
 * Shows a list of POI types with their icon, name, code, point count and activation switch. Icons
 * are looked up by each type's IconIndex and counts by its Code. The count dictionary may be null.
 * Each holder's Activation and Click events are forwarded unchanged as POITypeActivation and
 * POITypeClick. During binding, the holder's ViewModel is cleared first and restored last, so
 * setting the switch on a recycled holder is not reported as a user change.
 */
using Android.Graphics;
using AndroidX.RecyclerView.Widget;
using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypesListAdapter : RecyclerView.Adapter
    {
        private List<POIType> ViewModel;
        private Dictionary<int, int> Amounts;
        private Dictionary<int, Bitmap> Icons;

        public POITypesListAdapter(List<POIType> viewModel, Dictionary<int, int> amounts, Dictionary<int, Bitmap> icons)
        {
            ViewModel = viewModel;
            Amounts = amounts;
            Icons = icons;
        }

        public event EventHandler<POITypeActivationEventArgs> POITypeActivation;
        public event EventHandler<int> POITypeClick;

        public override int ItemCount => ViewModel.Count;

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            POITypeViewHolder holder = new POITypeViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.item_poi, parent, false));
            holder.Activation += OnActivation;
            holder.Click += OnClick;

            return holder;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // Update page
            var viewHolder = holder as POITypeViewHolder;

            POIType viewModel = ViewModel[position];
            // Clearing this silences the switch handler while Checked is set below. Without it,
            // recycling a row would report an activation for the type it showed before.
            viewHolder.ViewModel = null;

            var background = viewHolder.IconFrame.Background as Android.Graphics.Drawables.GradientDrawable;

            // Types hidden on the map get half their alpha through integer division. For example,
            // 255 becomes 127.
            byte alpha = ArgbHelper.Alpha(viewModel.ColorArgb);
            if (viewModel.HideOnMap)
            {
                // Make icon semitransparent
                alpha /= 2;
            }

            background.SetColor(Color.Argb(alpha,
                ArgbHelper.Red(viewModel.ColorArgb),
                ArgbHelper.Green(viewModel.ColorArgb),
                ArgbHelper.Blue(viewModel.ColorArgb)));

            // Icons needs an entry for every IconIndex in the list, since the dictionary indexer
            // throws on a missing key.
            viewHolder.Icon.SetImageBitmap(Icons[viewModel.IconIndex]);
            viewHolder.Name.Text = viewModel.Name;

            viewHolder.Code.Text = viewModel.Code.ToString();

            // The switch shows the type as active when it is not Disabled.
            viewHolder.IsActiveSwitch.Checked = !viewModel.Disabled;

            if (Amounts is not null &&
                Amounts.TryGetValue(viewModel.Code, out int amount))
            {
                // The text is built from slashes padded with U+2008 spaces. It holds the hidden
                // label if HideOnMap is set, then the count in brackets. For example, a count of
                // 12 gives "/ [12]", or "/ label / [12]" when hidden.
                viewHolder.Number.Text = (viewModel.HideOnMap ? ("\u2008/\u2008" + POIType.HiddenOnMapLabel) : string.Empty) + "\u2008/\u2008[" + amount.ToString() + "]";
            }
            else
            {
                // A null Amounts dictionary, or a code missing from it, shows a count of 0.
                viewHolder.Number.Text = (viewModel.HideOnMap ? ("\u2008/\u2008" + POIType.HiddenOnMapLabel) : string.Empty) + "\u2008/\u2008[0]";
            }

            // Set last, so events from the holder work again for user actions.
            viewHolder.ViewModel = viewModel;
        }

        private void OnActivation(object sender, POITypeActivationEventArgs e)
        {
            RaisePOITypeActivationEvent(e);
        }

        private void OnClick(object sender, int code)
        {
            RaisePOITypeClickEvent(code);
        }

        private void RaisePOITypeActivationEvent(POITypeActivationEventArgs e) => POITypeActivation?.Invoke(this, e);
        private void RaisePOITypeClickEvent(int code) => POITypeClick?.Invoke(this, code);
    }
}
