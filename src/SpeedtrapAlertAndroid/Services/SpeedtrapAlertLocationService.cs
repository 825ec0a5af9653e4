/*
 * Runs location tracking as a foreground service with an ongoing notification, and drives a
 * 10-second timer whose ticks advance the provider's TimerCounter and pass the provider to
 * NextTimerInterval subscribers. Clients move the service into or out of the foreground through
 * intent actions and reach the instance through the binder returned by OnBind. LocProvider is
 * assigned from outside and must be set before StartLocationUpdates, StartTimerUpdates or
 * StopTimerUpdates run. StopTimerUpdates also needs an earlier StartTimerUpdates, because it uses
 * the timer directly. Stopping raises ServiceStopped before the notification is removed and the
 * service stops itself.
 */
using System;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using SpeedtrapAlertAndroid.LocationProvider;
using System.Threading;
using Java.Lang;
using Android.Net;
using Android.Media;
using Android.Locations;
using Android.Gms.Location;
using Android.Content.PM;
using static Android.Icu.Text.ListFormatter;
using Android.Text.Method;
using Android.Hardware.Lights;
using Android.Graphics;
using System.Net.Http;
using AndroidX.Core.App;
using AndroidX.Core.Content.PM;

namespace SpeedtrapAlertAndroid.Services
{
    /// <summary>
    /// Declares the location foreground-service type, the same type passed to StartForeground on
    /// Android Q and later.
    /// </summary>
    [Service(ForegroundServiceType = ForegroundService.TypeLocation)]
    public class SpeedtrapAlertLocationService : Service
    {
        /// <summary>
        /// Supplies location updates and holds the TimerCounter that the timer advances; it is
        /// cleared in OnDestroy.
        /// </summary>
        public GenericLocationProvider LocProvider { get; set; }
        /// <summary>
        /// Action that puts the service in the foreground; the stop action below is also sent by
        /// the notification's close button.
        /// </summary>
        public const string ACTION_STARTFOREGROUND = "com.braveria.speedtraps.alertservice.action.startforeground";
        public const string ACTION_STOPFOREGROUND = "com.braveria.speedtraps.alertservice.action.stopforeground";
        public const string ACTION_MAIN = "com.braveria.speedtraps.alertservice.action.main";
        public const int ID_NOTIFICATION_ALERTSERVICE = 101;
        public const string ID_NOTIFICATION_CHANNEL = "SPEEDTRAP_ALERT_SERVICE";
        public const string NAME_NOTIFICATION_CHANNEL = "Speedtrap Alert service";
        public event System.EventHandler ServiceStopped;

        /// <summary>
        /// Holds the most recent binder; OnBind creates a new one on every bind.
        /// </summary>
        protected IBinder _Binder;
        /// <summary>
        /// Created on the first StartTimerUpdates and reused afterwards; disposed and cleared in
        /// OnDestroy.
        /// </summary>
        protected System.Threading.Timer _Timer;

        /// <summary>
        /// Raised on each timer tick, after TimerCounter has been incremented, with the provider as
        /// the argument; handlers run on a thread-pool thread.
        /// </summary>
        public event System.EventHandler<GenericLocationProvider> NextTimerInterval;

