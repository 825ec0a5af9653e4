using AndroidX.AppCompat.App;
using AndroidX.AppCompat.Widget;
using Android.Views;
using System;
using JavaObject = Java.Lang.Object;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Base <see cref="AppCompatActivity"/> for this app activities.
/// </summary>
public abstract class BaseActivity : AppCompatActivity
{
    /// <summary>
    /// Gets resource id of the layout file associated with the activity.
    /// </summary>
    protected abstract int LayoutResource { get; }

    /// <summary>
    /// Gets or sets the app toolbar.
    /// </summary>
    public Toolbar Toolbar { get; set; }

    /// <summary>
    /// Called when the activity is starting.
    /// </summary>
    /// <param name="bundle">The <see cref="Android.OS.Bundle"/> that stores state of activity.</param>
    protected override void OnCreate(Android.OS.Bundle bundle)
    {
        base.OnCreate(bundle);

        // Set content view
        SetContentView(LayoutResource);

        // Find the toolbar view inside the activity layout
        if ((Toolbar = FindViewById<Toolbar>(Resource.Id.toolbar)) != null)
        {
            // Set support action bar that will be hosted by the activity and populated with
            // user's preferences
            SetSupportActionBar(Toolbar);
            // Shows the up arrow; subclasses finish on Android.Resource.Id.Home to handle it.
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);
            SupportActionBar.SetHomeButtonEnabled(true);
        }
    }

    /// <summary>
    /// Called when the activity will start interacting with the user.
    /// Audio stream control is configured.
    /// </summary>
    protected override void OnResume()
    {
        base.OnResume();

        // Set on every resume so the hardware volume keys adjust the stream the app plays warnings
        // on.
        VolumeControlStream = App.Current.AudioSystem.VolumeControlStream;
    }

    /// <summary>
    /// Called when the LocationService has been stopped.
    /// This method is a handler for the app's LocationServiceStopped event for activities opened as children of MainActivity.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    protected void OnLocationServiceStopped(object? sender, EventArgs e)
    {
        // Shared handler for child activities. It closes the screen when the location service
        // stops, and each subscriber must unsubscribe in OnDestroy.
        Finish();
    }

    /// <summary>
    /// Stops all UI-related adjustements for the edge-to-edge UI configuration.
    /// </summary>
    /// <param name="rootContainerId">Resource Id of the root activity layout container.</param>
    protected void ExitEdgeToEdge(int rootContainerId)
    {
        Android.Views.View rootView = FindViewById(rootContainerId);

        // API level 35 and above enforces edge-to-edge, so insets are applied manually only there.
        // A layout without the container id is left as is.
        if ((int)Android.OS.Build.VERSION.SdkInt >= 35 && rootView != null)
        {
            AndroidX.Core.View.ViewCompat.SetOnApplyWindowInsetsListener(rootView, new InsetsListener(Toolbar));
        }
    }

    public class InsetsListener : JavaObject, AndroidX.Core.View.IOnApplyWindowInsetsListener
    {
        private readonly Toolbar _toolbar;
        private int _originalHeight;

        public InsetsListener(Toolbar toolbar)
        {
            _toolbar = toolbar;
            _originalHeight = -1;
        }

        public AndroidX.Core.View.WindowInsetsCompat OnApplyWindowInsets(Android.Views.View v, AndroidX.Core.View.WindowInsetsCompat insets)
        {
            AndroidX.Core.Graphics.Insets systemBarsInsets = insets.GetInsets(AndroidX.Core.View.WindowInsetsCompat.Type.SystemBars());
            int topPadding = systemBarsInsets.Top;

            // When a toolbar exists it takes the top inset itself, so the root keeps its own top
            // padding and only the side and bottom insets are applied to it.
            v.SetPadding(systemBarsInsets.Left, _toolbar != null ? v.PaddingTop : topPadding, systemBarsInsets.Right, systemBarsInsets.Bottom);

            if (_toolbar != null)
            {
                ViewGroup.LayoutParams layoutParams = _toolbar.LayoutParameters;

                // -1 marks that the height has not been captured yet. The first height is kept so
                // repeated inset dispatches add the inset once instead of growing the toolbar each
                // time.
                if (_originalHeight < 0)
                {
                    _originalHeight = layoutParams.Height;
                }

                // Example: an original height of 56 plus a top inset of 24 gives 80, with 24 of it
                // used as top padding so the toolbar content sits below the status bar.
                layoutParams.Height = _originalHeight + topPadding;
                _toolbar.LayoutParameters = layoutParams;
                _toolbar.SetPadding(_toolbar.PaddingLeft, topPadding, _toolbar.PaddingRight, _toolbar.PaddingBottom);
            }

            // Insets are returned unconsumed so child views still receive them.
            return insets;
        }
    }
}
