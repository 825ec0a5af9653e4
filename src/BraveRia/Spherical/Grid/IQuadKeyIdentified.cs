namespace BraveRia.Spherical.Grid
{
    /// <summary>
    /// Cartesian point with long quad key
    /// </summary>
    public interface IQuadKeyIdentified : ICartesian
    {
        /// <summary>
        /// Key of the grid cell that holds the point.
        /// </summary>
        long QuadKey { get; set; }
    }
}