        /// <summary>
        /// A null intent, such as when the system recreates this sticky service, or an unknown
        /// action does nothing but keep the service sticky.
        /// </summary>
        public override StartCommandResult OnStartCommand(Intent intent, StartCommandFlags flags, int startId)
        {
            if (intent != null && !string.IsNullOrEmpty(intent.Action))
            {
                if (intent.Action == ACTION_STARTFOREGROUND)
                {
                    var notificationIntent = new Intent(this, typeof(Activities.MainActivity));
                    notificationIntent.SetAction(Intent.ActionMain);
                    notificationIntent.AddCategory(Intent.CategoryLauncher);
                    notificationIntent.AddFlags(ActivityFlags.NewTask);
                    var pendingIntent = PendingIntent.GetActivity(this, 0, notificationIntent, PendingIntentFlags.Immutable);
                    var stopIntent = new Intent(this, typeof(SpeedtrapAlertLocationService));
                    stopIntent.SetAction(ACTION_STOPFOREGROUND);
                    // CancelCurrent replaces any earlier stop intent, so the close button always
                    // carries a fresh one.
                    var stopPendingIntent = PendingIntent.GetService(this, 0, stopIntent, PendingIntentFlags.CancelCurrent | PendingIntentFlags.Immutable);
                    var channelId = ID_NOTIFICATION_CHANNEL;
                    NotificationChannel channel = new NotificationChannel(channelId, NAME_NOTIFICATION_CHANNEL, NotificationImportance.Default)
                    {
                        LockscreenVisibility = NotificationVisibility.Public
                    };
                    // Silences the channel so the persistent notification makes no sound.
                    channel.SetSound(null, null);
                    var notificationManager = (NotificationManager)(GetSystemService(NotificationService));
                    notificationManager.CreateNotificationChannel(channel);
                    var notification = new NotificationCompat.Builder(this, channelId)
                        .SetContentTitle(Resources.GetString(Resource.String.notification_alert_title))
                        .SetContentText(Resources.GetString(Resource.String.menu_alert_start))
                        .SetSmallIcon(Resource.Mipmap.ic_launcher_round)
                        .SetLargeIcon(BitmapFactory.DecodeResource(Resources, Resource.Mipmap.ic_launcher))
                        .SetContentIntent(pendingIntent)
                        .SetOngoing(true)
                        .AddAction(Resource.Drawable.baseline_close_24, Resources.GetString(Resource.String.notification_alert_stop), stopPendingIntent)
                        .Build();

                    // The StartForeground overload that takes a service type exists only from
                    // Android Q.
                    if (Android.OS.Build.VERSION.SdkInt >= BuildVersionCodes.Q)
                    {
                        StartForeground(ID_NOTIFICATION_ALERTSERVICE, notification, ForegroundService.TypeLocation);
                    }
                    else
                    {
                        StartForeground(ID_NOTIFICATION_ALERTSERVICE, notification);
                    }
                }
                else if (intent.Action == ACTION_STOPFOREGROUND)
                {
                    // Subscribers are told before the notification is removed and the service
                    // stops.
                    RaiseServiceStoppedEvent();
                    StopForeground(StopForegroundFlags.Remove);
                    StopSelf();
                }
            }

            // Sticky lets the system recreate the service after killing it; it then calls this
            // again with a null intent.
            return StartCommandResult.Sticky;
        }

        public override IBinder OnBind(Intent intent)
        {
            _Binder = new LocationServiceBinder(this);
            return _Binder;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();
            // The timer is disposed before the provider is cleared, since each tick reads
            // LocProvider.
            _Timer?.Dispose();
            _Timer = null;
            if (LocProvider != null)
            {
                LocProvider.RemoveUpdates();
                LocProvider = null;
            }
        }

        /// <summary>
        /// Removing the app's task stops the service the same way the stop action does.
        /// </summary>
        public override void OnTaskRemoved(Intent rootIntent)
        {
            base.OnTaskRemoved(rootIntent);
            RaiseServiceStoppedEvent();
            StopForeground(StopForegroundFlags.Remove);
            StopSelf();
        }

        public void StartLocationUpdates() => LocProvider.StartUpdates();

        public void StartTimerUpdates(EventHandler<GenericLocationProvider> handler1, EventHandler<GenericLocationProvider> handler2)
        {
            // Resets the counter: the first tick 10 s later makes it 2, the next one 3.
            LocProvider.TimerCounter = 1;
            // Null handlers are skipped. A handler passed again in a later call is subscribed
            // twice and then fires twice per tick.
            if (handler1 != null)
                NextTimerInterval += handler1;
            if (handler2 != null)
                NextTimerInterval += handler2;

            if (_Timer == null)
            {
                // First tick after 10 000 ms, then one every 10 000 ms.
                _Timer = new System.Threading.Timer(TimerCallback, null, 10000, 10000);
            }
            else
            {
                // Calling this on an existing timer restarts the 10-second wait from now.
                _Timer.Change(10000, 10000);
            }
        }

        public void StopTimerUpdates(EventHandler<GenericLocationProvider> handler1, EventHandler<GenericLocationProvider> handler2)
        {
            if (handler1 != null)
                NextTimerInterval -= handler1;
            if (handler2 != null)
                NextTimerInterval -= handler2;

            // A due time of -1 pauses the timer without disposing it, so StartTimerUpdates can
            // resume it with Change.
            _Timer.Change(-1, 0);
            LocProvider.TimerCounter = 1;
        }

        protected void TimerCallback(object state)
        {
            LocProvider.TimerCounter++;
            RaiseNextTimerIntervalEvent();
        }

        private void RaiseServiceStoppedEvent() => 
            ServiceStopped?.Invoke(this, System.EventArgs.Empty);

        private void RaiseNextTimerIntervalEvent() => 
            NextTimerInterval?.Invoke(this, LocProvider);
    }
}
