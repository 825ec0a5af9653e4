using System;
using System.Collections.Generic;

namespace BraveRia.Spherical
{
    /// <summary>
    /// Geometry of points on a sphere. Points are unit vectors, bearings are radians clockwise from north (unless
    /// degrees is asked for), latitudes and longitudes are degrees, distances are in the units of the radius.
    /// </summary>
    public static class SphericalExtension
    {
        public static double Latitude(this ICartesian p) => Math.Atan2(p.Z, Math.Sqrt(p.X * p.X + p.Y * p.Y)) * 180 / Math.PI;

        public static double Longitude(this ICartesian p) => Math.Atan2(p.Y, p.X) * 180 / Math.PI;

        /// <summary>
        /// Dot product: the cosine of the central angle between two unit vectors.
        /// </summary>
        public static double Cosine(this ICartesian a, ICartesian b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        /// <summary>
        /// Great-circle distance.
        /// </summary>
        public static double DistanceTo(this ICartesian from, ICartesian to, double radius = 6.371e6) => CentralAngle(from, to) * radius;

        public static double DistanceTo(this ICartesian from, IGeoCoordinate to, double radius) =>
            from.DistanceTo(new CartesianValue(to.Latitude, to.Longitude, true), radius);

        /// <summary>
        /// Initial bearing of the great circle from one point to the other, in [0, 2π).
        /// </summary>
        public static double BearingTo(this ICartesian from, ICartesian to)
        {
            LocalAxes(from, out var north, out var east);
            double bearing = Math.Atan2(east.Cosine(to), north.Cosine(to));
            return bearing < 0 ? bearing + 2 * Math.PI : bearing;
        }

        /// <summary>
        /// The point reached from this one going the distance along the initial bearing.
        /// </summary>
        public static CartesianValue PointTo(this ICartesian from, double distance, double bearing, double radius)
        {
            LocalAxes(from, out var north, out var east);
            double angle = distance / radius, cos = Math.Cos(angle), sin = Math.Sin(angle);
            double dn = Math.Cos(bearing) * sin, de = Math.Sin(bearing) * sin;
            return Vector(from.X * cos + north.X * dn + east.X * de, from.Y * cos + north.Y * dn + east.Y * de,
                from.Z * cos + north.Z * dn + east.Z * de);
        }

        /// <summary>
        /// Angular distance (radians) of the point from the great circle through start and end. It is negative when the
        /// point's projection on that circle falls outside the section from start to end.
        /// </summary>
        public static double TestSection(this ICartesian p, ICartesian start, ICartesian end)
        {
            var normal = Normalize(Cross(start, end));
            double deviation = Math.Abs(Math.Asin(Math.Clamp(normal.Cosine(p), -1, 1)));
            return Cross(start, p).Cosine(normal) >= 0 && Cross(p, end).Cosine(normal) >= 0 ? deviation : -deviation;
        }

        /// <summary>
        /// Signed shortest turn from bearing b1 to bearing b2, in (-π, π] or (-180, 180] with degrees.
        /// </summary>
        public static double BearingsDiff(this double b1, double b2, bool degrees = false)
        {
            double full = degrees ? 360 : 2 * Math.PI;
            double diff = (b2 - b1) % full;
            if (diff > full / 2)
                diff -= full;
            else if (diff <= -full / 2)
                diff += full;
            return diff;
        }

        public static float BearingsDiff(this float b1, float b2, bool degrees = false) => (float)BearingsDiff((double)b1, b2, degrees);

        public static double OppositeBearing(this double bearing, bool degrees = false)
        {
            double full = degrees ? 360 : 2 * Math.PI;
            return (bearing + full / 2) % full;
        }

        /// <summary>
        /// Sunrise and sunset of the day that holds the date, as clock times of the date's offset. With no sunrise or
        /// sunset that day, polar day gives (MinValue, MaxValue) and polar night (MaxValue, MinValue).
        /// </summary>
        public static (DateTime Sunrise, DateTime Sunset) NearestSunriseSunset(this ICartesian location, DateTimeOffset date)
        {
            const double DEG = Math.PI / 180;
            DateTime j2000 = new(2000, 1, 1, 12, 0, 0, DateTimeKind.Utc);
            double longitude = location.Longitude(), latitude = location.Latitude() * DEG;

            // The solar transit nearest the local noon of that day, in days from J2000.
            var localNoon = new DateTimeOffset(date.DateTime.Date.AddHours(12), date.Offset);
            double noonDays = (localNoon.UtcDateTime - j2000).TotalDays;
            double meanNoon = Math.Round(noonDays + longitude / 360) - longitude / 360;

            double anomaly = (357.5291 + 0.98560028 * meanNoon) % 360 * DEG;
            double center = 1.9148 * Math.Sin(anomaly) + 0.02 * Math.Sin(2 * anomaly) + 0.0003 * Math.Sin(3 * anomaly);
            double eclipticLongitude = (anomaly / DEG + center + 282.9372) % 360 * DEG;
            double transit = meanNoon + 0.0053 * Math.Sin(anomaly) - 0.0069 * Math.Sin(2 * eclipticLongitude);
            double sinDeclination = Math.Sin(eclipticLongitude) * Math.Sin(23.44 * DEG);
            double cosDeclination = Math.Sqrt(1 - sinDeclination * sinDeclination);
            double cosHourAngle = (Math.Sin(-0.833 * DEG) - Math.Sin(latitude) * sinDeclination) / (Math.Cos(latitude) * cosDeclination);

            if (cosHourAngle < -1)
                return (DateTime.MinValue, DateTime.MaxValue);
            if (cosHourAngle > 1)
                return (DateTime.MaxValue, DateTime.MinValue);

            double halfDay = Math.Acos(cosHourAngle) / (2 * Math.PI);
            DateTime ToClock(double days) => new DateTimeOffset(j2000.AddDays(days)).ToOffset(date.Offset).DateTime;
            return (ToClock(transit - halfDay), ToClock(transit + halfDay));
        }

        /// <summary>
        /// Bounds of a Web-Mercator tile in radians: west longitude, north latitude, east longitude, south latitude.
        /// </summary>
        public static double[] MercatorTileBounds(int x, int y, int zoom)
        {
            double tiles = Math.Pow(2, zoom);
            double TileLatitude(int row) => Math.Atan(Math.Sinh(Math.PI * (1 - 2 * row / tiles)));
            return [x / tiles * 2 * Math.PI - Math.PI, TileLatitude(y), (x + 1) / tiles * 2 * Math.PI - Math.PI, TileLatitude(y + 1)];
        }

        /// <summary>
        /// Writes into result the convex polygon whose edge i (vertex i to i + 1) is moved outward by margins[i] radians.
        /// </summary>
        public static void InflateConvex(this IList<CartesianValue> polygon, double[] margins, IList<CartesianValue> result)
        {
            int count = polygon.Count;
            double orientation = Orientation(polygon);
            var normals = new CartesianValue[count];
            for (int i = 0; i < count; i++)
            {
                var a = polygon[i];
                var b = polygon[(i + 1) % count];
                var inward = Normalize(Cross(a, b), orientation);
                var middle = Normalize(Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z));
                double cos = Math.Cos(margins[i]), sin = Math.Sin(margins[i]);
                normals[i] = Vector(inward.X * cos + middle.X * sin, inward.Y * cos + middle.Y * sin, inward.Z * cos + middle.Z * sin);
            }
            for (int i = 0; i < count; i++)
            {
                var corner = Normalize(Cross(normals[(i + count - 1) % count], normals[i]));
                result.Add(corner.Cosine(polygon[i]) < 0 ? Normalize(corner, -1) : corner);
            }
        }

