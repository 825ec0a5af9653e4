/*
 * Turns the platform GNSS status callback into a .NET event: each satellite status update is
 * passed on unchanged to any subscribed handlers.
 */
using Android.Locations;

namespace SpeedtrapAlertAndroid.Services
{
    public class GnssStatusListener : GnssStatus.Callback
    {
        public event System.EventHandler<GnssSatellitesStatusChangedEventArgs> GnssSatellitesStatusChanged;

        public override void OnSatelliteStatusChanged(GnssStatus status)
        {
            base.OnSatelliteStatusChanged(status);
            // Raised after the base callback has run; with no subscribers the update is dropped.
            RaiseGnssSatellitesStatusChangedEvent(status);
        }

        private void RaiseGnssSatellitesStatusChangedEvent(GnssStatus status) => 
            GnssSatellitesStatusChanged?.Invoke(this, new GnssSatellitesStatusChangedEventArgs() { Status = status});
    }
}
