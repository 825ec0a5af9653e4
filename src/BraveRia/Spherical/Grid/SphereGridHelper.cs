using System;

namespace BraveRia.Spherical.Grid
{
    /// <summary>
    /// Levels and key masks of the sphere grid (see SphereGridTile).
    /// </summary>
    public static class SphereGridHelper
    {
        /// <summary>
        /// Deepest level: 3 bits of the octahedron face and 2 bits a level fill 63 bits. A point's key at this level is
        /// its zoom-independent quad key.
        /// </summary>
        public const int MAX_LEVEL = 30;

        /// <summary>
        /// The level at which a circle of the given angular radius (radians) covers about ratio tiles.
        /// </summary>
        public static int LevelForCircleToTriangleRatio(double angle, int ratio)
        {
            double circleArea = 2 * Math.PI * (1 - Math.Cos(angle));
            // A level-L tile covers on average 4π / (8·4^L) of the sphere.
            double level = Math.Round(Math.Log(ratio * Math.PI / (2 * circleArea), 4));
            return (int)Math.Clamp(level, 0, MAX_LEVEL);
        }

        /// <summary>
        /// Keeps the part of a key down to the level, so that a point's key masked with it is the key of its tile there.
        /// </summary>
        public static long QuadKeyMask(int level) => ~((1L << 2 * (MAX_LEVEL - level)) - 1);
    }
}
