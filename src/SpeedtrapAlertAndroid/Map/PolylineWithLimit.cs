/*
 * Pairs a drawn route polyline with the marker that shows its speed limit. RemoveFromMap takes
 * both off the map, disposes them and resets the fields. RemoveDetails drops only the limit sign
 * and keeps the route drawn.
 */
using Android.Gms.Maps.Model;

namespace SpeedtrapAlertAndroid.Map
{
    public class PolylineWithLimit
    {
        public Marker LimitSign { get; set; }
        public Polyline Route { get; set; }
        public LatLng Location { get; set; }
        public int Limit { get; set; }
        public bool MetricUnits { get; set; }
        public void RemoveFromMap()
        {
            if(LimitSign!=null)
            {
                LimitSign.Remove();
                LimitSign.Dispose();
            }
            if(Route!=null)
            {
                Route.Remove();
                Route.Dispose();
            }
            // Nulling after disposal makes a repeated call skip both null checks instead of
            // touching disposed objects.
            LimitSign = null;
            Route = null;
            Location = null;
            Limit = 0;
        }
        public void RemoveDetails()
        {
            if (LimitSign != null)
            {
                LimitSign.Remove();
                LimitSign.Dispose();
            }
            // Afterwards only the route remains; a later RemoveFromMap still removes it.
            LimitSign = null;
        }

    }
}
