/*
 * Kinds of location-tracking event, numbered 0 to 5; NewLocationReceived is the zero default.
 */
namespace SpeedtrapAlertAndroid.LocationTrackingSystem
{
    public enum TrackingSystemEventType
    {
        NewLocationReceived = 0,
        ProviderDisabled = 1,
        ProviderEnabled = 2,
        NoSignalDetected = 3,
        StatusChanged = 4,
        ValuesChanged = 5
    }
}
