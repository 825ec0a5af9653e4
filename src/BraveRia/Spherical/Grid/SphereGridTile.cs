using System.Collections.Generic;
using System.Linq;

namespace BraveRia.Spherical.Grid
{
    /// <summary>
    /// Triangle of the sphere grid: the eight faces of an octahedron, each split into four at every level. The quad key
    /// holds the face in its top 3 bits and the child (0-3) of each level in the next 2 bits each, left-aligned, so
    /// that a tile's key is the prefix of the keys of all its points.
    /// </summary>
    public class SphereGridTile
    {
        private static readonly CartesianValue[] Axes =
        [
            new(0, 0, false), new(0, 90, true), new(90, 0, true), new(0, 180, true), new(0, -90, true), new(-90, 0, true)
        ];
        private static readonly int[][] FaceCorners =
        [
            [0, 1, 2], [1, 3, 2], [3, 4, 2], [4, 0, 2], [1, 0, 5], [3, 1, 5], [4, 3, 5], [0, 4, 5]
        ];

        // Corners counterclockwise seen from outside the sphere.
        private readonly CartesianValue[] _Corners;

        public int Level { get; }
        public long QuadKey { get; }

        private SphereGridTile(CartesianValue[] corners, int level, long quadKey)
        {
            _Corners = corners;
            Level = level;
            QuadKey = quadKey;
        }

        /// <summary>
        /// The tile of the given level that holds the point.
        /// </summary>
        public SphereGridTile(ICartesian point, int level)
        {
            var tile = Faces().FirstOrDefault(t => t.Contains(point)) ?? Faces().Last();
            while (tile.Level < level)
            {
                var children = tile.Children();
                tile = children.FirstOrDefault(t => t.Contains(point)) ?? children[3];
            }
            _Corners = tile._Corners;
            Level = tile.Level;
            QuadKey = tile.QuadKey;
        }

        /// <summary>
        /// The tiles of the given level that overlap the convex polygon; never empty.
        /// </summary>
        public static IList<SphereGridTile> CoverPolygonByTiles(IList<CartesianValue> polygon, int level)
        {
            var tiles = new List<SphereGridTile>();
            var pending = new Stack<SphereGridTile>(Faces());
            while (pending.Count > 0)
            {
                var tile = pending.Pop();
                if (!tile.Overlaps(polygon))
                    continue;
                if (tile.Level >= level)
                    tiles.Add(tile);
                else
                    foreach (var child in tile.Children())
                        pending.Push(child);
            }
            if (tiles.Count == 0)
                tiles.Add(new SphereGridTile(polygon[0], level));
            return tiles;
        }

        private static IEnumerable<SphereGridTile> Faces() =>
            FaceCorners.Select((c, i) => new SphereGridTile([Axes[c[0]], Axes[c[1]], Axes[c[2]]], 0, (long)i << 2 * SphereGridHelper.MAX_LEVEL));

        private SphereGridTile[] Children()
        {
            CartesianValue v0 = _Corners[0], v1 = _Corners[1], v2 = _Corners[2];
            CartesianValue w0 = Middle(v1, v2), w1 = Middle(v0, v2), w2 = Middle(v0, v1);
            int shift = 2 * (SphereGridHelper.MAX_LEVEL - Level - 1);
            return
            [
                new([v0, w2, w1], Level + 1, QuadKey),
                new([v1, w0, w2], Level + 1, QuadKey | 1L << shift),
                new([v2, w1, w0], Level + 1, QuadKey | 2L << shift),
                new([w0, w1, w2], Level + 1, QuadKey | 3L << shift),
            ];
        }

        private static CartesianValue Middle(CartesianValue a, CartesianValue b) =>
            SphericalExtension.Normalize(SphericalExtension.Vector(a.X + b.X, a.Y + b.Y, a.Z + b.Z));

        private bool Contains(ICartesian point)
        {
            for (int i = 0; i < 3; i++)
            {
                if (!(SphericalExtension.Side(_Corners[i], _Corners[(i + 1) % 3], point) >= 0))
                    return false;
            }
            return true;
        }

        private bool Overlaps(IList<CartesianValue> polygon)
        {
            if (_Corners.Any(c => c.InsideConvex(polygon)) || polygon.Any(p => Contains(p)))
                return true;
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < polygon.Count; j++)
                {
                    if (ArcsCross(_Corners[i], _Corners[(i + 1) % 3], polygon[j], polygon[(j + 1) % polygon.Count]))
                        return true;
                }
            }
            return false;
        }

        private static bool ArcsCross(ICartesian a, ICartesian b, ICartesian c, ICartesian d)
        {
            var ab = SphericalExtension.Cross(a, b);
            var cd = SphericalExtension.Cross(c, d);
            var p = SphericalExtension.Cross(ab, cd);
            // Arcs on one great circle share no single crossing point; overlap along it shows in the corner tests.
            if (p.Cosine(p) == 0)
                return false;
            foreach (var q in new[] { p, SphericalExtension.Vector(-p.X, -p.Y, -p.Z) })
            {
                if (OnArc(a, b, ab, q) && OnArc(c, d, cd, q))
                    return true;
            }
            return false;
        }

        private static bool OnArc(ICartesian start, ICartesian end, ICartesian normal, ICartesian q) =>
            SphericalExtension.Cross(start, q).Cosine(normal) >= 0 && SphericalExtension.Cross(q, end).Cosine(normal) >= 0;
    }
}
