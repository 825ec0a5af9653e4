/*
 * Plain data for one Bluetooth device row: address, name, connection state and selection.
 */
namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class BTDeviceViewModel
    {
        public string DeviceAddress { get; set; }
        public string DeviceName { get; set; }
        public bool IsConnected { get; set; }
        public bool IsChecked { get; set; }
    }
}
