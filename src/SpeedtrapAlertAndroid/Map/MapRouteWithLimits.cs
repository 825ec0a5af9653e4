/*
 * Plain data holder pairing a route path, kept as a Java ArrayList, with its speed limit, unit
 * flag and sign location; it has no behaviour.
 */
using Android.Gms.Maps.Model;
using Android.Util;
using Java.Util;

namespace SpeedtrapAlertAndroid.Map
{
    public class MapRouteWithLimits
    {
        #region map sign route and speed limit
        public int Limit { get; set; }
        public bool MetricUnits { get; set; }
        public LatLng Location { get; set; }
        public ArrayList Path { get; set; }
        #endregion
    }
}
