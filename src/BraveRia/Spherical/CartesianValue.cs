using System;
using System.Collections.Generic;

namespace BraveRia.Spherical
{
    /// <summary>
    /// Point on the unit sphere held by value (map areas, viewports, section paths).
    /// </summary>
    public struct CartesianValue : ICartesian
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        /// <summary>
        /// Latitude and longitude in degrees when degrees is true, else in radians.
        /// </summary>
        public CartesianValue(double latitude, double longitude, bool degrees)
        {
            if (degrees)
                SetSpherical(latitude * Math.PI / 180, longitude * Math.PI / 180);
            else
                SetSpherical(latitude, longitude);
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
        /// Central angle to the other point, in radians.
        /// </summary>
        public double Angle(ICartesian other) => SphericalExtension.CentralAngle(this, other);

        /// <summary>
        /// Central angle to the point given by latitude and longitude in radians.
        /// </summary>
        public double Angle(double latitude, double longitude) => Angle(new CartesianValue(latitude, longitude, false));

        /// <summary>
        /// True when the point lies inside the convex polygon or on its border. The polygon may run either way round; one
        /// with no area holds no point.
        /// </summary>
        public bool InsideConvex(IList<CartesianValue> polygon)
        {
            double orientation = SphericalExtension.Orientation(polygon);
            if (orientation == 0)
                return false;
            for (int i = 0; i < polygon.Count; i++)
            {
                if (orientation * SphericalExtension.Side(polygon[i], polygon[(i + 1) % polygon.Count], this) < 0)
                    return false;
            }
            return true;
        }
    }
}
