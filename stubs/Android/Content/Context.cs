// Stand-in for the Android platform: Android.Content (Context, Intent, components, dialogs' click types).
using System.Reflection;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.OS;
using Android.StandIn;

namespace Android.Content
{
    public abstract class Context : Java.Lang.Object
    {
        protected Context()
        {
        }

        protected Context(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public const string AudioService = "audio";
        public const string BluetoothService = "bluetooth";
        public const string ConnectivityService = "connectivity";
        public const string InputMethodService = "input_method";
        public const string LocationService = "location";
        public const string NotificationService = "notification";
        public const string WindowService = "window";

        public abstract Resources Resources { get; }

        public abstract Resources.Theme Theme { get; }

        public abstract string PackageName { get; }

        public abstract PackageManager PackageManager { get; }

        public abstract ContentResolver ContentResolver { get; }

        public abstract Context ApplicationContext { get; }

        public string GetString(int resId) => Resources.GetString(resId);

        public string GetString(int resId, params Java.Lang.Object[] formatArgs) => Resources.GetString(resId, formatArgs);

        public string GetText(int resId) => Resources.GetString(resId);

        public abstract void SetTheme(int resId);

        public abstract Java.Lang.Object GetSystemService(string name);

        public abstract void StartActivity(Intent intent);

        public abstract ComponentName StartService(Intent intent);

        public abstract bool StopService(Intent intent);

        public abstract bool BindService(Intent service, IServiceConnection conn, Bind flags);

        public abstract void UnbindService(IServiceConnection conn);

        public abstract void SendBroadcast(Intent intent);
    }

    public class ContextWrapper : Context
    {
        private Context _Base;

        public ContextWrapper(Context baseContext)
        {
            _Base = baseContext;
        }

        protected ContextWrapper(IntPtr handle, Runtime.JniHandleOwnership transfer) : base(handle, transfer)
        {
        }

        public Context BaseContext => _Base;

        protected void AttachBaseContext(Context baseContext) => _Base = baseContext;

        /// <summary>
        /// Resources and the other members below come from shared platform objects in this stub,
        /// whatever the base context is; Android's ContextWrapper forwards them to its base
        /// context.
        /// </summary>
        public override Resources Resources => Resources.System;

        public override Resources.Theme Theme => Resources.AppTheme;

        public override string PackageName => Platform.PackageName;

        public override PackageManager PackageManager => PackageManager.Instance;

        public override ContentResolver ContentResolver => ContentResolver.Instance;

        public override Context ApplicationContext => Platform.Application;

        /// <summary>
        /// Does nothing in this stub, so Theme stays the one app theme; on Android the call changes
        /// the context's theme.
        /// </summary>
        public override void SetTheme(int resId)
        {
        }

        public override Java.Lang.Object GetSystemService(string name) => Platform.GetSystemService(name);

        public override void StartActivity(Intent intent) => Platform.StartActivity(this as Activity, intent, -1);

        public override ComponentName StartService(Intent intent) => Platform.StartService(this, intent);

        public override bool StopService(Intent intent) => Platform.StopService(intent);

        public override bool BindService(Intent service, IServiceConnection conn, Bind flags) => Platform.BindService(this, service, conn, flags);

        public override void UnbindService(IServiceConnection conn) => Platform.UnbindService(conn);

        public override void SendBroadcast(Intent intent) => Platform.SendBroadcast(this, intent);
    }

    public class ComponentName : Java.Lang.Object
    {
        public ComponentName(Context context, string className)
        {
            // A null context falls back to the app's package name in this stub; Android's
            // constructor reads the context's package name and throws on null.
            PackageName = context?.PackageName ?? Platform.PackageName;
            ClassName = className;
        }

        public ComponentName(Context context, Type type) : this(context, type.FullName)
        {
        }

        public string PackageName { get; }

        public string ClassName { get; }

        /// <summary>
        /// Gives package/class in this stub; Android's ComponentName.toString wraps it as
        /// ComponentInfo{package/class}.
        /// </summary>
        public override string ToString() => PackageName + "/" + ClassName;
    }

    [Flags]
    public enum ActivityFlags
    {
        GrantReadUriPermission = 0x1,
        GrantWriteUriPermission = 0x2,
        NoHistory = 0x40000000,
        MultipleTask = 0x8000000,
        NewTask = 0x10000000,
        NewDocument = 0x80000,
        ClearTop = 0x4000000,
        SingleTop = 0x20000000,
    }

    public class Intent : Java.Lang.Object, IParcelable
    {
        public const string ActionMain = "android.intent.action.MAIN";
        public const string ActionView = "android.intent.action.VIEW";
        public const string ActionSend = "android.intent.action.SEND";
        public const string ActionChooser = "android.intent.action.CHOOSER";
        public const string ActionOpenDocument = "android.intent.action.OPEN_DOCUMENT";
        public const string CategoryDefault = "android.intent.category.DEFAULT";
        public const string CategoryLauncher = "android.intent.category.LAUNCHER";
        public const string CategoryOpenable = "android.intent.category.OPENABLE";
        public const string ExtraText = "android.intent.extra.TEXT";
        public const string ExtraIntent = "android.intent.extra.INTENT";
        public const string ExtraTitle = "android.intent.extra.TITLE";

