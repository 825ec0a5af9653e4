// Stand-in for the Android platform: how the system runs the app's components. Activities live on one
// stack and go through their lifecycle on the UI thread; services and receivers are found in the app
// assembly by type or by their [IntentFilter] actions; intents no app component takes are kept as
// requests to the outside (browser, share sheet, document picker) that the host may answer.
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.OS;
using Android.Views;

namespace Android.StandIn
{
    public static partial class Platform
    {
        private static readonly List<Activity> _Activities = new();
        private static readonly List<Service> _Services = new();
        private static readonly List<ExternalRequest> _External = new();
        private static readonly Dictionary<string, Java.Lang.Object> _SystemServices = new();
        private static int _StartId;
        private static Application _Application;

        public static Application Application
        {
            get => _Application;
            internal set => _Application = value;
        }

        /// <summary>
        /// Makers of the system services by name ("window", "location"...); each is made once, on first request.
        /// </summary>
        public static Dictionary<string, Func<Context, Java.Lang.Object>> SystemServiceFactories { get; } = new()
        {
            [Context.InputMethodService] = _ => new Views.InputMethods.InputMethodManager(),
            [Context.LocationService] = _ => new Locations.LocationManager(),
            [Context.AudioService] = _ => new Media.AudioManager(),
            [Context.NotificationService] = _ => new NotificationManager(),
            [Context.WindowService] = _ => new WindowManager(),
            [Context.BluetoothService] = _ => new Bluetooth.BluetoothManager(),
            [Context.ConnectivityService] = _ => new Net.ConnectivityManager(),
        };

        /// <summary>The activities of the task, bottom first.</summary>
        public static IReadOnlyList<Activity> Activities
        {
            get
            {
                lock (_Activities)
                {
                    return _Activities.ToArray();
                }
            }
        }

        public static Activity CurrentActivity => Activities.LastOrDefault();

        public static IReadOnlyList<Service> RunningServices
        {
            get
            {
                lock (_Services)
                {
                    return _Services.ToArray();
                }
            }
        }

        /// <summary>Intents that no component of the app takes, in the order they were started.</summary>
        public static IReadOnlyList<ExternalRequest> ExternalRequests => _External.ToArray();

        public sealed record ExternalRequest(Intent Intent, Activity Caller, int RequestCode);

        internal static Java.Lang.Object GetSystemService(string name)
        {
            lock (_SystemServices)
            {
                if (!_SystemServices.TryGetValue(name, out var service) && SystemServiceFactories.TryGetValue(name, out var factory))
                {
                    service = factory(Application.Context);
                    _SystemServices[name] = service;
                }

                return service;
            }
        }

        private static IEnumerable<Type> ComponentsFor(Intent intent, Type baseType)
        {
            if (intent.ComponentType != null)
            {
                return baseType.IsAssignableFrom(intent.ComponentType) ? new[] { intent.ComponentType } : Array.Empty<Type>();
            }

            if (intent.Action == null)
            {
                return Array.Empty<Type>();
            }

            return AppTypes.Where(t => baseType.IsAssignableFrom(t) && !t.IsAbstract
                && t.GetCustomAttributes<IntentFilterAttribute>().Any(f => Matches(f, intent)));
        }

        /// <summary>
        /// Only the action, data scheme and host are compared; categories and MIME types, which
        /// Android's intent filters also match, are not.
        /// </summary>
        private static bool Matches(IntentFilterAttribute filter, Intent intent)
        {
            if (filter.Actions == null || !filter.Actions.Contains(intent.Action))
            {
                return false;
            }

            if (filter.DataScheme == null)
            {
                return intent.Data == null;
            }

            return intent.Data != null && intent.Data.Scheme == filter.DataScheme && (filter.DataHost == null || intent.Data.Host == filter.DataHost);
        }

        internal static void StartActivity(Activity caller, Intent intent, int requestCode)
        {
            // When several activities match, the first app type is started; Android would show a
            // chooser.
            var type = ComponentsFor(intent, typeof(Activity)).FirstOrDefault();
            if (type == null)
            {
                lock (_External)
                {
                    _External.Add(new ExternalRequest(intent, caller, requestCode));
                }

                WriteLog("intent", intent.ToString());

                // A picker the app waits on covers it: the app goes to the background until it answers.
                if (caller != null && requestCode >= 0)
                {
                    Post(() =>
                    {
                        Pause(caller);
                        Stop(caller);
                    });
                }

                return;
            }

            Post(() => LaunchActivity(type, intent, caller, requestCode));
        }

