// Stand-in for the Android platform: the window manager service with the app's overlay windows (views added
// over other apps, which needs the "draw over other apps" permission) and the fixed screen it describes.
using Android.Graphics;
using Android.StandIn;
using Android.Util;

namespace Android.Views
{
    public enum SurfaceOrientation
    {
        Rotation0 = 0,
        Rotation90 = 1,
        Rotation180 = 2,
        Rotation270 = 3,
    }

    public enum WindowManagerTypes
    {
        ApplicationOverlay = 2038,
    }

    public partial class WindowManagerLayoutParams
    {
        public WindowManagerLayoutParams(int w, int h, WindowManagerTypes type, WindowManagerFlags flags, Format format) : base(w, h)
        {
            Type = type;
            Flags = flags;
            Format = format;
        }

        public WindowManagerTypes Type { get; set; }

        public Format Format { get; set; }

        public int X { get; set; }

        public int Y { get; set; }

        public GravityFlags Gravity { get; set; }
    }

    public interface IViewManager : Runtime.IJavaObject
    {
        void AddView(View view, ViewGroup.LayoutParams @params);

        void UpdateViewLayout(View view, ViewGroup.LayoutParams @params);

        void RemoveView(View view);
    }

    public interface IWindowManager : IViewManager
    {
        Display DefaultDisplay { get; }

        WindowMetrics CurrentWindowMetrics { get; }
    }

    public class WindowManagerBadTokenException : Java.Lang.RuntimeException
    {
        public WindowManagerBadTokenException(string message) : base(message)
        {
        }
    }

    /// <summary>The screen: its rotation (the host may turn it) and size.</summary>
    public class Display : Java.Lang.Object
    {
        internal Display()
        {
        }

        public SurfaceOrientation Rotation => Platform.DisplayRotation;

        public void GetMetrics(DisplayMetrics outMetrics)
        {
            var screen = new DisplayMetrics();
            var landscape = Rotation == SurfaceOrientation.Rotation90 || Rotation == SurfaceOrientation.Rotation270;
            outMetrics.WidthPixels = landscape ? screen.HeightPixels : screen.WidthPixels;
            outMetrics.HeightPixels = landscape ? screen.WidthPixels : screen.HeightPixels;
            outMetrics.Density = screen.Density;
            outMetrics.ScaledDensity = screen.ScaledDensity;
            outMetrics.DensityDpi = screen.DensityDpi;
        }
    }

    public sealed class WindowMetrics : Java.Lang.Object
    {
        internal WindowMetrics(Rect bounds)
        {
            Bounds = bounds;
        }

        public Rect Bounds { get; }

        /// <summary>
        /// Each WindowMetrics carries a new WindowInsets with the fixed bar heights, not insets
        /// taken from the window's state as on Android.
        /// </summary>
        public WindowInsets WindowInsets { get; } = new WindowInsets();
    }

    internal sealed class WindowManager : Java.Lang.Object, IWindowManager
    {
        public Display DefaultDisplay { get; } = new Display();

        public WindowMetrics CurrentWindowMetrics
        {
            get
            {
                var metrics = new DisplayMetrics();
                DefaultDisplay.GetMetrics(metrics);
                return new WindowMetrics(new Rect(0, 0, metrics.WidthPixels, metrics.HeightPixels));
            }
        }

        public void AddView(View view, ViewGroup.LayoutParams @params)
        {
            if (@params is WindowManagerLayoutParams window && window.Type == WindowManagerTypes.ApplicationOverlay
                && !Platform.GrantedPermissions.Contains(Manifest.Permission.SystemAlertWindow))
            {
                throw new WindowManagerBadTokenException("permission denied for window type " + (int)window.Type);
            }

            lock (Platform.OverlayList)
            {
                if (Platform.OverlayList.Contains(view))
                {
                    throw new Java.Lang.IllegalStateException("View " + view + " has already been added to the window manager.");
                }

                view.LayoutParameters = @params;
                Platform.OverlayList.Add(view);
            }
        }

        public void UpdateViewLayout(View view, ViewGroup.LayoutParams @params)
        {
            lock (Platform.OverlayList)
            {
                if (!Platform.OverlayList.Contains(view))
                {
                    throw new Java.Lang.IllegalArgumentException("View=" + view + " not attached to window manager");
                }

                view.LayoutParameters = @params;
            }
        }

        public void RemoveView(View view)
        {
            lock (Platform.OverlayList)
            {
                if (!Platform.OverlayList.Remove(view))
                {
                    throw new Java.Lang.IllegalArgumentException("View=" + view + " not attached to window manager");
                }
            }
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        internal static readonly List<Views.View> OverlayList = new();

        /// <summary>The overlay windows the app shows over other apps, bottom first; each a view with its window layout params.</summary>
        public static IReadOnlyList<Views.View> Overlays
        {
            get
            {
                lock (OverlayList)
                {
                    return OverlayList.ToArray();
                }
            }
        }

        /// <summary>How the screen is turned.</summary>
        public static Views.SurfaceOrientation DisplayRotation { get; set; }
    }
}
