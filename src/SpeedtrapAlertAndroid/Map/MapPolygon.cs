/*
 * Wraps a map polygon behind IMapShape; RemoveFromMap erases it from the map and disposes it,
 * doing nothing when unset.
 */
using Android.Gms.Maps.Model;

namespace SpeedtrapAlertAndroid.Map
{
    public class MapPolygon : IMapShape
    {
        public Polygon Polygon { get; set; }
        public void RemoveFromMap()
        {
            if(Polygon != null)
            {
                Polygon.Remove();
                Polygon.Dispose();
            }
        }

    }
}