        private static void LaunchActivity(Type type, Intent intent, Activity caller, int requestCode)
        {
            var top = CurrentActivity;
            var attribute = type.GetCustomAttribute<ActivityAttribute>();
            // Only single-top reuse is handled; other launch modes and flags such as ClearTop or
            // NewTask still push a new instance onto this one stack, unlike Android.
            if (top != null && top.GetType() == type && !top.IsFinishing
                && (attribute?.LaunchMode == Content.PM.LaunchMode.SingleTop || intent.Flags.HasFlag(ActivityFlags.SingleTop)))
            {
                Pause(top);
                top.PerformNewIntent(intent);
                Resume(top);
                return;
            }

            var activity = (Activity)Activator.CreateInstance(type);
            var label = attribute?.Label != null ? ResourceTable.Text(attribute.Label) : type.Name;
            activity.Attach(Application.Context, intent, caller, requestCode, label);
            if (top != null)
            {
                Pause(top);
            }

            lock (_Activities)
            {
                _Activities.Add(activity);
            }

            activity.PerformCreate(null);
            activity.State = ActivityState.Created;
            Dispatch(c => c.OnActivityCreated(activity, null));
            activity.PerformStart();
            activity.State = ActivityState.Started;
            Dispatch(c => c.OnActivityStarted(activity));
            Resume(activity);
            var menu = activity.CreateOptionsMenuHost();
            if (activity.OnCreateOptionsMenu(menu))
            {
                activity.OptionsMenu = menu;
            }

            if (top != null)
            {
                Stop(top);
            }
        }

        private static void Dispatch(Action<Application.IActivityLifecycleCallbacks> call)
        {
            if (Application != null)
            {
                foreach (var callback in Application.LifecycleCallbacks)
                {
                    call(callback);
                }
            }
        }

        private static void Resume(Activity activity)
        {
            if (activity.State == ActivityState.Stopped)
            {
                activity.PerformStart();
                activity.State = ActivityState.Started;
                Dispatch(c => c.OnActivityStarted(activity));
            }

            activity.PerformResume();
            activity.State = ActivityState.Resumed;
            Dispatch(c => c.OnActivityResumed(activity));
        }

        private static void Pause(Activity activity)
        {
            if (activity.State == ActivityState.Resumed)
            {
                activity.PerformPause();
                activity.State = ActivityState.Paused;
                Dispatch(c => c.OnActivityPaused(activity));
            }
        }

        private static void Stop(Activity activity)
        {
            if (activity.State == ActivityState.Paused || activity.State == ActivityState.Started || activity.State == ActivityState.Created)
            {
                activity.PerformStop();
                activity.State = ActivityState.Stopped;
                Dispatch(c => c.OnActivityStopped(activity));
            }
        }

        internal static void DestroyActivity(Activity activity)
        {
            if (activity.State == ActivityState.Destroyed)
            {
                return;
            }

            var wasTop = CurrentActivity == activity;
            Pause(activity);
            lock (_Activities)
            {
                _Activities.Remove(activity);
            }

            if (wasTop)
            {
                var next = CurrentActivity;
                // The result reaches the caller while it may still be stopped, before Resume
                // starts it; on Android onActivityResult comes after onStart and before onResume.
                if (activity.RequestCode >= 0 && activity.Caller != null && activity.Caller.State != ActivityState.Destroyed)
                {
                    activity.Caller.PerformActivityResult(activity.RequestCode, activity.ResultCode, activity.ResultData);
                }

                if (next != null)
                {
                    Resume(next);
                }
            }

            Stop(activity);
            if (activity.State != ActivityState.Initialized)
            {
                activity.PerformDestroy();
                Dispatch(c => c.OnActivityDestroyed(activity));
            }

            activity.State = ActivityState.Destroyed;
        }

        /// <summary>Answers an outside request (a picker) with a result delivered to the caller's OnActivityResult.</summary>
        public static void CompleteExternalRequest(ExternalRequest request, Result result, Intent data)
        {
            lock (_External)
            {
                _External.Remove(request);
            }

            if (request.Caller != null && request.RequestCode >= 0)
            {
                // The result comes once the caller is started again, before it is resumed, as on a phone.
                Post(() =>
                {
                    var caller = request.Caller;
                    if (caller.State == ActivityState.Stopped)
                    {
                        caller.PerformStart();
                        caller.State = ActivityState.Started;
                        Dispatch(c => c.OnActivityStarted(caller));
                    }

                    caller.PerformActivityResult(request.RequestCode, result, data);
                    if (CurrentActivity == caller)
                    {
                        Resume(caller);
                    }
                });
            }

            WaitIdle();
        }

        /// <summary>The back key: closes the shown dialog, else goes back in the current activity.</summary>
        public static void PressBack()
        {
            RunOnUiThread(() =>
            {
                var dialog = ShownDialogs.LastOrDefault();
                if (dialog != null)
                {
                    dialog.Cancel();
                }
                else
                {
                    CurrentActivity?.OnBackPressed();
                }
            });
            WaitIdle();
        }

