/*
 * Ways the app was launched, spaced by tens; Normal is zero.
 */
namespace SpeedtrapAlertAndroid
{
    public enum LaunchMethod
    {
        Normal = 0,
        Widget = 10,
        BluetoothAutostart = 20
    }
}
