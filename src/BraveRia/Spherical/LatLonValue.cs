namespace BraveRia.Spherical
{
    /// <summary>
    /// Point given by latitude and longitude in decimal degrees.
    /// </summary>
    public struct LatLonValue : IGeoCoordinate
    {
        public double Latitude { get; }
        public double Longitude { get; }

        public LatLonValue(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        /// <summary>
        /// Great-circle distance to the point (degrees) on a sphere of the given radius.
        /// </summary>
        public double DistanceTo(double latitude, double longitude, double radius) =>
            new CartesianValue(Latitude, Longitude, true).DistanceTo(new CartesianValue(latitude, longitude, true), radius);
    }
}
