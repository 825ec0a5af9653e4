using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.Views;
using Android.Widget;

using AndroidX.AppCompat.App;
using AndroidX.RecyclerView.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>The device view holder</summary>
    public class BTDeviceSelectorViewHolder : RecyclerView.ViewHolder
    {
        /// <summary>Event for the checked state change</summary>
        public event EventHandler<BTDeviceCheckEventArgs> Check;

        /// <summary>Access to the underlying view model</summary>
        public BTDeviceViewModel ViewModel { get; set; }

        /// <summary>Access to the device icon</summary>
        public ImageView Icon { get; private set; }

        /// <summary>Access to the display name</summary>
        public TextView Name { get; private set; }

        /// <summary>Acces to the checkbox</summary>
        public CheckBox IsChecked { get; private set; }

        /// <summary>Initializing constructor</summary>
        /// <param name="itemView">The top level view</param>
        public BTDeviceSelectorViewHolder(View itemView) : base(itemView)
        {
            // Default
            ViewModel = null;

            // Find the corresponding views and attach callbacks
            Icon = itemView.FindViewById<ImageView>(Resource.Id.bt_device_selector_item_icon);
            // The name and checkbox IDs use the bt_product_selector prefix while the icon uses
            // bt_device_selector; the item layout has to define these exact IDs.
            Name = itemView.FindViewById<TextView>(Resource.Id.bt_product_selector_item_name);
            IsChecked = itemView.FindViewById<CheckBox>(Resource.Id.bt_product_selector_item_checkbox);
            // A checked change from the user and one from a bind both arrive here;
            // RaiseCheckedEvent drops the bind-time ones because ViewModel is null during binding.
            IsChecked.CheckedChange += IsChecked_CheckedChange;
            // A tap on the row flips the checkbox, which runs the same CheckedChange path, so a
            // row tap and a checkbox tap update the selection the same way.
            itemView.Click += ItemView_Click;
        }

        /// <summary>Invoked when the checked state of the bound item changes</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="e">Event arguments for the event</param>
        private void IsChecked_CheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
        {
            // Forward to a view model aware event
            RaiseCheckedEvent(ViewModel, e.IsChecked, sender as CheckBox);
        }

        /// <summary>Invoked when the view is clicked</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="e">Event arguments for the event</param>
        private void ItemView_Click(object sender, EventArgs e)
        {
            // Toggle the checked state to invoke the regular events
            IsChecked.Checked = !IsChecked.Checked;
        }

        /// <summary>Transforms the checked event to a view model aware event</summary>
        /// <param name="viewModel">The view model of the callback</param>
        /// <param name="isChecked">The check state of the item</param>
        private void RaiseCheckedEvent(BTDeviceViewModel viewModel, bool isChecked, CheckBox checkbox)
        {
            // Only if there is a view model
            if (viewModel != null)
            {
                // Transform to a view model aware callback
                Check?.Invoke(this, new BTDeviceCheckEventArgs() { DeviceAddress = viewModel.DeviceAddress, IsChecked = isChecked, Toggle = checkbox });
            }
        }
    }

    /// <summary>Event handler arguments for device check state changes</summary>
    public class BTDeviceCheckEventArgs
    {
        /// <summary>Device address</summary>
        public string DeviceAddress { get; set; }

        /// <summary>New state of the checkbox</summary>
        public bool IsChecked { get; set; }

        /// <summary>The check box itself</summary>
        public CheckBox Toggle { get; set; }
    }

    /// <summary>Recyclable view adapter for the bluetooth device selection dialog</summary>
    public class BTDeviceSelectorAdapter : RecyclerView.Adapter
    {
        /// <summary>Initializing constructor</summary>
        /// <param name="viewModel">The backing view model</param>
        /// <param name="selection">Initial selection</param>
        public BTDeviceSelectorAdapter(IEnumerable<BTDeviceViewModel> viewModel, IEnumerable<string> selection)
        {
            // Default
            ViewModel = viewModel.ToArray();

            // Initial selection
            Selection = new List<string>(selection);
        }

        /// <summary>Access to the device view model</summary>
        public BTDeviceViewModel[] ViewModel { get; set; }

        /// <summary>The list of selected device IDS</summary>
        public List<string> Selection { get; set; }

        /// <summary>Return the number of items in the list</summary>
        public override int ItemCount => ViewModel.Length;

        /// <summary>Creates a new view holder for item views</summary>
        /// <param name="parent">The containing view</param>
        /// <param name="viewType">View type ID to create the holder for</param>
        /// <returns>A new view holder</returns>
        public override RecyclerView.ViewHolder OnCreateViewHolder(ViewGroup parent, int viewType)
        {
            // Create the view holder for view types
            BTDeviceSelectorViewHolder holder = new BTDeviceSelectorViewHolder(LayoutInflater.From(parent.Context).Inflate(Resource.Layout.bt_device_selector_item, parent, false));

            // Hook into the check event
            holder.Check += OnCheck;

            // Return the view hoder
            return holder;
        }

        /// <summary>Binds the content of a given view model to a view holder</summary>
        /// <param name="holder">The view holder to bind the view model to</param>
        /// <param name="position">The index within the view models to bind the view holder to</param>
        public override void OnBindViewHolder(RecyclerView.ViewHolder holder, int position)
        {
            // The cast assumes every holder came from OnCreateViewHolder; any other holder type
            // would give null here and throw on the next access.
            BTDeviceSelectorViewHolder deviceHolder = holder as BTDeviceSelectorViewHolder;
            BTDeviceViewModel vm = ViewModel[position];

            // Disable the change event
            deviceHolder.ViewModel = null;

            // Set content
            deviceHolder.Icon.Alpha = vm.IsConnected ? 1 : 0.33f;
            // Recycled holders keep the last item's state, so every visible property is set again
            // on each bind.
            deviceHolder.Name.Text = vm.DeviceName;
            deviceHolder.IsChecked.Enabled = true;
            deviceHolder.IsChecked.Clickable = true;
            // Setting Checked raises CheckedChange, but ViewModel is null at this point, so a
            // recycled row never writes into Selection.
            deviceHolder.IsChecked.Checked = Selection.Contains(vm.DeviceAddress);

            // Enable the events
            deviceHolder.ViewModel = vm;
        }

        /// <summary>Event handler for device selection state changes in the view holders</summary>
        /// <param name="sender">The object invoking the event</param>
        /// <param name="e">Event arguments for the event</param>
        private void OnCheck(object sender, BTDeviceCheckEventArgs e)
        {
            // Check or uncheck the list entry
            if (e.IsChecked)
            {
                // Addresses are stored at most once, so the array passed to the OK callback has no
                // duplicates even after repeated toggling.
                if (!Selection.Contains(e.DeviceAddress))
                {
                    Selection.Add(e.DeviceAddress);
                }
            }
            else
            {
                // Remove is a no-op when the address is absent, so unchecking an unselected row is
                // harmless.
                Selection.Remove(e.DeviceAddress);
            }
        }
    }

    /// <summary>Helper class for bluetooth device selection</summary>
    public class BTDeviceSelector
    {
        /// <summary>The backing context</summary>
        protected Context _Context;
        /// <summary>
        /// The adapter holds the only live selection; the dialog reads it only when OK is pressed.
        /// </summary>
        protected RecyclerView _DevicesRecycler;
        protected BTDeviceSelectorAdapter _Adapter;
        protected AlertDialog _Dialog;

        /// <summary>Constructs a device selector</summary>
        /// <param name="devices">List of available devices</param>
        /// <param name="context">The context of the picker</param>
        /// <param name="resId">ID of the layout to display</param>
        /// <param name="listId">ID of the list within the inflated views</param>
        /// <param name="title">The caption of the dialog</param>
        /// <param name="okButtonText">Text of the ok button</param>
        /// <param name="cancelButtonText">Text of the cancel button</param>
        /// <param name="onSelection">Callback with the list of selected device addresses</param>
        public BTDeviceSelector(IEnumerable<BTDeviceViewModel> devices, Context context, int resId, int listId, string title, string okButtonText, string cancelButtonText, EventHandler<string[]> onSelection)
        {
            _Context = context;
            View view = LayoutInflater.From(context).Inflate(resId, null);
            AlertDialog.Builder builder = new AlertDialog.Builder(context)
                                                         .SetTitle(title)
                                                         .SetView(view)
                                                         .SetNegativeButton(cancelButtonText, (EventHandler<DialogClickEventArgs>)null)
                                                         .SetPositiveButton(okButtonText, (sender, e) =>
                                                                                          {
                                                                                              // _Adapter is assigned after this lambda is created
                                                                                              // but before the dialog can be shown, so it is set
                                                                                              // by the time OK runs. Cancel passes a null handler,
                                                                                              // so the callback is never invoked and the edits are
                                                                                              // dropped.
                                                                                              onSelection(this, _Adapter.Selection.ToArray());
                                                                                          });
            // The initial selection comes from the IsChecked flags, and the devices sequence is
            // enumerated more than once, so it must give the same items each time.
            _Adapter = new BTDeviceSelectorAdapter(devices, devices.Where(d => d.IsChecked).Select(d => d.DeviceAddress));
            _DevicesRecycler = view.FindViewById<RecyclerView>(listId);
            _DevicesRecycler.SetLayoutManager(new LinearLayoutManager(context));
            _DevicesRecycler.SetAdapter(_Adapter);
            _Dialog = builder.Create();
        }

        /// <summary>Shows the dialog</summary>
        public void Show()
        {
            _Dialog?.Show();
        }
    }
}
