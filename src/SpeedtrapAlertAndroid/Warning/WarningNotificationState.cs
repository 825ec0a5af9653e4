/*
 * Notification states in order, none, required, displayed; zero is NoNotification.
 */
namespace SpeedtrapAlertAndroid.Warning
{
    public enum WarningNotificationState
    {
        NoNotification = 0,
        Required = 1,
        Displayed = 2
    }
}
