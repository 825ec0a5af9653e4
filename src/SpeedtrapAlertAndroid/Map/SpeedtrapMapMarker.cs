/*
 * Ties one speedtrap to its main map marker, up to two extra shape markers, and a quad key used
 * for ordering. The three removal methods differ in scope: RemoveFromMap clears everything,
 * RemoveDetails only the two shapes, RemoveMarker only the main marker. Each disposes what it
 * removes and nulls the field, so a repeated call does nothing.
 */
using System;
using Android.Gms.Maps.Model;
using BraveRia.SpeedtrapAlert.Speedtraps;

namespace SpeedtrapAlertAndroid.Map
{
    public class SpeedtrapMapMarker : IComparable<SpeedtrapMapMarker>
    {
        public long QuadKey { get; set; }
        public Speedtrap Speedtrap { get; set; }
        public Marker Marker { get; set; }
        public Marker Shape1 { get; set; }
        public Marker Shape2 { get; set; }
        public int MarkerSizeType { get; set; }
        public void RemoveFromMap()
        {
            if (Marker != null)
            {
                Marker.Remove();
                Marker.Dispose();
            }
            if (Shape1 != null)
            {
                Shape1.Remove();
                Shape1.Dispose();
            }
            if (Shape2 != null)
            {
                Shape2.Remove();
                Shape2.Dispose();
            }
            Marker = null;
            Shape1 = null;
            Shape2 = null;
        }
        public void RemoveDetails()
        {
            if (Shape1 != null)
            {
                Shape1.Remove();
                Shape1.Dispose();
            }
            if (Shape2 != null)
            {
                Shape2.Remove();
                Shape2.Dispose();
            }
            Shape1 = null;
            Shape2 = null;
        }
        public void RemoveMarker()
        {
            if (Marker != null)
            {
                Marker.Remove();
                Marker.Dispose();
            }
            Marker = null;
        }

        /// <summary>
        /// Orders solely by QuadKey, so sorting a list groups markers that share a key next to each
        /// other. other must not be null, since its key is read directly.
        /// </summary>
        public int CompareTo(SpeedtrapMapMarker other)
        {
            return this.QuadKey.CompareTo(other.QuadKey);
        }
    }
}
