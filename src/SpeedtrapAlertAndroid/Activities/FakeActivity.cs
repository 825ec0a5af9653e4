using Android.OS;
using AndroidX.AppCompat.App;
using System;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Dummy activity.
/// </summary>
public class FakeActivity : AppCompatActivity
{
    /// <summary>
    /// Action invoked when a callback OnRequestPermissionResult is received.
    /// </summary>
    readonly Action<string[], Android.Content.PM.Permission[]> _onPermissionAction;

    /// <summary>
    /// Initializes a new <see cref="FakeActivity"/> instance.
    /// </summary>
    /// <param name="onPermissionAction">Action invoked when a callback OnRequestPermissionResult is received.</param>
    public FakeActivity(Action<string[], Android.Content.PM.Permission[]> onPermissionAction)
    {
        _onPermissionAction = onPermissionAction;
    }

    /// <summary>
    /// Receives the results of the permissions the app has requested.
    /// </summary>
    /// <param name="requestCode">The request code that was used to request the permissions.</param>
    /// <param name="permissions">Requested permissions.</param>
    /// <param name="grantResults">Result of the permissions request.</param>
    public override void OnRequestPermissionsResult(int requestCode, string[] permissions, [Android.Runtime.GeneratedEnum] Android.Content.PM.Permission[] grantResults)
    {
        // The request code is not forwarded, so callers cannot tell concurrent requests apart. A
        // null action is skipped.
        _onPermissionAction?.Invoke(permissions, grantResults);
    }
}
