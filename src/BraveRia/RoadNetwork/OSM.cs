/*
 * Holds the road-network records: nodes, ways, index entries, route nodes and route elements, plus
 * comparers that order ways by Offset and geo-index entries by PositionId. Each node keeps a list
 * of packed entries, each a way's Offset plus a two-bit tag held in the value mod 4. Ways carry
 * road attributes and a node list, and compute their length, headings and curvature with the
 * spherical helpers on a 6371000 m sphere. Each speed query first checks NoSpeedLimit and then
 * picks the forward or backward value; route elements repeat that logic for a way and a direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BraveRia.Spherical;

namespace BraveRia.RoadNetwork
{
    class OSMWayOffsetComparer : IComparer<OSMWay>
    {
        /// <summary>
        /// Sorts ways in ascending Offset order, which is the value a node's packed entries point
        /// back to.
        /// </summary>
        public int Compare(OSMWay item1, OSMWay item2)
        {
            return item1.Offset - item2.Offset;
        }
    }

    public class OSMNode : Cartesian
    {
        public int PositionId { get; set; }
        public int Offset { get; set; }
        public List<int> WaysOffsets { get; set; }

        /// <summary>
        /// Strips the two-bit tag from the packed entry: 1027 gives 1027 - 3 = 1024.
        /// </summary>
        public int WayOffset(int index)
        {
            int ofs = WaysOffsets[index];
            return ofs - (ofs % 4);
        }

        /// <summary>
        /// Counts the entries tagged 2 or 3 that point to a way other than exceptWay, and returns 0
        /// when the list is null. For entries [1026, 2049, 3075] and exceptWay.Offset 1024: 1026 is
        /// the same way, 2049 has tag 1 and 3075 has tag 3, so the result is 1.
        /// </summary>
        public int PossibleWaysCount(OSMWay exceptWay)
        {
            return WaysOffsets == null ? 0 :
                WaysOffsets.Count(ofs => {
                    int wofs = ofs % 4;
                    return ofs - wofs != exceptWay.Offset && (wofs == 2 || wofs == 3); });
        }

        public OSMNode()
        {
        }
        /// <summary>
        /// Passes true to the Cartesian base along with the coordinates.
        /// </summary>
        public OSMNode(double latitude, double longitude) : base(latitude, longitude, true) { }
    }

    public class OSMWay
    {
        private const double KM_TO_MILES = 0.621371192237334;
        private const double METERS_TO_FEET = 3.280839895013123d;

        #region WayType
        public const byte WAY_TYPE_MOTORWAY = 1;
        public const byte WAY_TYPE_MOTORWAYLINK = 2;
        public const byte WAY_TYPE_TRUNK = 3;
        public const byte WAY_TYPE_TRUNKLINK = 4;
        public const byte WAY_TYPE_PRIMARY = 5;
        public const byte WAY_TYPE_PRIMARYLINK = 6;
        public const byte WAY_TYPE_SECONDARY = 7;
        public const byte WAY_TYPE_SECONDARYLINK = 8;
        public const byte WAY_TYPE_TERTIARY = 9;
        public const byte WAY_TYPE_TERTIARYLINK = 10;
        #endregion

        #region Weight
        public const int WAY_WEIGHT_MOTORWAY = 1;
        public const int WAY_WEIGHT_MOTORWAYLINK = 2;
        public const int WAY_WEIGHT_TRUNK = 3;
        public const int WAY_WEIGHT_TRUNKLINK = 4;
        public const int WAY_WEIGHT_PRIMARY = 5;
        public const int WAY_WEIGHT_PRIMARYLINK = 6;
        public const int WAY_WEIGHT_SECONDARY = 7;
        public const int WAY_WEIGHT_SECONDARYLINK = 8;
        public const int WAY_WEIGHT_TERTIARY = 9;
        public const int WAY_WEIGHT_TERTIARYLINK = 10;
        #endregion

        public const double ROAD_WIDTH_LANE = 6; //6 meters for one lane
        public const double ROAD_WIDTH_BASIC = 30; //30 meters for unknown road

        public long Id { get; set; }
        public int Offset { get; set; }
        public byte WayType { get; set; }
        public byte IsRoundabout { get; set; }
        public byte MaxSpeedForward { get; set; } //km/h
        public byte MaxSpeedBackward { get; set; } //km/h
        public byte NoSpeedLimit { get; set; } //CRF only
        public byte IsOneway { get; set; }
        public byte Lanes { get; set; }
        public byte IsToll { get; set; }
        public byte IsTunnel { get; set; }
        public byte Units { get; set; }
        public string Ref { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// PreferredOnStart and PreferredOnEnd are only stored here; nothing in these classes reads
        /// them.
        /// </summary>
        public int PreferredOnStart { get; set; } //-1 - left, 0 - undefined, +1 - right
        public int PreferredOnEnd { get; set; } //-1 - left, 0 - undefined, +1 - right
        public List<OSMNode> Nodes { get; set; }
        public List<int> NodesOffsets { get; set; }
        public bool PartiallyLoaded { get; set; }
        public Cartesian SWPoint { get; set; } //bounding box
        public Cartesian NEPoint { get; set; } //bounding box

        /// <summary>
        /// Bearing from the first node to the last one, ignoring the nodes in between. It returns
        /// -1 when there are fewer than two nodes, so callers must treat -1 as no heading.
        /// </summary>
        public double Heading
        {
            get {
                if (Nodes != null && Nodes.Count > 1)
                    return SphericalExtension.BearingTo(Nodes[0], Nodes.Last());
                return -1;
            }
        }

        /// <summary>
        /// Needs at least two nodes, or the index throws.
        /// </summary>
        public double HeadingOnStart => SphericalExtension.BearingTo(Nodes[0], Nodes[1]);

        /// <summary>
        /// Points from the last node back into the way, not along it, so PseudoRadius reverses it
        /// before comparing it with the start heading.
        /// </summary>
        public double HeadingOnEnd
        {
            get
            {
                int lastIndex = Nodes.Count-1;
                return SphericalExtension.BearingTo(Nodes[lastIndex], Nodes[lastIndex-1]);
            }
        }

        /// <summary>
        /// Headings are compared with Pi/2, so bearings here are in radians. A straight or
        /// over-bent way gives infinity, which means no usable curve.
        /// </summary>
        public double PseudoRadius
        { //approximating radius of an arc with only 3 nodes - main node and crossings head and tail nodes
            get
            {
                if (Nodes.Count < 3) return double.PositiveInfinity;

                double headingOnStart = HeadingOnStart;
                double headingDiff = Math.Abs(Spherical.SphericalExtension.BearingsDiff(headingOnStart, SphericalExtension.OppositeBearing(HeadingOnEnd), false));
                // The start heading and the reversed end heading disagree by more than 90 degrees.
                if (headingDiff > double.Pi / 2) return double.PositiveInfinity; //bended more than 90 degrees

                OSMNode end = Nodes.Last(); //End of route

                double headingToEnd = SphericalExtension.BearingTo(Nodes[0], end);
                // The chord from the first node to the last one, in meters.
                double distance = SphericalExtension.DistanceTo(Nodes[0], end, 6371000d);

                //if the arced route's tail is pointed to the other direction correct a bearing to the end
                headingDiff = Math.Abs(Spherical.SphericalExtension.BearingsDiff(headingOnStart, headingToEnd, false));
                // If the chord points backward from the start direction, the projection uses the
                // opposite heading.
                if (headingDiff > double.Pi / 2)
                    headingToEnd = SphericalExtension.OppositeBearing(headingOnStart);
                else
                    headingToEnd = headingOnStart;

                //approximate radius using distance and headings on start and end
                return SphericalExtension.DistanceTo(SphericalExtension.PointTo(Nodes[0], distance*Math.Cos(headingDiff), headingToEnd, 6371000d), Nodes.Last(), 6371000d);
            }
        }

        public string WayTypeName
        {
            get
            {
                switch(WayType)
                {
                    case OSMWay.WAY_TYPE_MOTORWAY:
                        return "Motorway (1)";
                    case OSMWay.WAY_TYPE_MOTORWAYLINK:
                        return "Motorway link (2)";
                    case OSMWay.WAY_TYPE_TRUNK:
                        return "Trunk (3)";
                    case OSMWay.WAY_TYPE_TRUNKLINK:
                        return "Trunk link (4)";
                    case OSMWay.WAY_TYPE_PRIMARY:
                        return "Primary (5)";
                    case OSMWay.WAY_TYPE_PRIMARYLINK:
                        return "Primary link (6)";
                    case OSMWay.WAY_TYPE_SECONDARY:
                        return "Secondary (7)";
                    case OSMWay.WAY_TYPE_SECONDARYLINK:
                        return "Secondary link (8)";
                    case OSMWay.WAY_TYPE_TERTIARY:
                        return "Tertiary (9)";
                    case OSMWay.WAY_TYPE_TERTIARYLINK:
                        return "Tertiary link (10)";
                    default:
                        // Any value outside 1 to 10 falls through to the raw number.
                        return "Unknown (" + this.WayType + ")";
                }
            }
        }

        /// <summary>
        /// Joins the ref and the name with a U+2004 space. When one of them is empty the other is
        /// returned as is, so the result can be null or empty.
        /// </summary>
        public string WayRefAndName
        {
            get
            {
                if (String.IsNullOrEmpty(this.Ref))
                    return this.Name;
                if (String.IsNullOrEmpty(this.Name))
                    return this.Ref;
                return this.Ref + "\u2004" + this.Name;
            }
        }
        
        /// <summary>
        /// Always the basic 30 m width, whatever Lanes holds.
        /// </summary>
        public double Width
        {
            get {
                return ROAD_WIDTH_BASIC;
            }
        }
        /// <summary>
        /// Works only because each WAY_WEIGHT constant equals the WAY_TYPE constant of the same
        /// road class.
        /// </summary>
        public int Weight { get {
                return WayType; //ways types are orderd by weight
            }
        }

        /// <summary>
        /// Adds up the great-circle lengths of consecutive segments. It is 0 when Nodes is null or
        /// has one node.
        /// </summary>
        public double Distance //way length in meters
        {
            get {
                int numberOfNodes = Nodes != null ? Nodes.Count : 0;
                double result = 0;
                for (int i=1; i<numberOfNodes; i++)
                    result += SphericalExtension.DistanceTo(Nodes[i], Nodes[i-1], 6371000d);
                return result;
            }
        }

        /// <summary>
        /// Gives the stored byte in whatever unit Units names, with no conversion; -1 means there
        /// is no limit.
        /// </summary>
        public int MaxSpeedInt(bool forward)
        {
            if (NoSpeedLimit != 0)
                return -1;
            
            if (!forward)
                return MaxSpeedBackward;
            return this.MaxSpeedForward;
        }

        /// <summary>
        /// Same as MaxSpeedInt, except that no limit gives infinity instead of -1; still
        /// unconverted.
        /// </summary>
        public double MaxSpeed(bool forward)
        {
            if (NoSpeedLimit != 0)
                return double.PositiveInfinity;
            
            if (!forward)
                return MaxSpeedBackward;
            return this.MaxSpeedForward;
        }

        /// <summary>
        /// Converts to km/h when Units is nonzero: a stored 60 mph becomes 60 / 0.6214 ≈ 96.56
        /// km/h. A stored 0 stays 0.
        /// </summary>
        public double SpeedLimit(bool forward)
        {
            if (NoSpeedLimit !=  0)
                return double.PositiveInfinity;

            double speedLimit = (forward ? MaxSpeedForward : MaxSpeedBackward);
            if (this.Units == 0) // km/h
                return speedLimit;

            return speedLimit = speedLimit/KM_TO_MILES; // mph -> km/h
        }
    }

    /// <summary>
    /// Pairs a PositionId key with an Offset. GeoIndexComparer sorts by that key so the list can be
    /// searched.
    /// </summary>
    public struct NodesGeoIndexElement
    {
        public int PositionId { get; set; }
        public int Offset { get; set; }
    }

    /// <summary>
    /// Pairs a way Id with an Offset.
    /// </summary>
    public struct WaysIndexElement
    {
        public long Id { get; set; }
        public int Offset { get; set; }
    }

    class GeoIndexComparer : IComparer<NodesGeoIndexElement>
    {
        public int Compare(NodesGeoIndexElement item1, NodesGeoIndexElement item2)
        {
            // Orders entries by ascending PositionId.
            return item1.PositionId - item2.PositionId;
        }
    }

    /// <summary>
    /// A route point that carries its own distances and the way it lies on; this class only stores
    /// them.
    /// </summary>
    public class OSMRouteNode : Cartesian
    {
        public double DistanceFromStart { get; set; }
        public double DistanceFromEnd { get; set; }    
        public double DistanceToNextNode { get; set; }
        public OSMWay Way { get; set; }
        /// <summary>
        /// Tells whether the route runs along the way in its node order.
        /// </summary>
        public bool WayForwardOrientation { get; set; }

        public OSMRouteNode()
        {
        }
    }

    /// <summary>
    /// Applies a way's speed rules in one chosen direction. Way must be set before any speed
    /// property is read.
    /// </summary>
    public class OSMRouteElement
    {
        public const double KM_TO_MILES = 0.621371192237334;
        public const double METERS_TO_FEET = 3.280839895013123d;

        public OSMWay Way { get; set; }
        public bool ForwardOrientation { get; set; }

        /// <summary>
        /// Same rule as OSMWay.MaxSpeedInt, with ForwardOrientation as the direction.
        /// </summary>
        public int MaxSpeedInt
        {
            get
            {
                if (Way.NoSpeedLimit != 0) 
                    return -1;
                
                if (!this.ForwardOrientation)
                    return Way.MaxSpeedBackward;
                return Way.MaxSpeedForward;
            }
        }
        
        public double MaxSpeed
        {
            get
            {
                if (Way.NoSpeedLimit != 0)
                    return double.PositiveInfinity;
                
                if (!ForwardOrientation)
                    return Way.MaxSpeedBackward;
                return Way.MaxSpeedForward;
            }
        }

        /// <summary>
        /// Same conversion as OSMWay.SpeedLimit: a nonzero Units value is read as mph and divided
        /// by KM_TO_MILES.
        /// </summary>
        public double SpeedLimit
        {
            get
            {
                if (Way.NoSpeedLimit != 0)
                    return double.PositiveInfinity;

                double speedLimit = (ForwardOrientation ? Way.MaxSpeedForward : Way.MaxSpeedBackward);
                
                if (Way.Units == 0) // km/h
                    return speedLimit;
                
                return speedLimit = speedLimit/KM_TO_MILES; // mph -> km/h
            }
        }
    }
}
