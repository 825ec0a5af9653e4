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
        public Cartesian(double latitude, double longitude, bool degrees) : this(new CartesianValue(latitude, longitude, degrees))
        {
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
        /// Latitude in degrees.
        /// </summary>
        public double Declination => this.Latitude();

        /// <summary>
        /// Longitude in degrees.
        /// </summary>
        public double RightAscension => this.Longitude();
    }
}
