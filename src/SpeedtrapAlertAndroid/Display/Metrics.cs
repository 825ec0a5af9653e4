/*
 * Measures the window's usable pixel size and density scale, choosing the API path by SDK level.
 * From SDK 30, system-bar insets are subtracted from the current window bounds; earlier versions
 * read the default display's metrics instead. The one-argument constructor gets the window manager
 * from the context.
 */
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;

namespace SpeedtrapAlertAndroid.Display;

public class Metrics {
  public int            WidthPixels  { get; internal set; }
  public int            HeightPixels { get; internal set; } // available height (ignoring system bars)
  public float          Density      { get; internal set; }

  public Metrics(Context context, IWindowManager windowManager) {
    if ((int)Build.VERSION.SdkInt >= 30) {
      var metrics = windowManager.CurrentWindowMetrics;
      // Insets are taken regardless of visibility, so bars count even when hidden.
      var insets  = metrics.WindowInsets.GetInsetsIgnoringVisibility(WindowInsets.Type.SystemBars());
      WidthPixels  = metrics.Bounds.Width()  - insets.Left - insets.Right;
      HeightPixels = metrics.Bounds.Height() - insets.Top  - insets.Bottom;      
      // Scale is dpi over the 160 baseline, e.g. 480 dpi gives 3.0.
      Density      = ((float)context.Resources!.Configuration!.DensityDpi / DisplayMetrics.DensityDefault);
    }

    else {
      var displayMetrics = new DisplayMetrics();
      windowManager.DefaultDisplay.GetMetrics(displayMetrics);
      WidthPixels  = displayMetrics.WidthPixels;
      HeightPixels = displayMetrics.HeightPixels;
      Density      = displayMetrics.Density;
    }
  }

  public Metrics(Context context) : this(context, context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>()!) {}
}
