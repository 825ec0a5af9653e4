/*
 * Keeps one system notification in step with the primary warning. Each update either posts it
 * under a fixed id, titled with the speedtrap name and showing the distance or time text from
 * DistanceText, or cancels it. _NotificationState records whether a notification is showing, so a
 * cancel is sent only when this code has posted one.
 */
using Android.Content;
using AndroidX.Core.App;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.Services;

namespace SpeedtrapAlertAndroid.Warning
{
    /// <summary>
    /// The primary warning in the notification area ("Notifications" setting), with the popup's
    /// name and distance.
    /// </summary>
    public partial class WarningSystem
    {
        public const int ID_NOTIFICATION_WARNING = 102;

        protected WarningNotificationState _NotificationState;

        partial void UpdateNotification(IList<SpeedtrapWarning> warnings, int primary)
        {
            // A negative primary index means there is no primary warning, and it is checked before
            // warnings is indexed; the Notifications setting and the warning's Visualize flag must
            // also allow it.
            var warning = primary >= 0 && _Settings.ScreenNotifications && warnings[primary].Visualize ? warnings[primary] : null;
            var manager = (NotificationManager)_Context.GetSystemService(Context.NotificationService);
            if (warning == null)
            {
                if (_NotificationState == WarningNotificationState.Displayed)
                    manager.Cancel(ID_NOTIFICATION_WARNING);
                _NotificationState = WarningNotificationState.NoNotification;
                return;
            }

            // Posting again with the same id replaces the earlier notification, so each update
            // refreshes it in place.
            manager.Notify(ID_NOTIFICATION_WARNING, new NotificationCompat.Builder(_Context, SpeedtrapAlertLocationService.ID_NOTIFICATION_CHANNEL)
                .SetContentTitle(_AlertsManager.SpeedtrapName(warning.Speedtrap))
                .SetContentText(DistanceText(warning, _Location?.KalmanSpeed ?? 0))
                .SetSmallIcon(Resource.Mipmap.ic_launcher_round)
                .Build());
            _NotificationState = WarningNotificationState.Displayed;
        }
    }
}
