// Stand-in for the Android platform: the device side of the stand-in. It holds what the system keeps for
// the app (the application object, the activity stack, services, receivers, shown dialogs, permission
// grants, the log) and is what a host program drives (start the app, run on the UI thread, answer
// permission requests and pickers, read the log).
using System.Reflection;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;

namespace Android.StandIn
{
    public static partial class Platform
    {
        private static readonly object _LogLock = new();
        private static readonly List<string> _Log = new();
        private static readonly List<Exception> _Crashes = new();

        /// <summary>Package name reported by the context; the host may set the manifest's.</summary>
        public static string PackageName { get; set; } = "com.braveria.speedtrapalert";

        public static string VersionName { get; set; } = "1.0";

        public static long VersionCode { get; set; } = 1;

        /// <summary>Folder holding the app's private files (shared preferences...).</summary>
        public static string DataDirectory { get; set; } = Path.Combine(AppContext.BaseDirectory, "appdata");

        /// <summary>Permissions the user has granted.</summary>
        public static HashSet<string> GrantedPermissions { get; } = new();

        /// <summary>Permissions whose rationale the system would ask to show (asked and denied once).</summary>
        public static HashSet<string> DeniedPermissions { get; } = new();

        /// <summary>Raised with each line written to the log (toasts, snackbars, dialogs, intents...).</summary>
        public static event EventHandler<string> Logged;

        public static IReadOnlyList<string> Log
        {
            get
            {
                lock (_LogLock)
                {
                    return _Log.ToArray();
                }
            }
        }

        public static IReadOnlyList<Exception> Crashes
        {
            get
            {
                lock (_LogLock)
                {
                    return _Crashes.ToArray();
                }
            }
        }

        public static void WriteLog(string kind, string text)
        {
            var line = kind + ": " + text;
            lock (_LogLock)
            {
                _Log.Add(line);
            }

            Logged?.Invoke(null, line);
        }

        internal static void ReportCrash(Exception ex)
        {
            lock (_LogLock)
            {
                _Crashes.Add(ex);
            }

            WriteLog("crash", ex.ToString());
        }

