/*
 * Wraps a map polyline behind IMapShape; RemoveFromMap erases it from the map and disposes it,
 * doing nothing when unset.
 */
using Android.Gms.Maps.Model;

namespace SpeedtrapAlertAndroid.Map
{
    public class MapPolyline : IMapShape
    {
        public Polyline Polyline { get; set; }
        public void RemoveFromMap()
        {
            if(Polyline != null)
            {
                Polyline.Remove();
                Polyline.Dispose();
            }
        }
    }
}
