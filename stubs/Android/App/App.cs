// Stand-in for the Android platform: Android.App (application, activities, services, pending intents and
// the manifest attributes of components).
using Android.Content;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.Runtime;
using Android.StandIn;
using Android.Views;

namespace Android.App
{
    public class Application : ContextWrapper
    {
        private readonly List<IActivityLifecycleCallbacks> _Callbacks = new();

        public Application() : base((Context)null)
        {
            Platform.Application = this;
        }

        public Application(IntPtr handle, JniHandleOwnership transfer) : base(handle, transfer)
        {
            Platform.Application = this;
        }

        /// <summary>The application object (a plain one when the app's own was not created).</summary>
        public static Context Context => Platform.Application ?? new Application();

        internal IReadOnlyList<IActivityLifecycleCallbacks> LifecycleCallbacks => _Callbacks.ToArray();

        public virtual void OnCreate()
        {
        }

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public void RegisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _Callbacks.Add(callback);

        public void UnregisterActivityLifecycleCallbacks(IActivityLifecycleCallbacks callback) => _Callbacks.Remove(callback);

        public interface IActivityLifecycleCallbacks : IJavaObject
        {
            void OnActivityCreated(Activity activity, Bundle savedInstanceState);

            void OnActivityStarted(Activity activity);

            void OnActivityResumed(Activity activity);

            void OnActivityPaused(Activity activity);

            void OnActivityStopped(Activity activity);

            void OnActivitySaveInstanceState(Activity activity, Bundle outState);

            void OnActivityDestroyed(Activity activity);
        }
    }

    public enum Result
    {
        Canceled = 0,
        FirstUser = 1,
        Ok = -1,
    }

    /// <summary>Where an activity is in its lifecycle.</summary>
    public enum ActivityState
    {
        Initialized,
        Created,
        Started,
        Resumed,
        Paused,
        Stopped,
        Destroyed,
    }

    public class Activity : ContextWrapper
    {
        private Window _Window;

        public Activity() : base((Context)null)
        {
        }

        public Intent Intent { get; set; }

        public bool IsFinishing { get; private set; }

        public bool IsDestroyed => State == ActivityState.Destroyed;

        /// <summary>Lifecycle state, as the stand-in runs it.</summary>
        public ActivityState State { get; internal set; }

        public Window Window => _Window ??= new Window(this);

        /// <summary>
        /// Starts at Music here, whereas the platform starts it at AudioManager's
        /// use-default-stream value and lets the system choose the stream.
        /// </summary>
        public Media.Stream VolumeControlStream { get; set; } = Media.Stream.Music;

        public string Title { get; set; }

        public LayoutInflater LayoutInflater => LayoutInflater.From(this);

        public virtual MenuInflater MenuInflater => new MenuInflater(this);

        /// <summary>The options menu built by OnCreateOptionsMenu, once the activity has resumed.</summary>
        public IMenu OptionsMenu { get; internal set; }

        internal Activity Caller { get; set; }

        internal int RequestCode { get; set; } = -1;

        internal Result ResultCode { get; set; } = Result.Canceled;

        internal Intent ResultData { get; set; }

        internal void Attach(Context baseContext, Intent intent, Activity caller, int requestCode, string title)
        {
            AttachBaseContext(baseContext);
            Intent = intent;
            Caller = caller;
            RequestCode = requestCode;
            Title = title;
        }

        public void SetContentView(int layoutResID) => Window.SetContentView(layoutResID);

        public void SetContentView(View view) => Window.SetContentView(view);

        public T FindViewById<T>(int id) where T : View => Window.FindViewById<T>(id);

        public View FindViewById(int id) => Window.FindViewById(id);

        public void RunOnUiThread(Action action)
        {
            if (Platform.IsUiThread)
            {
                action();
            }
            else
            {
                Platform.Post(action);
            }
        }

        public void SetResult(Result resultCode, Intent data = null)
        {
            ResultCode = resultCode;
            ResultData = data;
        }

        public void Finish()
        {
            if (!IsFinishing)
            {
                IsFinishing = true;
                Platform.Post(() => Platform.DestroyActivity(this));
            }
        }

        public void StartActivityForResult(Intent intent, int requestCode) => Platform.StartActivity(this, intent, requestCode);

        public override void StartActivity(Intent intent) => Platform.StartActivity(this, intent, -1);

        protected virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        protected virtual void OnStart()
        {
        }

        protected virtual void OnResume()
        {
        }

        protected virtual void OnPause()
        {
        }

        protected virtual void OnStop()
        {
        }

        protected virtual void OnDestroy()
        {
        }

        protected virtual void OnNewIntent(Intent intent)
        {
        }

        protected virtual void OnActivityResult(int requestCode, [GeneratedEnum] Result resultCode, Intent data)
        {
        }

        public virtual void OnRequestPermissionsResult(int requestCode, string[] permissions, [GeneratedEnum] Permission[] grantResults)
        {
        }

        public virtual bool OnCreateOptionsMenu(IMenu menu) => true;

        public virtual bool OnOptionsItemSelected(IMenuItem item) => false;

        public virtual void OnBackPressed() => Finish();

        public virtual void OnConfigurationChanged(Configuration newConfig)
        {
        }

        public virtual bool DispatchKeyEvent(KeyEvent e) => Window.DecorView.DispatchKeyEvent(e);

