/*
 * Holds the views of one POI type row with an activation switch and reports two separate events.
 * Activation carries the type code and the new switch state when the switch changes. Click carries
 * the type code when the row itself is tapped. Both are silent while ViewModel is null, and
 * POITypesListAdapter relies on this while it sets the switch during binding.
 */
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.POI;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypeViewHolder : RecyclerView.ViewHolder
    {
        public event EventHandler<POITypeActivationEventArgs> Activation;
        public event EventHandler<int> Click;

        public POIType ViewModel { get; set; }
        public FrameLayout IconFrame { get; private set; }
        public ImageView Icon { get; private set; }
        public TextView Name { get; private set; }
        public TextView Code { get; private set; }
        public TextView Number { get; private set; }
        public SwitchCompat IsActiveSwitch { get; private set; }

        public POITypeViewHolder(View itemView) : base(itemView) 
        {
            // Null until the adapter binds a POI type, so no event fires before then.
            ViewModel = null;
            IconFrame = itemView.FindViewById<FrameLayout>(Resource.Id.iconBg);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.iconImg);
            Name = itemView.FindViewById<TextView>(Resource.Id.txtName);
            Code = itemView.FindViewById<TextView>(Resource.Id.txtCode);
            Number = itemView.FindViewById<TextView>(Resource.Id.txtNumber);
            IsActiveSwitch = itemView.FindViewById<SwitchCompat>(Resource.Id.swtIsActive);
            IsActiveSwitch.CheckedChange += IsActiveSwitch_CheckedChange;
            itemView.Click += ItemView_Click;
        }

        private void IsActiveSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // The changed switch is passed along so handlers can reach it directly.
            if (ViewModel is not null)
                RaiseActivationEvent(ViewModel.Code, e.IsChecked, sender as SwitchCompat);
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            // A row tap only reports the code and does not flip the switch.
            if (ViewModel is not null)
                RaiseClickEvent(ViewModel.Code);
        }

        private void RaiseActivationEvent(int code, bool isChecked, SwitchCompat toggle) =>
            Activation?.Invoke(this, new POITypeActivationEventArgs() { Code = code, IsChecked = isChecked, Toggle = toggle });

        private void RaiseClickEvent(int code) => Click?.Invoke(this, code);
    }
}
