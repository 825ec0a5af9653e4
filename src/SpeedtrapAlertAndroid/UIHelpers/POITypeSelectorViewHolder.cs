/*
 * Holds the views of one POI type row with a checkbox and reports checkbox changes as a Check
 * event carrying the type code. A tap anywhere on the row flips the checkbox when it is enabled,
 * which raises Check through the CheckedChange handler. Both handlers do nothing while ViewModel
 * is null. This lets an adapter set the checkbox during binding without it being reported.
 */
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypeSelectorViewHolder : RecyclerView.ViewHolder
    {
        public event EventHandler<POITypeCheckEventArgs> Check;

        public POIType ViewModel { get; set; }
        public FrameLayout IconFrame { get; private set; }
        public ImageView Icon { get; private set; }
        public TextView Name { get; private set; }
        public TextView Code { get; private set; }
        public TextView Number { get; private set; }
        public CheckBox IsChecked { get; private set; }

        public POITypeSelectorViewHolder(View itemView) : base(itemView)
        {
            // Null until the adapter binds a POI type.
            ViewModel = null;
            IconFrame = itemView.FindViewById<FrameLayout>(Resource.Id.iconBg);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.iconImg);
            Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
            Code = itemView.FindViewById<TextView>(Resource.Id.txtCode);
            Number = itemView.FindViewById<TextView>(Resource.Id.txtNumber);
            IsChecked = itemView.FindViewById<CheckBox>(Resource.Id.cbCheck);
            IsChecked.CheckedChange += IsChecked_CheckedChange;
            itemView.Click += ItemView_Click;
        }

        private void IsChecked_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Checked changes made while ViewModel is null, as during binding, are not reported.
            if (ViewModel is not null)
                RaiseCheckedEvent(ViewModel.Code, e.IsChecked, sender as CheckBox);
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            // A disabled checkbox, used for types that are not allowed, also ignores taps on the
            // row.
            if (ViewModel is not null && IsChecked.Enabled)
                IsChecked.Checked = !IsChecked.Checked;
        }

        private void RaiseCheckedEvent(int code, bool isChecked, CheckBox checkbox) =>
            Check?.Invoke(this, new POITypeCheckEventArgs() { Code = code, IsChecked = isChecked, Toggle = checkbox });
    }
}