        /// <summary>The menu that OnCreateOptionsMenu fills.</summary>
        internal virtual IMenu CreateOptionsMenuHost() => new Menu(this);

        internal void PerformCreate(Bundle savedInstanceState) => OnCreate(savedInstanceState);

        internal void PerformStart() => OnStart();

        internal virtual void PerformResume() => OnResume();

        internal virtual void PerformPause() => OnPause();

        internal void PerformStop() => OnStop();

        internal virtual void PerformDestroy() => OnDestroy();

        internal void PerformNewIntent(Intent intent) => OnNewIntent(intent);

        internal void PerformActivityResult(int requestCode, Result resultCode, Intent data) => OnActivityResult(requestCode, resultCode, data);
    }

    public partial class Notification : Java.Lang.Object
    {
    }

    public enum StartCommandResult
    {
        NotSticky = 2,
        Sticky = 1,
        RedeliverIntent = 3,
    }

    [Flags]
    public enum StartCommandFlags
    {
        Redelivery = 1,
        Retry = 2,
    }

    public enum StopForegroundFlags
    {
        Remove = 1,
        Detach = 2,
    }

    public abstract class Service : ContextWrapper
    {
        protected Service() : base(Platform.Application)
        {
        }

        /// <summary>The binder handed to the bound clients, made by the first bind.</summary>
        internal Android.OS.IBinder Binder { get; set; }

        /// <summary>The notification the service runs in the foreground with, if any.</summary>
        public Notification ForegroundNotification { get; private set; }

        public virtual void OnCreate()
        {
        }

        public abstract IBinder OnBind(Intent intent);

        public virtual StartCommandResult OnStartCommand(Intent intent, [GeneratedEnum] StartCommandFlags flags, int startId) => StartCommandResult.Sticky;

        public virtual void OnDestroy()
        {
        }

        public virtual void OnTaskRemoved(Intent rootIntent)
        {
        }

        /// <summary>
        /// Posts no notification and does not change the process's priority; the notification is
        /// only kept in ForegroundNotification and written to the log.
        /// </summary>
        public void StartForeground(int id, Notification notification)
        {
            ForegroundNotification = notification;
            Platform.WriteLog("foreground service", GetType().Name + " #" + id + ": " + notification);
        }

        /// <summary>
        /// The service type is ignored here; the platform checks it against the foreground service
        /// type declared for the service.
        /// </summary>
        public void StartForeground(int id, Notification notification, ForegroundService foregroundServiceType) => StartForeground(id, notification);

        /// <summary>
        /// flags is ignored, so the notification is always dropped, while the platform keeps it
        /// shown when Detach is given.
        /// </summary>
        public void StopForeground(StopForegroundFlags flags)
        {
            ForegroundNotification = null;
            Platform.WriteLog("foreground service stopped", GetType().Name);
        }

        public void StopSelf() => Platform.Post(() => Platform.DestroyService(this));
    }

    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        UpdateCurrent = 0x8000000,
        CancelCurrent = 0x10000000,
        Immutable = 0x4000000,
    }

    /// <summary>An intent handed to someone else (a notification, a widget) to fire later.</summary>
    public sealed class PendingIntent : Java.Lang.Object
    {
        private readonly Context _Context;
        private readonly char _Kind;

        private PendingIntent(Context context, char kind, int requestCode, Intent intent)
        {
            _Context = context;
            _Kind = kind;
            RequestCode = requestCode;
            Intent = new Intent(intent);
        }

        public Intent Intent { get; }

        public int RequestCode { get; }

        /// <summary>
        /// flags is ignored, and every call copies the intent into a new object. The platform hands
        /// back an existing matching PendingIntent and applies OneShot, UpdateCurrent and
        /// CancelCurrent to it.
        /// </summary>
        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, 'a', requestCode, intent);

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, 'b', requestCode, intent);

        public static PendingIntent GetService(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => new(context, 's', requestCode, intent);

        /// <summary>Fires the intent as the system would.</summary>
        public void Send()
        {
            switch (_Kind)
            {
                case 'a':
                    Platform.StartActivity(null, Intent, -1);
                    break;
                case 'b':
                    Platform.SendBroadcast(_Context, Intent);
                    break;
                default:
                    Platform.StartService(_Context, Intent);
                    break;
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ActivityAttribute : Attribute
    {
        public string Label { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
        public ConfigChanges ConfigurationChanges { get; set; }
        public LaunchMode LaunchMode { get; set; }
        public ScreenOrientation ScreenOrientation { get; set; } = ScreenOrientation.Unspecified;
        public bool MainLauncher { get; set; }
        public string Icon { get; set; }
        public string Theme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public sealed class ApplicationAttribute : Attribute
    {
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BroadcastReceiverAttribute : Attribute
    {
        public bool Exported { get; set; }
        public bool Enabled { get; set; } = true;
        public string Label { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceAttribute : Attribute
    {
        public ForegroundService ForegroundServiceType { get; set; }
        public bool Exported { get; set; }
        public string Name { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class IntentFilterAttribute : Attribute
    {
        public IntentFilterAttribute(string[] actions)
        {
            Actions = actions;
        }

        public string[] Actions { get; }
        public string[] Categories { get; set; }
        public string DataHost { get; set; }
        public string DataScheme { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class MetaDataAttribute : Attribute
    {
        public MetaDataAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
        public string Resource { get; set; }
        public string Value { get; set; }
    }
}
