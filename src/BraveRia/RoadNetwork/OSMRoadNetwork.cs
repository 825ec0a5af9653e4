using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Text;
using BraveRia.Spherical;
using BraveRia.Spherical.Grid;

namespace BraveRia.RoadNetwork
{
    /// <summary>
    /// A road network file (rn_{Id}.rndb in isolated storage) and the queries on it: the way at a
    /// position and the route ahead. The file is read whole by Load; ways and nodes are decoded
    /// from it as queries reach them.
    ///
    /// The .rndb format, version 1, little-endian. Offsets are byte positions from the start of
    /// the file and multiples of 4, so the two low bits of a node's way offsets carry flags.
    /// - Header, 32 bytes: "RNDB"; int32 version (1); int32 level of the sphere grid that
    ///   PositionId refers to; int32 count and int32 offset of the geo index; int32 count and
    ///   int32 offset of the ways index; int32 0.
    /// - Node: float64 latitude, float64 longitude (degrees); int32 PositionId (the node's grid
    ///   tile at that level, SphereGridTile.QuadKey >> 2 * (SphereGridHelper.MAX_LEVEL - level));
    ///   int32 n; n int32 WaysOffsets, each the offset of a way through the node plus flags: 2 if
    ///   the way can be driven away from the node, 1 if the node is the way's first or last node.
    /// - Way: int64 Id; uint8 WayType, IsRoundabout, MaxSpeedForward, MaxSpeedBackward,
    ///   NoSpeedLimit, IsOneway (non-zero: only in node order), Lanes, IsToll, IsTunnel, Units
    ///   (0 km/h, else mph); 2 zero bytes; int32 PreferredOnStart, PreferredOnEnd; float64 latitude
    ///   and longitude of the south-west, then of the north-east corner of its bounding box; int32
    ///   n; n int32 NodesOffsets; int32 byte length and UTF-8 bytes of Ref, the same of Name; zero
    ///   bytes up to a multiple of 4.
    /// - Geo index: {int32 PositionId, int32 node offset} sorted by PositionId. A node stands under
    ///   its own tile and under each tile its segment to the next node of a way passes through.
    /// - Ways index: {int64 Id, int32 way offset} sorted by Id.
    /// </summary>
    public class OSMRoadNetwork
    {
        public const int FORMAT_VERSION = 1;
        /// <summary>
        /// Grid level of the geo index written: tiles of about 700 m.
        /// </summary>
        public const int GEO_INDEX_LEVEL = 14;
        /// <summary>
        /// Largest turn (radians) between the heading and a way, or between two ways of a route
        /// where another way could be taken too.
        /// </summary>
        public const double MAX_HEADING_DIFF = Math.PI / 4;

        const int HEADER_SIZE = 32;
        const int NODE_SIZE = 24;
        const int WAY_SIZE = 64;
        const int FLAG_END = 1;
        const int FLAG_POSSIBLE = 2;
        /// <summary>
        /// Metres between the points of a segment whose tiles the geo index lists.
        /// </summary>
        const double SAMPLE_STEP = OSMWay.ROAD_WIDTH_BASIC;
        static readonly byte[] Magic = "RNDB"u8.ToArray();

        protected object _LockObject = new object();
        protected byte[] _Data;
        protected int _Level;
        protected NodesGeoIndexElement[] _GeoIndex;
        protected Dictionary<int, OSMNode> _Nodes = new Dictionary<int, OSMNode>();
        protected Dictionary<int, OSMWay> _Ways = new Dictionary<int, OSMWay>();

        public Guid Id { get; set; }
        public string Name { get; set; }
        public string FileName { get; set; }