        /// <summary>The home key: the app's shown activity is paused and stopped, the app goes to the background.</summary>
        public static void PressHome()
        {
            RunOnUiThread(() =>
            {
                var top = CurrentActivity;
                if (top != null)
                {
                    Pause(top);
                    Stop(top);
                }
            });
            WaitIdle();
        }

        /// <summary>Selects an options menu item (or the Up button, Android.Resource.Id.Home) of the current activity; false
        /// when it shows no such item or a disabled one.</summary>
        public static bool SelectOptionsItem(int itemId)
        {
            var result = RunOnUiThread(() =>
            {
                var activity = CurrentActivity;
                var item = activity?.OptionsMenu?.FindItem(itemId) ?? (itemId == Android.Resource.Id.Home ? new MenuItem(itemId, null) : null);
                // An enabled item reaches the activity whatever it answers (an item it leaves to its base answers false).
                return item != null && item.IsEnabled && (activity.OnOptionsItemSelected(item) || true);
            });
            WaitIdle();
            return result;
        }

        /// <summary>Applies a new device configuration (rotation...) to the application and the activities.</summary>
        public static void ChangeConfiguration(Configuration configuration)
        {
            // Activities get OnConfigurationChanged and are never recreated, whatever they
            // declare; Android destroys and recreates an activity for a change it does not declare
            // it handles.
            RunOnUiThread(() =>
            {
                Resources.System.Configuration.SetTo(configuration);
                Application?.OnConfigurationChanged(configuration);
                foreach (var activity in Activities)
                {
                    activity.OnConfigurationChanged(configuration);
                }
            });
            WaitIdle();
        }

        internal static ComponentName StartService(Context context, Intent intent)
        {
            var type = ComponentsFor(intent, typeof(Service)).FirstOrDefault();
            if (type == null)
            {
                return null;
            }

            Post(() =>
            {
                var service = RunningServices.FirstOrDefault(s => s.GetType() == type);
                if (service == null)
                {
                    service = (Service)Activator.CreateInstance(type);
                    lock (_Services)
                    {
                        _Services.Add(service);
                    }

                    service.OnCreate();
                }

                service.OnStartCommand(intent, 0, Interlocked.Increment(ref _StartId));
            });
            return new ComponentName(context, type);
        }

        /// <summary>Binds a connection to the service (created when AutoCreate asks it): its binder reaches the connection on the UI thread.</summary>
        internal static bool BindService(Context context, Intent intent, IServiceConnection conn, Bind flags)
        {
            var type = ComponentsFor(intent, typeof(Service)).FirstOrDefault();
            if (type == null)
            {
                return false;
            }

            Post(() =>
            {
                var service = RunningServices.FirstOrDefault(s => s.GetType() == type);
                // With no running service and no AutoCreate, the connection is never told of the
                // service, even if it starts later; Android connects it once the service is
                // started.
                if (service == null && flags.HasFlag(Bind.AutoCreate))
                {
                    service = (Service)Activator.CreateInstance(type);
                    lock (_Services)
                    {
                        _Services.Add(service);
                    }

                    service.OnCreate();
                }

                if (service != null)
                {
                    service.Binder ??= service.OnBind(intent);
                    conn.OnServiceConnected(new ComponentName(context, type.Name), service.Binder);
                }
            });
            return true;
        }

        /// <summary>No count of bindings is kept: a started service runs until it is stopped.</summary>
        internal static void UnbindService(IServiceConnection conn)
        {
        }

        internal static bool StopService(Intent intent)
        {
            var type = ComponentsFor(intent, typeof(Service)).FirstOrDefault();
            // A service that still has bound connections is destroyed here as well; Android keeps
            // it running until they unbind.
            var service = RunningServices.FirstOrDefault(s => s.GetType() == type);
            if (service == null)
            {
                return false;
            }

            Post(() => DestroyService(service));
            return true;
        }

        internal static void DestroyService(Service service)
        {
            bool removed;
            lock (_Services)
            {
                removed = _Services.Remove(service);
            }

            if (removed)
            {
                service.OnDestroy();
            }
        }

        /// <summary>The user swipes the app away: running services hear of it.</summary>
        public static void RemoveTask()
        {
            RunOnUiThread(() =>
            {
                var root = Activities.FirstOrDefault()?.Intent;
                foreach (var service in RunningServices)
                {
                    service.OnTaskRemoved(root);
                }
            });
            WaitIdle();
        }

        /// <summary>Delivers a broadcast to the app's receivers whose filters take it (or to the one it names).</summary>
        public static void SendBroadcast(Context context, Intent intent)
        {
            foreach (var type in ComponentsFor(intent, typeof(BroadcastReceiver)).ToArray())
            {
                Post(() => ((BroadcastReceiver)Activator.CreateInstance(type)).OnReceive(context ?? Application.Context, intent));
            }
        }
    }
}
