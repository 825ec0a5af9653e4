// Stand-in for the Android platform: AndroidX.Core (compat helpers for permissions, colours, window insets).
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.StandIn;

namespace AndroidX.Core.Content
{
    public class ContextCompat : Java.Lang.Object
    {
        /// <summary>Granted when the user has granted the permission (see Platform.GrantedPermissions).</summary>
        public static Permission CheckSelfPermission(Context context, string permission) =>
            Platform.GrantedPermissions.Contains(permission) ? Permission.Granted : Permission.Denied;

        public static int GetColor(Context context, int id) => context.Resources.GetColor(id, context.Theme);

        /// <summary>Starts a service that promises to go to the foreground.</summary>
        public static void StartForegroundService(Context context, Intent intent) => context.StartService(intent);
    }
}

namespace AndroidX.Core.Content.PM
{
    public static class PackageInfoCompat
    {
        public static long GetLongVersionCode(PackageInfo info) => info.LongVersionCode;
    }
}

namespace AndroidX.Core.App
{
    public class ActivityCompat : Content.ContextCompat
    {
        /// <summary>Asks the user; the answer comes to the activity's OnRequestPermissionsResult.</summary>
        public static void RequestPermissions(global::Android.App.Activity activity, string[] permissions, int requestCode) =>
            Platform.RequestPermissions(activity, permissions, requestCode);

        /// <summary>True once the user has denied the permission.</summary>
        public static bool ShouldShowRequestPermissionRationale(global::Android.App.Activity activity, string permission) =>
            Platform.DeniedPermissions.Contains(permission);
    }
}

namespace AndroidX.Core.Graphics
{
    public sealed class Insets : Java.Lang.Object
    {
        private Insets(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }

        public static Insets Of(int left, int top, int right, int bottom) => new(left, top, right, bottom);
    }
}

namespace AndroidX.Core.View
{
    public static class GravityCompat
    {
        public const int Start = 0x800003;
        public const int End = 0x800005;
    }

    public interface IOnApplyWindowInsetsListener : Android.Runtime.IJavaObject
    {
        WindowInsetsCompat OnApplyWindowInsets(global::Android.Views.View v, WindowInsetsCompat insets);
    }

    /// <summary>The system bars of the stand-in's screen.</summary>
    public class WindowInsetsCompat : Java.Lang.Object
    {
        public Graphics.Insets GetInsets(int typeMask)
        {
            var insets = global::Android.Views.WindowInsets.Insets(typeMask);
            return Graphics.Insets.Of(insets.Left, insets.Top, insets.Right, insets.Bottom);
        }

        public sealed class Type
        {
            public static int StatusBars() => global::Android.Views.WindowInsets.Type.StatusBars();

            public static int NavigationBars() => global::Android.Views.WindowInsets.Type.NavigationBars();

            public static int SystemBars() => global::Android.Views.WindowInsets.Type.SystemBars();
        }
    }

    public class ViewCompat : Java.Lang.Object
    {
        /// <summary>Sets the listener; the screen's insets are dispatched to it on the UI thread.</summary>
        public static void SetOnApplyWindowInsetsListener(global::Android.Views.View v, IOnApplyWindowInsetsListener listener)
        {
            v.InsetsListener = listener;
            if (listener != null)
            {
                Platform.Post(() =>
                {
                    if (v.InsetsListener == listener)
                    {
                        listener.OnApplyWindowInsets(v, new WindowInsetsCompat());
                    }
                });
            }
        }
    }
}