        /// <summary>Runs an action on the UI thread and waits for it; its exception is thrown here.</summary>
        public static void RunOnUiThread(Action action)
        {
            var looper = Looper.MainLooper;
            if (looper.IsCurrentThread)
            {
                action();
                return;
            }

            Exception error = null;
            using var done = new ManualResetEventSlim();
            looper.Post(() =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    error = ex;
                }
                finally
                {
                    done.Set();
                }
            });
            done.Wait();
            if (error != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
            }
        }

        public static T RunOnUiThread<T>(Func<T> func)
        {
            T result = default;
            RunOnUiThread(() => { result = func(); });
            return result;
        }

        /// <summary>Queues an action on the UI thread.</summary>
        public static void Post(Action action) => Looper.MainLooper.Post(action);

        /// <summary>Waits until the UI thread has run all the work posted to it.</summary>
        public static void WaitIdle(int timeoutMs = 30000) => Looper.MainLooper.WaitIdle(TimeSpan.FromMilliseconds(timeoutMs));

        public static bool IsUiThread => Looper.MainLooper.IsCurrentThread;

        private static bool _BesideLoaded;

        /// <summary>The app's assemblies: those that reference the stand-in and hold an Android component.</summary>
        internal static IEnumerable<Assembly> AppAssemblies
        {
            get
            {
                LoadAssembliesBeside();
                return AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && a != typeof(Platform).Assembly && IsAppAssembly(a));
            }
        }

        /// <summary>Loads the assemblies beside this one that reference the stand-in, as the app's may not be loaded yet.</summary>
        private static void LoadAssembliesBeside()
        {
            if (_BesideLoaded)
            {
                return;
            }

            _BesideLoaded = true;
            var standIn = typeof(Platform).Assembly.GetName().Name;
            foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
            {
                try
                {
                    using var stream = File.OpenRead(path);
                    using var pe = new System.Reflection.PortableExecutable.PEReader(stream);
                    if (!pe.HasMetadata)
                    {
                        continue;
                    }

                    var metadata = System.Reflection.Metadata.PEReaderExtensions.GetMetadataReader(pe);
                    if (metadata.AssemblyReferences.Any(h => metadata.GetString(metadata.GetAssemblyReference(h).Name) == standIn))
                    {
                        Assembly.Load(AssemblyName.GetAssemblyName(path));
                    }
                }
                catch (Exception ex) when (ex is BadImageFormatException or FileNotFoundException or FileLoadException)
                {
                    // Not an assembly this program can load (a test assembly beside a host it runs).
                }
            }
        }

        private static readonly Dictionary<Assembly, bool> _AppAssemblyCache = new();

        private static bool IsAppAssembly(Assembly assembly)
        {
            lock (_AppAssemblyCache)
            {
                if (!_AppAssemblyCache.TryGetValue(assembly, out var isApp))
                {
                    isApp = assembly.GetReferencedAssemblies().Any(r => r.Name == typeof(Platform).Assembly.GetName().Name)
                        && SafeTypes(assembly).Any(t => typeof(Context).IsAssignableFrom(t));
                    _AppAssemblyCache[assembly] = isApp;
                }

                return isApp;
            }
        }

        internal static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(t => t != null);
            }
        }

        internal static IEnumerable<Type> AppTypes => AppAssemblies.SelectMany(SafeTypes);

        /// <summary>Finds a class of the app by its C# full name.</summary>
        internal static Type FindAppType(string fullName) => AppAssemblies.Select(a => a.GetType(fullName)).FirstOrDefault(t => t != null);

        /// <summary>Creates the app's Application class (the one marked [Application], else a plain one) and runs its OnCreate.</summary>
        public static Application StartApplication(Type applicationType = null)
        {
            applicationType ??= AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ApplicationAttribute>() != null && typeof(Application).IsAssignableFrom(t)) ?? typeof(Application);
            RunOnUiThread(() =>
            {
                var ctor = applicationType.GetConstructor(new[] { typeof(IntPtr), typeof(Runtime.JniHandleOwnership) });
                var app = ctor != null
                    ? (Application)ctor.Invoke(new object[] { IntPtr.Zero, Runtime.JniHandleOwnership.DoNotTransfer })
                    : (Application)Activator.CreateInstance(applicationType);
                Application = app;
                app.OnCreate();
            });
            return Application;
        }

        /// <summary>The activity marked MainLauncher in the app.</summary>
        public static Type MainLauncher => AppTypes.FirstOrDefault(t => t.GetCustomAttribute<ActivityAttribute>()?.MainLauncher == true);

        /// <summary>Starts an activity as the launcher does and waits until it is resumed.</summary>
        public static Activity Launch(Type activityType = null)
        {
            activityType ??= MainLauncher;
            var intent = new Intent(Application, activityType).SetAction(Intent.ActionMain).AddCategory(Intent.CategoryLauncher);
            RunOnUiThread(() => Application.StartActivity(intent));
            WaitIdle();
            return CurrentActivity;
        }

        /// <summary>Answers the oldest permission request: each asked permission granted or denied.</summary>
        public static bool AnswerPermissionRequest(bool grant)
        {
            PermissionRequest request;
            lock (_PermissionRequests)
            {
                if (_PermissionRequests.Count == 0)
                {
                    return false;
                }

                request = _PermissionRequests.Dequeue();
            }

            foreach (var permission in request.Permissions)
            {
                if (grant)
                {
                    GrantedPermissions.Add(permission);
                    DeniedPermissions.Remove(permission);
                }
                else
                {
                    DeniedPermissions.Add(permission);
                }
            }

            var results = request.Permissions.Select(p => GrantedPermissions.Contains(p) ? Permission.Granted : Permission.Denied).ToArray();
            Post(() => request.Activity.OnRequestPermissionsResult(request.RequestCode, request.Permissions, results));
            WaitIdle();
            return true;
        }

        public static IReadOnlyList<string[]> PendingPermissionRequests
        {
            get
            {
                lock (_PermissionRequests)
                {
                    return _PermissionRequests.Select(r => r.Permissions).ToArray();
                }
            }
        }

        private static readonly Queue<PermissionRequest> _PermissionRequests = new();

        internal static void RequestPermissions(Activity activity, string[] permissions, int requestCode)
        {
            lock (_PermissionRequests)
            {
                _PermissionRequests.Enqueue(new PermissionRequest(activity, permissions, requestCode));
            }

            WriteLog("permission request", string.Join(", ", permissions));
        }

        private sealed record PermissionRequest(Activity Activity, string[] Permissions, int RequestCode);
    }
}
