namespace BraveRia.RoadNetwork
{
    /// <summary>
    /// The way found at a position and the route ahead on the road network. The first node of
    /// RoutePolyline is the queried position; each node carries the way, and its orientation, of
    /// the stretch that leaves it (the last node that of the stretch reaching it).
    /// </summary>
    public class OSMRoadNetworkQueryResult
    {
        public OSMRouteNode[] RoutePolyline { get; set; }
        /// <summary>
        /// Metres from the queried position to the way's centre line.
        /// </summary>
        public double DistanceToWay { get; set; }
        public OSMWay Way => RoutePolyline[0].Way;
        public bool WayForwardOrientation => RoutePolyline[0].WayForwardOrientation;
        /// <summary>
        /// Metres from the queried position to the route's end.
        /// </summary>
        public double Length => RoutePolyline[RoutePolyline.Length - 1].DistanceFromStart;
    }
}
