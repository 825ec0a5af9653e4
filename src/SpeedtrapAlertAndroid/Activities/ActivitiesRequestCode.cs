namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Request codes of the app's own activities started for a result; apart from the file picker's 42 and 43.
/// </summary>
public enum ActivitiesRequestCode
{
    Alerts = 100
}
