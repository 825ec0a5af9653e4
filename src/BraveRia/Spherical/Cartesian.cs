using System;

namespace BraveRia.Spherical
{
    /// <summary>
    /// Point on the unit sphere. A point made by the parameterless constructor (or copied from null) is not set:
    /// all three coordinates are 0.
    /// </summary>
    public class Cartesian : ICartesian
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public Cartesian()
        {
        }

        /// <summary>
        /// Latitude and longitude in degrees when degrees is true, else in radians.
        /// </summary>
        public Cartesian(double latitude, double longitude, bool degrees)
        {
            if (degrees)
                SetSpherical(latitude * Math.PI / 180, longitude * Math.PI / 180);
            else
                SetSpherical(latitude, longitude);
        }

        public Cartesian(ICartesian source)
        {
            if (source != null)
                SetCartesian(source.X, source.Y, source.Z);
        }

        public void SetCartesian(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Latitude and longitude in radians.
        /// </summary>
        public void SetSpherical(double latitude, double longitude)
        {
            SetCartesian(Math.Cos(latitude) * Math.Cos(longitude), Math.Cos(latitude) * Math.Sin(longitude), Math.Sin(latitude));
        }

        /// <summary>
        /// Latitude in degrees.
        /// </summary>
        public double Declination => this.Latitude();

        /// <summary>
        /// Longitude in degrees.
        /// </summary>
        public double RightAscension => this.Longitude();
    }
}
