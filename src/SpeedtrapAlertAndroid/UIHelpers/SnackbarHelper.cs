/*
 * Extension that, on SDK level 35 and above, gives a snackbar an insets listener that resets its
 * vertical translation and bottom padding each time insets are applied; on earlier levels the
 * snackbar is left as it is. It returns the same snackbar, so calls can be chained.
 */
using Android.Views;
using Android.Views.Animations;
using AndroidX.Core.View;

using Google.Android.Material.Snackbar;

using Java.Lang;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public static class SnackbarHelper
    {
        public static Snackbar WithInsets(this Snackbar snackbar)
        {
            if ((int)Android.OS.Build.VERSION.SdkInt >= 35)
            {
                ViewCompat.SetOnApplyWindowInsetsListener(snackbar.View, new InsetsSnackbarListener());
            }

            return snackbar;
        }

        private sealed class InsetsSnackbarListener : Java.Lang.Object, IOnApplyWindowInsetsListener
        {
            public WindowInsetsCompat OnApplyWindowInsets(View v, WindowInsetsCompat insets)
            {
                v.TranslationY = 0;
                v.SetPadding(v.PaddingLeft, v.PaddingTop, v.PaddingRight, 0);
                return insets;
            }
        }
    }
}
