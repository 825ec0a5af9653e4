// Stand-in for the Android platform: notifications (posted, updated, cancelled) and their channels, Bluetooth
// (paired and connected devices, whose connection the system broadcasts) and app widgets on the home screen
// (their remote views kept as last set, their taps firing the views' pending intents).
using Android.App;
using Android.Appwidget;
using Android.Bluetooth;
using Android.Content;
using Android.Graphics;
using Android.StandIn;
using Android.Widget;

namespace Android.App
{
    public enum NotificationImportance
    {
        Low = 2,
        Default = 3,
        High = 4,
    }

    public enum NotificationVisibility
    {
        Secret = -1,
        Private = 0,
        Public = 1,
    }

    public partial class Notification
    {
        public string ChannelId { get; internal set; }

        public string Title { get; internal set; }

        public string Text { get; internal set; }

        public bool Ongoing { get; internal set; }

        public PendingIntent ContentIntent { get; internal set; }

        /// <summary>The action buttons: title and what a tap fires.</summary>
        public IReadOnlyList<(string Title, PendingIntent Intent)> Actions { get; internal set; } = Array.Empty<(string, PendingIntent)>();

        public override string ToString() => Title + (string.IsNullOrEmpty(Text) ? "" : " - " + Text);
    }

    public class NotificationChannel : Java.Lang.Object
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }

        public NotificationVisibility LockscreenVisibility { get; set; } = NotificationVisibility.Private;

        public Net.Uri Sound { get; private set; }

        public Media.AudioAttributes AudioAttributes { get; private set; }

        public void SetSound(Net.Uri sound, Media.AudioAttributes audioAttributes)
        {
            Sound = sound;
            AudioAttributes = audioAttributes;
        }
    }

    /// <summary>The notification service: the channels the app has made and the notifications it has posted.</summary>
    public class NotificationManager : Java.Lang.Object
    {
        private readonly Dictionary<string, NotificationChannel> _Channels = new();
        private readonly Dictionary<int, Notification> _Posted = new();

        internal NotificationManager()
        {
        }

        public IReadOnlyCollection<NotificationChannel> NotificationChannels
        {
            get
            {
                lock (_Channels)
                {
                    return _Channels.Values.ToArray();
                }
            }
        }

        /// <summary>Makes the channel; an existing channel with the same id keeps its settings.</summary>
        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (_Channels)
            {
                _Channels.TryAdd(channel.Id, channel);
            }
        }

        /// <summary>The notifications in the notification area, by id.</summary>
        public IReadOnlyDictionary<int, Notification> PostedNotifications
        {
            get
            {
                lock (_Posted)
                {
                    return new Dictionary<int, Notification>(_Posted);
                }
            }
        }

        /// <summary>Shows the notification, or updates the one with the same id.</summary>
        public void Notify(int id, Notification notification)
        {
            lock (_Posted)
            {
                _Posted[id] = notification;
            }

            Platform.WriteLog("notification", "#" + id + ": " + notification);
        }

        /// <summary>Removes the notification with the id, if it is shown.</summary>
        public void Cancel(int id)
        {
            lock (_Posted)
            {
                if (!_Posted.Remove(id))
                {
                    return;
                }
            }

            Platform.WriteLog("notification cancelled", "#" + id);
        }
    }
}

namespace AndroidX.Core.App
{
    public class NotificationCompat : Java.Lang.Object
    {
        public class Builder : Java.Lang.Object
        {
            private readonly Notification _Notification = new();
            private readonly List<(string, PendingIntent)> _Actions = new();

            public Builder(Context context, string channelId)
            {
                _Notification.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title)
            {
                _Notification.Title = title;
                return this;
            }

            public Builder SetContentText(string text)
            {
                _Notification.Text = text;
                return this;
            }

            public Builder SetSmallIcon(int icon) => this;

            public Builder SetLargeIcon(Bitmap icon) => this;

            public Builder SetContentIntent(PendingIntent intent)
            {
                _Notification.ContentIntent = intent;
                return this;
            }