        private readonly Bundle _Extras = new();
        private readonly List<string> _Categories = new();

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, Net.Uri uri)
        {
            Action = action;
            Data = uri;
        }

        public Intent(Context packageContext, Type type)
        {
            ComponentType = type;
            Component = new ComponentName(packageContext, type);
        }

        public Intent(Intent other)
        {
            Action = other.Action;
            Data = other.Data;
            Type = other.Type;
            Flags = other.Flags;
            ComponentType = other.ComponentType;
            Component = other.Component;
            _Categories.AddRange(other._Categories);
            _Extras = new Bundle(other._Extras);
        }

        public string Action { get; set; }

        public Net.Uri Data { get; set; }

        public string DataString => Data?.ToString();

        public string Type { get; set; }

        public ActivityFlags Flags { get; set; }

        public ComponentName Component { get; set; }

        /// <summary>The class the intent names explicitly, if any.</summary>
        internal Type ComponentType { get; set; }

        public ICollection<string> Categories => _Categories;

        public Bundle Extras => _Extras;

        public Intent SetAction(string action)
        {
            Action = action;
            return this;
        }

        public Intent SetType(string type)
        {
            Type = type;
            return this;
        }

        public Intent SetData(Net.Uri data)
        {
            Data = data;
            return this;
        }

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent AddCategory(string category)
        {
            if (!_Categories.Contains(category))
            {
                _Categories.Add(category);
            }

            return this;
        }

        public bool HasExtra(string name) => _Extras.ContainsKey(name);

        public Intent PutExtra(string name, int value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, long value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, bool value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, string value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, IParcelable value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public Intent PutExtra(string name, int[] value)
        {
            _Extras.Put(name, value);
            return this;
        }

        public int GetIntExtra(string name, int defaultValue) => _Extras.Get(name, defaultValue);

        public bool GetBooleanExtra(string name, bool defaultValue) => _Extras.Get(name, defaultValue);

        public string GetStringExtra(string name) => _Extras.Get<string>(name, null);

        public int[] GetIntArrayExtra(string name) => _Extras.Get<int[]>(name, null);

        public Java.Lang.Object GetParcelableExtra(string name) => _Extras.Get(name) as Java.Lang.Object;

        public Java.Lang.Object GetParcelableExtra(string name, Java.Lang.Class type)
        {
            var value = GetParcelableExtra(name);
            return value != null && type.Type.IsInstanceOfType(value) ? value : null;
        }

        public static Intent CreateChooser(Intent target, string title)
        {
            var chooser = new Intent(ActionChooser);
            chooser.PutExtra(ExtraIntent, target);
            chooser.PutExtra(ExtraTitle, title);
            return chooser;
        }

        public override string ToString()
        {
            var parts = new List<string>();
            if (Action != null)
            {
                parts.Add("act=" + Action);
            }

            if (Data != null)
            {
                parts.Add("dat=" + Data);
            }

            if (Type != null)
            {
                parts.Add("typ=" + Type);
            }

            if (Component != null)
            {
                parts.Add("cmp=" + Component.ClassName);
            }

            // Each extra is written out as key=value here, with nested intents in braces, and cmp
            // shows the class name only; Android's Intent.toString writes just (has extras) and a
            // short package/class form.
            foreach (var extra in _Extras.Values)
            {
                parts.Add(extra.Key + "=" + (extra.Value is Intent inner ? "{" + inner + "}" : extra.Value));
            }

            return "Intent { " + string.Join(" ", parts) + " }";
        }
    }

    public class IntentFilter : Java.Lang.Object
    {
        private readonly List<string> _Actions = new();

        public IntentFilter()
        {
        }

        public IntentFilter(string action)
        {
            _Actions.Add(action);
        }

        /// <summary>
        /// Adds a duplicate action again in this stub; Android's IntentFilter.addAction skips an
        /// action it already holds.
        /// </summary>
        public void AddAction(string action) => _Actions.Add(action);

        public bool HasAction(string action) => _Actions.Contains(action);
    }

    public class ActivityNotFoundException : Java.Lang.RuntimeException
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public abstract class BroadcastReceiver : Java.Lang.Object
    {
        public abstract void OnReceive(Context context, Intent intent);
    }

    [Flags]
    public enum Bind
    {
        AutoCreate = 1,
    }

    public interface IServiceConnection : Runtime.IJavaObject
    {
        void OnServiceConnected(ComponentName name, IBinder service);

        void OnServiceDisconnected(ComponentName name);
    }

    public interface IDialogInterface : Runtime.IJavaObject
    {
        void Dismiss();

        void Cancel();
    }

    public interface IDialogInterfaceOnClickListener : Runtime.IJavaObject
    {
        void OnClick(IDialogInterface dialog, int which);
    }

    public enum DialogButtonType
    {
        Neutral = -3,
        Negative = -2,
        Positive = -1,
    }

    public class DialogClickEventArgs : EventArgs
    {
        public DialogClickEventArgs(int which)
        {
            Which = which;
        }

        public int Which { get; }
    }
}
