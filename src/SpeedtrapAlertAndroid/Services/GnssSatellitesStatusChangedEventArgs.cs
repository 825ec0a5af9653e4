/*
 * Carries a GnssStatus snapshot to handlers of satellite status change events.
 */
using Android.Locations;

namespace SpeedtrapAlertAndroid.Services
{
    public class GnssSatellitesStatusChangedEventArgs : System.EventArgs
    {
        public GnssStatus Status { get; set; }
    }
}
