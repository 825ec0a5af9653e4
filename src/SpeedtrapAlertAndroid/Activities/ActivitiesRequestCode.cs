namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Request codes of the activities started for a result.
/// </summary>
public enum ActivitiesRequestCode
{
    Alerts = 1
}