            public Builder SetOngoing(bool ongoing)
            {
                _Notification.Ongoing = ongoing;
                return this;
            }

            public Builder AddAction(int icon, string title, PendingIntent intent)
            {
                _Actions.Add((title, intent));
                return this;
            }

            public Notification Build()
            {
                _Notification.Actions = _Actions.ToArray();
                return _Notification;
            }
        }
    }
}

namespace Android.Bluetooth
{
    public sealed class BluetoothDevice : Java.Lang.Object, OS.IParcelable
    {
        public const string ActionAclConnected = "android.bluetooth.device.action.ACL_CONNECTED";
        public const string ActionAclDisconnected = "android.bluetooth.device.action.ACL_DISCONNECTED";
        public const string ExtraDevice = "android.bluetooth.device.extra.DEVICE";

        internal BluetoothDevice(string name, string address)
        {
            Name = name;
            Address = address;
        }

        public string Name { get; }

        /// <summary>The hardware address, such as "00:11:22:AA:BB:CC".</summary>
        public string Address { get; }

        public override string ToString() => Address;
    }

    public sealed class BluetoothAdapter : Java.Lang.Object
    {
        internal BluetoothAdapter()
        {
        }

        /// <summary>The paired devices.</summary>
        public ICollection<BluetoothDevice> BondedDevices
        {
            get
            {
                lock (Platform.BondedBluetooth)
                {
                    return Platform.BondedBluetooth.ToList();
                }
            }
        }
    }

    /// <summary>The Bluetooth system service.</summary>
    public sealed class BluetoothManager : Java.Lang.Object
    {
        internal BluetoothManager()
        {
        }

        public BluetoothAdapter Adapter { get; } = new BluetoothAdapter();
    }
}

namespace Android.Appwidget
{
    /// <summary>The home screen's widget host: the views each provider last set.</summary>
    public class AppWidgetManager : Java.Lang.Object
    {
        public const string ActionAppwidgetUpdate = "android.appwidget.action.APPWIDGET_UPDATE";
        public const string ExtraAppwidgetIds = "appWidgetIds";

        private static readonly AppWidgetManager _Instance = new();
        private readonly Dictionary<string, RemoteViews> _Views = new();
        private readonly Dictionary<string, List<int>> _Ids = new();

        private AppWidgetManager()
        {
        }

        public static AppWidgetManager GetInstance(Context context) => _Instance;

        /// <summary>Sets the views of the provider's widgets on the home screen; without any, nothing is shown.</summary>
        public void UpdateAppWidget(ComponentName provider, RemoteViews views)
        {
            lock (_Views)
            {
                if (_Ids.ContainsKey(provider.ClassName))
                {
                    _Views[provider.ClassName] = views;
                }
            }
        }

        /// <summary>The ids of the provider's widgets the user has put on the home screen.</summary>
        public int[] GetAppWidgetIds(ComponentName provider)
        {
            lock (_Views)
            {
                return _Ids.TryGetValue(provider.ClassName, out var ids) ? ids.ToArray() : Array.Empty<int>();
            }
        }

        internal void Add(Type provider, int id)
        {
            lock (_Views)
            {
                if (!_Ids.TryGetValue(provider.FullName, out var ids))
                {
                    _Ids[provider.FullName] = ids = new List<int>();
                }

                ids.Add(id);
            }
        }

        /// <summary>The views the provider class last set, or null.</summary>
        public RemoteViews ViewsOf(Type provider)
        {
            lock (_Views)
            {
                return _Views.TryGetValue(provider.FullName, out var views) ? views : null;
            }
        }
    }

    public class AppWidgetProvider : BroadcastReceiver
    {
        /// <summary>An update broadcast with widget ids goes to OnUpdate.</summary>
        public override void OnReceive(Context context, Intent intent)
        {
            if (intent.Action == AppWidgetManager.ActionAppwidgetUpdate)
            {
                var ids = intent.GetIntArrayExtra(AppWidgetManager.ExtraAppwidgetIds);
                if (ids != null && ids.Length > 0)
                {
                    OnUpdate(context, AppWidgetManager.GetInstance(context), ids);
                }
            }
        }