        /// <summary>
        /// Reads the file FileName; false when it is missing or not in this format.
        /// </summary>
        public bool Load(IsolatedStorageFile isoStore)
        {
            byte[] data;
            try
            {
                using (var stream = isoStore.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                {
                    data = new byte[stream.Length];
                    stream.ReadExactly(data);
                }
            }
            catch (Exception e) when (e is IOException || e is IsolatedStorageException)
            {
                return false;
            }

            if (data.Length < HEADER_SIZE || !data.AsSpan(0, Magic.Length).SequenceEqual(Magic) || Int(data, 4) != FORMAT_VERSION)
                return false;
            int level = Int(data, 8), count = Int(data, 12), offset = Int(data, 16);
            if (level < 0 || level > SphereGridHelper.MAX_LEVEL || count < 0 || offset < HEADER_SIZE || offset + 8L * count > data.Length)
                return false;

            var geoIndex = new NodesGeoIndexElement[count];
            for (int i = 0; i < count; i++)
                geoIndex[i] = new NodesGeoIndexElement { PositionId = Int(data, offset + 8 * i), Offset = Int(data, offset + 8 * i + 4) };

            lock (_LockObject)
            {
                _Data = data;
                _Level = level;
                _GeoIndex = geoIndex;
                _Nodes.Clear();
                _Ways.Clear();
            }
            return true;
        }

        /// <summary>
        /// The way within its width of the location that runs closest to the heading (radians),
        /// and the route ahead on it for about length metres, going on where the way ends to the
        /// only way that can be taken, or else to the straightest one. Null when no way is found.
        /// </summary>
        public OSMRoadNetworkQueryResult Query(ICartesian location, double heading, double length)
        {
            lock (_LockObject)
            {
                if (_Data == null)
                    return null;

                OSMWay best = null;
                int segment = 0;
                bool forward = true;
                double distance = double.PositiveInfinity;
                foreach (var way in WaysNear(location))
                {
                    for (int i = 1; i < way.Nodes.Count; i++)
                    {
                        double d = DistanceToSection(location, way.Nodes[i - 1], way.Nodes[i]);
                        if (d > way.Width || d >= distance)
                            continue;
                        double diff = Math.Abs(heading.BearingsDiff(way.Nodes[i - 1].BearingTo(way.Nodes[i])));
                        bool alongWay = diff <= Math.PI / 2;
                        if ((!alongWay && way.IsOneway != 0) || (alongWay ? diff : Math.PI - diff) > MAX_HEADING_DIFF)
                            continue;
                        best = way;
                        segment = i;
                        forward = alongWay;
                        distance = d;
                    }
                }

                if (best == null)
                    return null;
                return new OSMRoadNetworkQueryResult { RoutePolyline = Route(location, best, segment, forward, length), DistanceToWay = distance };
            }
        }

        /// <summary>
        /// Writes the ways and their nodes in the .rndb format, setting their Offset and the
        /// nodes' PositionId. Ways meet where they hold the same OSMNode object.
        /// </summary>
        public static void Write(Stream stream, IList<OSMWay> ways)
        {
            var nodes = new List<OSMNode>();
            var waysOfNode = new Dictionary<OSMNode, List<OSMWay>>();
            foreach (var way in ways)
            {
                foreach (var node in way.Nodes.Distinct())
                {
                    if (!waysOfNode.TryGetValue(node, out var through))
                    {
                        waysOfNode[node] = through = new List<OSMWay>();
                        nodes.Add(node);
                    }
                    through.Add(way);
                }
            }

            int offset = HEADER_SIZE;
            foreach (var node in nodes)
            {
                node.Offset = offset;
                node.PositionId = PositionId(node, GEO_INDEX_LEVEL);
                offset += NODE_SIZE + 4 * waysOfNode[node].Count;
            }
            var texts = ways.Select(w => (Ref: Encoding.UTF8.GetBytes(w.Ref ?? ""), Name: Encoding.UTF8.GetBytes(w.Name ?? ""))).ToArray();
            for (int i = 0; i < ways.Count; i++)
            {
                ways[i].Offset = offset;
                offset += WAY_SIZE + 4 * ways[i].Nodes.Count + Padded(8 + texts[i].Ref.Length + texts[i].Name.Length);
            }

            var geoIndex = new HashSet<NodesGeoIndexElement>(nodes.Select(n => new NodesGeoIndexElement { PositionId = n.PositionId, Offset = n.Offset }));
            foreach (var way in ways)
            {
                for (int i = 1; i < way.Nodes.Count; i++)
                {
                    OSMNode start = way.Nodes[i - 1];
                    double length = start.DistanceTo(way.Nodes[i]), bearing = start.BearingTo(way.Nodes[i]);
                    for (double d = SAMPLE_STEP; d < length; d += SAMPLE_STEP)
                        geoIndex.Add(new NodesGeoIndexElement { PositionId = PositionId(start.PointTo(d, bearing, 6371000d), GEO_INDEX_LEVEL), Offset = start.Offset });
                }
            }

            using var writer = new BinaryWriter(stream, Encoding.UTF8, true);
            writer.Write(Magic);
            writer.Write(FORMAT_VERSION);
            writer.Write(GEO_INDEX_LEVEL);
            writer.Write(geoIndex.Count);
            writer.Write(offset);
            writer.Write(ways.Count);
            writer.Write(offset + 8 * geoIndex.Count);
            writer.Write(0);

            foreach (var node in nodes)
            {
                writer.Write(node.Latitude());
                writer.Write(node.Longitude());
                writer.Write(node.PositionId);
                writer.Write(waysOfNode[node].Count);
                foreach (var way in waysOfNode[node])
                {
                    int index = way.Nodes.IndexOf(node), last = way.Nodes.Count - 1;
                    writer.Write(way.Offset | (way.IsOneway == 0 || index < last ? FLAG_POSSIBLE : 0) | (index == 0 || way.Nodes[last] == node ? FLAG_END : 0));
                }
            }

            for (int i = 0; i < ways.Count; i++)
            {
                var way = ways[i];
                writer.Write(way.Id);
                writer.Write([way.WayType, way.IsRoundabout, way.MaxSpeedForward, way.MaxSpeedBackward, way.NoSpeedLimit, way.IsOneway, way.Lanes, way.IsToll, way.IsTunnel, way.Units, 0, 0]);
                writer.Write(way.PreferredOnStart);
                writer.Write(way.PreferredOnEnd);
                writer.Write(way.Nodes.Min(n => n.Latitude()));
                writer.Write(way.Nodes.Min(n => n.Longitude()));
                writer.Write(way.Nodes.Max(n => n.Latitude()));
                writer.Write(way.Nodes.Max(n => n.Longitude()));
                writer.Write(way.Nodes.Count);
                foreach (var node in way.Nodes)
                    writer.Write(node.Offset);
                writer.Write(texts[i].Ref.Length);
                writer.Write(texts[i].Ref);
                writer.Write(texts[i].Name.Length);
                writer.Write(texts[i].Name);
                int textSize = 8 + texts[i].Ref.Length + texts[i].Name.Length;
                writer.Write(new byte[Padded(textSize) - textSize]);
            }

            foreach (var element in geoIndex.OrderBy(e => e.PositionId).ThenBy(e => e.Offset))
            {
                writer.Write(element.PositionId);
                writer.Write(element.Offset);
            }
            foreach (var way in ways.OrderBy(w => w.Id))
            {
                writer.Write(way.Id);
                writer.Write(way.Offset);
            }
        }

        /// <summary>
        /// Ways with a node, or a segment, in the grid tiles near the location.
        /// </summary>
        protected IEnumerable<OSMWay> WaysNear(ICartesian location)
        {
            double corner = (OSMWay.ROAD_WIDTH_BASIC + SAMPLE_STEP / 2) * Math.Sqrt(2);
            var square = Enumerable.Range(0, 4).Select(k => location.PointTo(corner, Math.PI / 4 + k * Math.PI / 2, 6371000d)).ToList();
            var comparer = new GeoIndexComparer();
            var offsets = new HashSet<int>();
            foreach (var tile in SphereGridTile.CoverPolygonByTiles(square, _Level))
            {
                var key = new NodesGeoIndexElement { PositionId = (int)(tile.QuadKey >> 2 * (SphereGridHelper.MAX_LEVEL - _Level)) };
                int i = Array.BinarySearch(_GeoIndex, key, comparer);
                if (i < 0)
                    continue;
                while (i > 0 && _GeoIndex[i - 1].PositionId == key.PositionId)
                    i--;
                for (; i < _GeoIndex.Length && _GeoIndex[i].PositionId == key.PositionId; i++)
                {
                    var node = GetNode(_GeoIndex[i].Offset);
                    for (int j = 0; j < node.WaysOffsets.Count; j++)
                        offsets.Add(node.WayOffset(j));
                }
            }
            return offsets.Select(GetWay);
        }

        /// <summary>
        /// The route from start along the way, first to its node ending the given segment.
        /// </summary>
        protected OSMRouteNode[] Route(ICartesian start, OSMWay way, int segment, bool forward, double length)
        {
            var route = new List<OSMRouteNode> { RouteNode(start, way, forward, 0) };
            double distance = 0;
            int index = forward ? segment : segment - 1;
            while (way != null && distance < length)
            {
                OSMNode node = way.Nodes[index];
                var last = route[route.Count - 1];
                last.DistanceToNextNode = last.DistanceTo(node);
                distance += last.DistanceToNextNode;
                route.Add(RouteNode(node, way, forward, distance));

                index += forward ? 1 : -1;
                if (index < 0 || index >= way.Nodes.Count)
                {
                    (way, forward, index) = Continuation(node, way, node.BearingTo(last).OppositeBearing());
                    if (way != null)
                    {
                        route[route.Count - 1].Way = way;
                        route[route.Count - 1].WayForwardOrientation = forward;
                    }
                }
            }

            foreach (var node in route)
                node.DistanceFromEnd = distance - node.DistanceFromStart;
            return route.ToArray();
        }

        /// <summary>
        /// The way, orientation and next node index to go on with where a way ends, arriving on
        /// the given bearing; a null way when there is none.
        /// </summary>
        protected (OSMWay, bool, int) Continuation(OSMNode end, OSMWay from, double arrival)
        {
            OSMWay next = null;
            bool forward = true;
            int index = -1;
            double turn = double.PositiveInfinity;
            for (int i = 0; i < end.WaysOffsets.Count; i++)
            {
                if ((end.WaysOffsets[i] & FLAG_POSSIBLE) == 0 || end.WayOffset(i) == from.Offset)
                    continue;
                var way = GetWay(end.WayOffset(i));
                int k = way.NodesOffsets.IndexOf(end.Offset);
                foreach (int step in new[] { 1, -1 })
                {
                    int j = k + step;
                    if (j < 0 || j >= way.Nodes.Count || (step < 0 && way.IsOneway != 0))
                        continue;
                    double t = Math.Abs(arrival.BearingsDiff(end.BearingTo(way.Nodes[j])));
                    if (t < turn)
                    {
                        (next, forward, index, turn) = (way, step > 0, j, t);
                    }
                }
            }

            if (next != null && (turn <= MAX_HEADING_DIFF || end.PossibleWaysCount(from) == 1))
                return (next, forward, index);
            return (null, true, -1);
        }

        protected OSMNode GetNode(int offset)
        {
            if (!_Nodes.TryGetValue(offset, out var node))
            {
                int count = Int(_Data, offset + 20);
                node = new OSMNode(BitConverter.ToDouble(_Data, offset), BitConverter.ToDouble(_Data, offset + 8))
                {
                    Offset = offset,
                    PositionId = Int(_Data, offset + 16),
                    WaysOffsets = new List<int>(count)
                };
                for (int i = 0; i < count; i++)
                    node.WaysOffsets.Add(Int(_Data, offset + NODE_SIZE + 4 * i));
                _Nodes[offset] = node;
            }
            return node;
        }

        protected OSMWay GetWay(int offset)
        {
            if (!_Ways.TryGetValue(offset, out var way))
            {
                way = new OSMWay
                {
                    Id = BitConverter.ToInt64(_Data, offset),
                    Offset = offset,
                    WayType = _Data[offset + 8],
                    IsRoundabout = _Data[offset + 9],
                    MaxSpeedForward = _Data[offset + 10],
                    MaxSpeedBackward = _Data[offset + 11],
                    NoSpeedLimit = _Data[offset + 12],
                    IsOneway = _Data[offset + 13],
                    Lanes = _Data[offset + 14],
                    IsToll = _Data[offset + 15],
                    IsTunnel = _Data[offset + 16],
                    Units = _Data[offset + 17],
                    PreferredOnStart = Int(_Data, offset + 20),
                    PreferredOnEnd = Int(_Data, offset + 24),
                    SWPoint = new Cartesian(BitConverter.ToDouble(_Data, offset + 28), BitConverter.ToDouble(_Data, offset + 36), true),
                    NEPoint = new Cartesian(BitConverter.ToDouble(_Data, offset + 44), BitConverter.ToDouble(_Data, offset + 52), true)
                };
                int count = Int(_Data, offset + 60), position = offset + WAY_SIZE;
                way.NodesOffsets = new List<int>(count);
                way.Nodes = new List<OSMNode>(count);
                for (int i = 0; i < count; i++, position += 4)
                {
                    way.NodesOffsets.Add(Int(_Data, position));
                    way.Nodes.Add(GetNode(way.NodesOffsets[i]));
                }
                way.Ref = Text(ref position);
                way.Name = Text(ref position);
                _Ways[offset] = way;
            }
            return way;
        }

        string Text(ref int position)
        {
            int length = Int(_Data, position);
            string text = length > 0 ? Encoding.UTF8.GetString(_Data, position + 4, length) : null;
            position += 4 + length;
            return text;
        }

        static OSMRouteNode RouteNode(ICartesian point, OSMWay way, bool forward, double distanceFromStart)
        {
            var node = new OSMRouteNode { Way = way, WayForwardOrientation = forward, DistanceFromStart = distanceFromStart };
            node.SetCartesian(point.X, point.Y, point.Z);
            return node;
        }

        /// <summary>
        /// Metres from the point to the section: to its great circle where the point's projection
        /// falls inside it, else to the nearer end.
        /// </summary>
        static double DistanceToSection(ICartesian point, ICartesian start, ICartesian end)
        {
            double deviation = point.TestSection(start, end);
            return double.IsNegative(deviation) ? Math.Min(point.DistanceTo(start), point.DistanceTo(end)) : deviation * 6371000d;
        }

        static int PositionId(ICartesian point, int level) => (int)(new SphereGridTile(point, level).QuadKey >> 2 * (SphereGridHelper.MAX_LEVEL - level));

        static int Padded(int size) => (size + 3) & ~3;

        static int Int(byte[] data, int offset) => BitConverter.ToInt32(data, offset);
    }
}
