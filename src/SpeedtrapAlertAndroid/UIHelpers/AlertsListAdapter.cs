/*
 * Binds a list of Alert models to RecyclerView rows and forwards row events to a single pair of
 * adapter-level events. OnCreateViewHolder subscribes the adapter to each new holder's Activation
 * and Click events. The holder raises them only while its ViewModel is set. OnBindViewHolder
 * clears ViewModel before it writes the switch state and sets it again at the end, so setting the
 * switch in code never reports a user toggle. Per-alert counts, icons and priority icons come from
 * the data sources that are passed to the constructor or to SetDataSources.
 */
using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert.Alerts;
using AndroidX.AppCompat.Widget;
using System;
using System.Collections.Generic;
using AndroidX.RecyclerView.Widget;
using Android.Graphics;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using AndroidX.AppCompat.App;
using static Java.Util.Jar.Attributes;
using Android.Content;
using Android.Graphics.Drawables;
using static BraveRia.SpeedtrapAlert.DetectionEventArgs;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>
    /// Holds the views of one alert row and turns switch and row taps into events carrying the
    /// bound alert's Id.
    /// </summary>
    public class AlertViewHolder : RecyclerView.ViewHolder
    {
        public event EventHandler<AlertActivationEventArgs> Activation;
        public event EventHandler<Guid> Click;

        public Alert ViewModel { get; set; }
        public FrameLayout IconFrame { get; private set; }
        public ImageView Icon { get; private set; }
        public ImageView Priority { get; private set; }
        public TextView Name { get; private set; }
        public TextView Summary { get; private set; }
        public SwitchCompat IsActiveSwitch { get; private set; }

        public AlertViewHolder(View itemView) : base(itemView)
        {
            ViewModel = null;
            IconFrame = itemView.FindViewById<FrameLayout>(Resource.Id.FrameLayout);
            Icon = itemView.FindViewById<ImageView>(Resource.Id.ImageView_Icon);
            Priority = itemView.FindViewById<ImageView>(Resource.Id.ImageView_PriorityIcon);
            Name = itemView.FindViewById<TextView>(Resource.Id.TextView_Name);
            Summary = itemView.FindViewById<TextView>(Resource.Id.TextView_Summary);
            IsActiveSwitch = itemView.FindViewById<SwitchCompat>(Resource.Id.Switch_IsActive);

            // Subscribed once per holder in the constructor; the holder may later be rebound to
            // other alerts, so the handlers read the current ViewModel instead of capturing one.
            IsActiveSwitch.CheckedChange += IsActiveSwitch_CheckedChange;
            itemView.Click += ItemView_Click;
        }

        private void IsActiveSwitch_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // ViewModel is null while OnBindViewHolder is setting Checked, which stops a
            // programmatic change from being reported as an activation.
            if (ViewModel != null)
                RaiseActivationEvent(ViewModel.Id, e.IsChecked, sender as SwitchCompat);
        }

        private void ItemView_Click(object sender, EventArgs e)
        {
            if (ViewModel != null)
                RaiseClickEvent(ViewModel.Id);
        }

        private void RaiseActivationEvent(Guid id, bool isChecked, SwitchCompat toggle)
        {
            // Passes the switch along so a subscriber can act on the exact toggle, for example to
            // revert it.
            Activation?.Invoke(this, new AlertActivationEventArgs() { Id = id, IsChecked = isChecked, Toggle = toggle });
        }

        private void RaiseClickEvent(Guid id)
        {
            Click?.Invoke(this, id);
        }

    }

    /// <summary>
    /// Event data for a row's switch: the alert Id, the new checked state and the switch that
    /// changed.
    /// </summary>
    public class AlertActivationEventArgs
    {
        public Guid Id { get; set; }
        public bool IsChecked { get; set; }
        public SwitchCompat Toggle { get; set; }
    }

    public class AlertsListAdapter : RecyclerView.Adapter
    {
        public event EventHandler<AlertActivationEventArgs> AlertActivation;
        public event EventHandler<Guid> AlertClick;

        private IList<Alert> ViewModel;
        /// <summary>
        /// Number shown for each alert in its summary, keyed by alert Id; may be null.
        /// </summary>
        Dictionary<Guid, int> Amounts;
        /// <summary>
        /// Row icon per alert IconIndex; every index used by an alert must be present, or the
        /// dictionary indexer throws on bind.
        /// </summary>
        Dictionary<int, Bitmap> Icons;
        /// <summary>
        /// Indexed by the int value of Alert.Priority.
        /// </summary>
        IList<Bitmap> PriorityIcons;


        public AlertsListAdapter(IList<Alert> viewModel, Dictionary<Guid, int> amounts, Dictionary<int, Bitmap> icons, IList<Bitmap> priorityIcons): base()
        {
            ViewModel = viewModel;
            Amounts = amounts;
            Icons = icons;
            PriorityIcons = priorityIcons;
        }

        public override int ItemCount => ViewModel.Count;

        /// <summary>
        /// When changed is true the existing rows are redrawn; otherwise the whole list is
        /// announced as newly inserted starting at position 0.
        /// </summary>
        public void SetDataSources(IList<Alert> viewModel, Dictionary<Guid, int> amounts, Dictionary<int, Bitmap> icons, IList<Bitmap> priorityIcons, bool changed)
        {
            ViewModel = viewModel;
            Amounts = amounts;
            Icons = icons;
            PriorityIcons = priorityIcons;
            if (changed)
                NotifyItemRangeChanged(0, ViewModel.Count);
            else
                NotifyItemRangeInserted(0, ViewModel.Count);
        }

        /// <summary>
        /// Replaces only the counts and redraws every row so the summaries pick up the new numbers.
        /// </summary>
        public void SetAmountStats(Dictionary<Guid, int> amounts)
        {
            Amounts = amounts;
            NotifyItemRangeChanged(0, ViewModel.Count);
        }

        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            View itemview = LayoutInflater.From(parent.Context).Inflate(Resource.Layout.listitem_alert, parent, false);
            var vh = new AlertViewHolder(itemview);
            vh.Activation += OnActivation;
            vh.Click += OnClick;
            return vh;
        }

        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            AlertViewHolder h = holder as AlertViewHolder;
            Alert alert = ViewModel[position];

            // Detached first so the Checked assignment below does not raise Activation.
            h.ViewModel = null;

            GradientDrawable background = (GradientDrawable)h.IconFrame.Background;
            var alpha = ArgbHelper.Alpha(alert.ColorArgb);
            // Alerts hidden on the map get a fainter icon background: an alpha of 255 becomes 127.
            if (alert.HideOnMap)
                alpha = (byte)(alpha / 2);
            background.SetColor(Color.Argb(alpha, ArgbHelper.Red(alert.ColorArgb), ArgbHelper.Green(alert.ColorArgb), ArgbHelper.Blue(alert.ColorArgb)));

            h.Icon.SetImageBitmap(Icons[alert.IconIndex]);
            h.Priority.SetImageBitmap(PriorityIcons[(int)alert.Priority]);
            h.Name.Text = alert.Name;
            h.IsActiveSwitch.Checked = alert.Active;

            string amount;
            int amountValue;
            // Appends the count between punctuation spaces (U+2008), for example summary + " /
            // [3]"; an alert with no entry, or a null Amounts, shows [0].
            if ((Amounts != null) && Amounts.TryGetValue(alert.Id, out amountValue))
                amount = $"\u2008/\u2008[{amountValue}]";
            else
                amount = "\u2008/\u2008[0]";

            h.Summary.Text = alert.Summary + amount;
            // Reattaching only after all the views are set means user toggles are reported from
            // now on.
            h.ViewModel = alert;
        }

        void OnActivation(object sender, AlertActivationEventArgs e)
        {
            RaiseAlertActivationEvent(e);
        }

        void OnClick(object sender, Guid id)
        {
            RaiseAlertClickEvent(id);
        }

        private void RaiseAlertActivationEvent(AlertActivationEventArgs e)
        {
            AlertActivation?.Invoke(this, e);
        }

        private void RaiseAlertClickEvent(Guid id)
        {
            AlertClick?.Invoke(this, id);
        }

    }

}
