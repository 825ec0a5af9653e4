/*
 * Geometry contracts: points with read-only X, Y, Z changed only through SetCartesian, points with
 * latitude and longitude, and two generic bool tests over a start-finish segment.
 */
namespace BraveRia.Spherical
{
    /// <summary>
    /// Point with cartesian coordinates
    /// </summary>
    public interface ICartesian
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
        void SetCartesian(double x, double y, double z);
    }

    /// <summary>
    /// Point with geographic coordinates
    /// </summary>
    public interface IGeoCoordinate
    {
        double Latitude { get; }
        double Longitude { get; }
    }

    public delegate bool PolylineSectionTest<T>(T before, T start, T finish, double angle, double bearing) where T : ICartesian;

    /// <summary>
    /// Adds the moving bearing and a tolerance to the PolylineSectionTest arguments.
    /// </summary>
    public delegate bool RouteSectionTest<T>(T before, T start, T finish, double angle, double bearing, double moveBearing, double bearingTolerance) where T : ICartesian;
}