        /// <summary>
        /// Central angle between two points, in radians.
        /// </summary>
        internal static double CentralAngle(ICartesian a, ICartesian b)
        {
            var cross = Cross(a, b);
            return Math.Atan2(Math.Sqrt(cross.Cosine(cross)), a.Cosine(b));
        }

        /// <summary>
        /// Positive when p lies left of the great circle from a to b (seen from outside the sphere), negative right of it.
        /// </summary>
        internal static double Side(ICartesian a, ICartesian b, ICartesian p) => Cross(a, b).Cosine(p);

        /// <summary>
        /// +1 for a convex polygon that runs counterclockwise seen from outside the sphere, -1 clockwise, 0 with no area.
        /// </summary>
        internal static double Orientation(IList<CartesianValue> polygon)
        {
            var center = new CartesianValue();
            foreach (var p in polygon)
                center.SetCartesian(center.X + p.X, center.Y + p.Y, center.Z + p.Z);
            double sum = 0;
            for (int i = 0; i < polygon.Count; i++)
                sum += Side(polygon[i], polygon[(i + 1) % polygon.Count], center);
            return sum > 0 ? 1 : sum < 0 ? -1 : 0;
        }

        internal static CartesianValue Vector(double x, double y, double z)
        {
            var v = new CartesianValue();
            v.SetCartesian(x, y, z);
            return v;
        }

        internal static CartesianValue Cross(ICartesian a, ICartesian b) =>
            Vector(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal static CartesianValue Normalize(ICartesian v, double factor = 1)
        {
            double k = factor / Math.Sqrt(v.Cosine(v));
            return Vector(v.X * k, v.Y * k, v.Z * k);
        }

        /// <summary>
        /// Unit vectors pointing north and east at the point.
        /// </summary>
        private static void LocalAxes(ICartesian p, out CartesianValue north, out CartesianValue east)
        {
            double r = Math.Sqrt(p.X * p.X + p.Y * p.Y);
            east = Vector(-p.Y / r, p.X / r, 0);
            north = Vector(-p.Z * p.X / r, -p.Z * p.Y / r, r);
        }
    }
}