        public virtual void OnUpdate(Context context, AppWidgetManager appWidgetManager, int[] appWidgetIds)
        {
        }
    }
}

namespace Android.Widget
{
    /// <summary>A widget's views as the app describes them to the home screen: the layout, values set by method name, click intents.</summary>
    public class RemoteViews : Java.Lang.Object, OS.IParcelable
    {
        private readonly Dictionary<(int ViewId, string Method), int> _Values = new();
        private readonly Dictionary<int, PendingIntent> _Clicks = new();

        public RemoteViews(string packageName, int layoutId)
        {
            Package = packageName;
            LayoutId = layoutId;
        }

        public string Package { get; }

        public int LayoutId { get; }

        public void SetInt(int viewId, string methodName, int value) => _Values[(viewId, methodName)] = value;

        public void SetOnClickPendingIntent(int viewId, PendingIntent pendingIntent) => _Clicks[viewId] = pendingIntent;

        /// <summary>The value last set on a view by a method ("setImageAlpha"...), or null.</summary>
        public int? ValueOf(int viewId, string methodName) => _Values.TryGetValue((viewId, methodName), out var value) ? value : null;

        /// <summary>The user taps a view of the widget: its pending intent fires.</summary>
        public bool PerformClick(int viewId)
        {
            if (!_Clicks.TryGetValue(viewId, out var intent))
            {
                return false;
            }

            intent.Send();
            return true;
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        private static int _NextWidgetId;

        internal static readonly List<BluetoothDevice> BondedBluetooth = new();

        private static readonly List<BluetoothDevice> _ConnectedBluetooth = new();

        /// <summary>The Bluetooth devices connected now.</summary>
        public static IReadOnlyList<BluetoothDevice> ConnectedBluetoothDevices
        {
            get
            {
                lock (_ConnectedBluetooth)
                {
                    return _ConnectedBluetooth.ToArray();
                }
            }
        }

        /// <summary>Pairs a device with the phone.</summary>
        public static void PairBluetoothDevice(string name, string address)
        {
            lock (BondedBluetooth)
            {
                if (!BondedBluetooth.Any(d => d.Address == address))
                {
                    BondedBluetooth.Add(new BluetoothDevice(name, address));
                }
            }
        }

        /// <summary>A paired device connects (or disconnects); the app's receivers hear the ACL broadcast.</summary>
        public static void SetBluetoothConnected(string address, bool connected)
        {
            BluetoothDevice device;
            lock (BondedBluetooth)
            {
                device = BondedBluetooth.FirstOrDefault(d => d.Address == address)
                    ?? throw new ArgumentException("no paired device " + address);
            }

            lock (_ConnectedBluetooth)
            {
                if (connected == _ConnectedBluetooth.Contains(device))
                {
                    return;
                }

                if (connected)
                {
                    _ConnectedBluetooth.Add(device);
                }
                else
                {
                    _ConnectedBluetooth.Remove(device);
                }
            }

            var action = connected ? BluetoothDevice.ActionAclConnected : BluetoothDevice.ActionAclDisconnected;
            SendBroadcast(null, new Intent(action).PutExtra(BluetoothDevice.ExtraDevice, device));
        }

        /// <summary>The user puts a widget of the provider on the home screen: the provider gets its update.</summary>
        public static int AddAppWidget(Type provider)
        {
            var id = Interlocked.Increment(ref _NextWidgetId);
            AppWidgetManager.GetInstance(Application).Add(provider, id);
            var intent = new Intent(Application.Context, provider).SetAction(AppWidgetManager.ActionAppwidgetUpdate)
                .PutExtra(AppWidgetManager.ExtraAppwidgetIds, new[] { id });
            SendBroadcast(null, intent);
            return id;
        }
    }
}
