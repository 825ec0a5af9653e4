using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert.Speedtraps;

using System;
using System.Collections.Generic;

namespace BraveRia.SpeedtrapAlert.Detection
{
    public class RequestSpeedtrapsStatsEventArgs
    {
        public IReadOnlyList<Speedtrap> Speedtraps { get; set; }
    }

    public class SpeedtrapOnRoute : IComparable<SpeedtrapOnRoute>
    {
        public Speedtrap Speedtrap { get; set; }
        public int Node { get; set; }
        public double DistanceFromNode { get; set; }

        /// <summary>
        /// -1 means no limit is known. It is used only when there is no Speedtrap.
        /// </summary>
        public double AltSpeedLimit { get; set; } = -1.0;
        public double SpeedLimit { get => ((Speedtrap == null) ? AltSpeedLimit : Speedtrap.SpeedLimit); }

        public double DistanceFromStart(IReadOnlyList<ICartesian> polyline)
        {
            var ret = 0.0;
            for (var i = 1; i <= Node; ++i)
            {
                // Adds the great-circle arc length of each segment up to Node, treating the points
                // as unit vectors on a sphere of radius 6,371 km. For example, a cosine of
                // 0.9999999 gives about 4.47e-4 rad, or roughly 2.85 km. A cosine rounded outside
                // [-1, 1] is clamped so that Acos stays defined.
                ret += Math.Acos(Math.Clamp(polyline[i - 1].Cosine(polyline[i]), -1, 1)) * 6.371e+06;
            }
            return ret + DistanceFromNode;
        }

        public int CompareTo(SpeedtrapOnRoute other)
        {
            // Null sorts after every instance.
            if (other == null)
                return -1;

            if (Node != other.Node)
                return Node - other.Node;

            return Math.Sign(DistanceFromNode - other.DistanceFromNode);
        }
    }
}
