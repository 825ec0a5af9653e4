using BraveRia.Mvvm;
using BraveRia.RoadNetwork;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using BraveRia.SpeedtrapAlert.Speedtraps;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace BraveRia.SpeedtrapAlert.Detection
{
    /// <summary>
    /// Holds the speedtraps of all loaded sources and the loaded road networks. On each fix it
    /// finds the speedtraps ahead within their alert's warning distance, and the way with its
    /// name, speed limit and the route ahead.
    /// </summary>
    public class DetectionSystem : ModelDataContext, ISpeedtrapsStorage
    {
        /// <summary>
        /// Largest first warning distance of an alert, in metres (2200 yards, 6600 feet).
        /// </summary>
        public const double MAX_DISTANCE = Alert.MAX_DISTANCE_IMPERIAL_FEET / Alert.METERS_TO_FEET;
        /// <summary>
        /// A speedtrap controls travel within this angle (radians) of its direction.
        /// </summary>
        public const double DIRECTION_TOLERANCE = Math.PI / 4;
        /// <summary>
        /// Off the road network a speedtrap is ahead within this angle (radians) of the heading,
        /// or within a road's width of the line ahead.
        /// </summary>
        public const double AHEAD_ANGLE = Math.PI / 6;
        /// <summary>
        /// How far along the road a section start looks for its finish when it has no length.
        /// </summary>
        public const double SECTION_SEARCH_LENGTH = 20000;
        /// <summary>
        /// With database priority, a speedtrap this near (metres) to one of a source of higher
        /// priority is the same speedtrap.
        /// </summary>
        public const double DUPLICATE_DISTANCE = 50;
        /// <summary>
        /// More speedtraps than this make the map group them more finely.
        /// </summary>
        public const int HIGH_DENSITY_SPEEDTRAPS = 50000;
        const double DUPLICATE_CELL = 0.001;

        protected object _LockObject = new object();
        protected List<Speedtrap> _Speedtraps = new List<Speedtrap>();
        protected List<OSMRoadNetwork> _RoadNetworks = new List<OSMRoadNetwork>();
        protected List<Speedtrap> _Detected = new List<Speedtrap>();
        protected OSMRoadNetworkQueryResult _Route;
        protected bool _PriorityApplied;
        protected SynchronizationContext _UIContext = SynchronizationContext.Current;

        /// <summary>
        /// The speedtraps were loaded, removed or changed; raised on the calling thread.
        /// </summary>
        public event EventHandler SpeedtrapsChanged;
        /// <summary>
        /// Raised on the thread that created the system.
        /// </summary>
        public event EventHandler<Speedtrap> SpeedtrapAdded;
        /// <summary>
        /// Raised on the thread that created the system.
        /// </summary>
        public event EventHandler<Speedtrap> SpeedtrapChanged;
        /// <summary>
        /// The route ahead at each fix on a road, then null once off the roads.
        /// </summary>
        public event EventHandler<OSMRoadNetworkQueryResult> OSMRouteChanged;
        /// <summary>
        /// The result of each valid fix.
        /// </summary>
        public event EventHandler<DetectionEventArgs> SpeedtrapsDetected;

        public AlertsManager AlertsManager { get; }
        public int TotalSpeedtraps { get; protected set; }
        public int ActiveSpeedtraps { get; protected set; }
        public int ActiveRealtimes { get; protected set; }
        /// <summary>
        /// The way's limit in its own units (OSMWay.Units), +∞ for none, 0 when unknown.
        /// </summary>
        public double WayMaxSpeed { get; protected set; }
        public string WayName { get; protected set; }
        public bool UseDatabasePriority { get; set; }
        public bool HighDensity => TotalSpeedtraps > HIGH_DENSITY_SPEEDTRAPS;

        public IReadOnlyList<Speedtrap> Speedtraps
        {
            get
            {
                lock (_LockObject)
                    return _Speedtraps.ToArray();
            }
        }

        public DetectionSystem(AlertsManager alertsManager)
        {
            AlertsManager = alertsManager;
        }

        #region Speedtraps
        /// <summary>
        /// Handler of RadarSourcesManager.SpeedtrapsLoaded (and RadarSource.SpeedtrapsLoaded of the
        /// realtime source): replaces the speedtraps of the sender, the source, and gives them their
        /// type, alert and status.
        /// </summary>
        public void OnSpeedtrapsLoaded(object sender, IReadOnlyList<Speedtrap> speedtraps)
        {
            var source = (IRadarSourceBase)sender;
            lock (_LockObject)
            {
                _Speedtraps.RemoveAll(s => s.Source == source);
                _Detected.RemoveAll(s => s.Source == source);
                _Speedtraps.AddRange(speedtraps);
                source.TotalSpeedtraps = speedtraps.Count;
                source.ActiveSpeedtraps = 0;
                Assign(speedtraps.ToList());
            }
            RaiseSpeedtrapsChanged(speedtraps.Any(s => s.IsRealtime) ? DetectionSystemEvent.Zone : DetectionSystemEvent.POIList);
        }

        /// <summary>
        /// Adds one speedtrap to those of its source.
        /// </summary>
        public void AddSpeedtrap(Speedtrap speedtrap)
        {
            lock (_LockObject)
            {
                _Speedtraps.Add(speedtrap);
                speedtrap.Source.TotalSpeedtraps++;
                Assign([speedtrap]);
                Recount();
            }
            UpdateViewModels((int)DetectionSystemEvent.POIList, this);
            RaiseOnUIThread(SpeedtrapAdded, speedtrap);
        }

        public void RemoveSpeedtraps(params IRadarSourceBase[] sources)
        {
            lock (_LockObject)
            {
                _Speedtraps.RemoveAll(s => sources.Contains(s.Source));
                _Detected.RemoveAll(s => sources.Contains(s.Source));
                foreach (var source in sources)
                {
                    source.TotalSpeedtraps = 0;
                    source.ActiveSpeedtraps = 0;
                }
            }
            RaiseSpeedtrapsChanged(DetectionSystemEvent.POIList);
        }

        public void ChangeSpeedtrapsType(IEnumerable<IRadarSourceBase> sources, int fromType, int toType)
        {
            lock (_LockObject)
            {
                var changed = _Speedtraps.Where(s => s.SpeedtrapType == fromType && sources.Contains(s.Source)).ToList();
                foreach (var s in changed)
                    s.SpeedtrapType = toType;
                Assign(changed);
            }
            RaiseSpeedtrapsChanged(DetectionSystemEvent.POIList);
        }

        /// <summary>
        /// The POI type was enabled: its speedtraps take their status from the alert rules again.
        /// </summary>
        public void EnableSpeedtraps(int poiTypeCode) => AssignType(poiTypeCode);

        /// <summary>
        /// The POI type was disabled: its speedtraps take their status from the alert rules again.
        /// </summary>
        public void DisableSpeedtraps(int poiTypeCode) => AssignType(poiTypeCode);

        /// <summary>
        /// Assigns types, alerts and statuses again, after the alert rules or schedules changed.
        /// </summary>
        public void ForceSpeedtrapsUpdate()
        {
            lock (_LockObject)
                Assign(_Speedtraps);
            RaiseSpeedtrapsChanged(DetectionSystemEvent.POIList);
        }

        /// <summary>
        /// The speedtrap changed (its statistics or type).
        /// </summary>
        public void ForceSpeedtrapUpdate(Speedtrap speedtrap)
        {
            lock (_LockObject)
                Recount();
            UpdateViewModels((int)DetectionSystemEvent.POIList, this);
            RaiseOnUIThread(SpeedtrapChanged, speedtrap);
        }

        /// <summary>
        /// Applies UseDatabasePriority when it changed since the last time, or always when forced:
        /// with it, of speedtraps within DUPLICATE_DISTANCE of each other from different sources
        /// only the one of the source with the lowest Order stays enabled.
        /// </summary>
        public void ApplyDatabasesPriority(bool force)
        {
            lock (_LockObject)
            {
                if (!force && _PriorityApplied == UseDatabasePriority)
                    return;
                _PriorityApplied = UseDatabasePriority;
                Assign(_Speedtraps);
            }
            RaiseSpeedtrapsChanged(DetectionSystemEvent.POIList);
        }

        public void IterateSpeedtraps(Func<Speedtrap, bool> iterator)
        {
            foreach (var s in Speedtraps)
            {
                if (!iterator(s))
                    break;
            }
        }

        /// <summary>
        /// The speedtraps shown on the map by Web-Mercator tile of the zoom, keyed by x in the
        /// high 32 bits and y in the low ones.
        /// </summary>
        public Dictionary<long, List<Speedtrap>> GroupSpeedtrapsByMapTiles(int zoom)
        {
            long tiles = 1L << zoom;
            return Group(s =>
            {
                double sinLat = Math.Sin(s.Latitude * Math.PI / 180);
                long x = Math.Clamp((long)Math.Floor((s.Longitude + 180) / 360 * tiles), 0, tiles - 1);
                long y = Math.Clamp((long)Math.Floor((0.5 - Math.Log((1 + sinLat) / (1 - sinLat)) / (4 * Math.PI)) * tiles), 0, tiles - 1);
                return (x << 32) + y;
            });
        }

        public Dictionary<long, List<Speedtrap>> GroupSpeedtrapsBySphereTiles(long quadKeyMask) => Group(s => s.QuadKey & quadKeyMask);

        protected Dictionary<long, List<Speedtrap>> Group(Func<Speedtrap, long> key)
        {
            var groups = new Dictionary<long, List<Speedtrap>>();
            foreach (var s in Speedtraps)
            {
                if (s.HideOnMap)
                    continue;
                long k = key(s);
                if (!groups.TryGetValue(k, out var group))
                    groups[k] = group = new List<Speedtrap>();
                group.Add(s);
            }
            return groups;
        }

        protected void AssignType(int poiTypeCode)
        {
            lock (_LockObject)
                Assign(_Speedtraps.Where(s => s.SpeedtrapType == poiTypeCode).ToList());
            RaiseSpeedtrapsChanged(DetectionSystemEvent.POIList);
        }

        /// <summary>
        /// Runs the alert rules on the speedtraps, then the database priority, and counts the
        /// enabled speedtraps of each source. Called under the lock.
        /// </summary>
        protected void Assign(IList<Speedtrap> speedtraps)
        {
            AlertsManager.AssignRadarTypes(speedtraps);
            if (UseDatabasePriority)
                DisableDuplicates();
            foreach (var group in _Speedtraps.GroupBy(s => s.Source))
                group.Key.ActiveSpeedtraps = group.Count(s => s.Status == SpeedtrapStatus.Enabled);
        }

        protected void DisableDuplicates()
        {
            var kept = new Dictionary<(int, int), List<Speedtrap>>();
            foreach (var s in _Speedtraps.Where(s => s.Status == SpeedtrapStatus.Enabled && !s.IsRealtime).OrderBy(s => s.Source.Order))
            {
                int row = (int)Math.Floor(s.Latitude / DUPLICATE_CELL), column = (int)Math.Floor(s.Longitude / DUPLICATE_CELL);
                bool duplicate = false;
                for (int r = row - 1; r <= row + 1 && !duplicate; r++)
                {
                    for (int c = column - 1; c <= column + 1 && !duplicate; c++)
                        duplicate = kept.TryGetValue((r, c), out var near) && near.Exists(k => k.Source != s.Source &&
                            new LatLonValue(k.Latitude, k.Longitude).DistanceTo(s.Latitude, s.Longitude, 6371000d) < DUPLICATE_DISTANCE);
                }

                if (duplicate)
                    s.Status = SpeedtrapStatus.DisabledByDatabase;
                else if (kept.TryGetValue((row, column), out var cell))
                    cell.Add(s);
                else
                    kept[(row, column)] = new List<Speedtrap> { s };
            }
        }

        protected void Recount()
        {
            TotalSpeedtraps = _Speedtraps.Count;
            ActiveSpeedtraps = _Speedtraps.Count(s => s.Status == SpeedtrapStatus.Enabled);
            ActiveRealtimes = _Speedtraps.Count(s => s.IsRealtime && s.Status == SpeedtrapStatus.Enabled);
        }

        protected void RaiseSpeedtrapsChanged(DetectionSystemEvent change)
        {
            lock (_LockObject)
                Recount();
            UpdateViewModels((int)change, this);
            SpeedtrapsChanged?.Invoke(this, EventArgs.Empty);
        }

        protected void RaiseOnUIThread(EventHandler<Speedtrap> handler, Speedtrap speedtrap)
        {
            if (handler == null)
                return;
            if (_UIContext != null)
                _UIContext.Post(_ => handler(this, speedtrap), null);
            else
                handler(this, speedtrap);
        }
        #endregion

        #region Road networks
        /// <summary>
        /// Takes the road networks of RoadNetworkManager.DataReady; none after a success from
        /// storage means the last file was unloaded.
        /// </summary>
        public void OnRoadNetworkDataReady(object sender, RoadNetworkDataReadyEventArgs e)
        {
            if (e.RoadNetworks != null)
                AddRoadNetworks(e.RoadNetworks);
            else if (e.Success && !e.Online)
            {
                lock (_LockObject)
                    _RoadNetworks.Clear();
            }
        }

        /// <summary>
        /// Adds the road networks, replacing loaded ones of the same Id.
        /// </summary>
        public void AddRoadNetworks(IEnumerable<OSMRoadNetwork> roadNetworks)
        {
            lock (_LockObject)
            {
                foreach (var rn in roadNetworks)
                {
                    _RoadNetworks.RemoveAll(r => r.Id == rn.Id);
                    _RoadNetworks.Add(rn);
                }
            }
        }

        public void RemoveRoadNetworks(Guid roadNetworkFileId)
        {
            lock (_LockObject)
                _RoadNetworks.RemoveAll(r => r.Id == roadNetworkFileId);
        }

        /// <summary>
        /// Raises OSMRouteChanged again with the last route, if there is one or when forced.
        /// </summary>
        public void ForceRouteUpdate(bool force)
        {
            var route = _Route;
            if (force || route != null)
                OSMRouteChanged?.Invoke(this, route);
        }

        /// <summary>
        /// The road from a section start in its direction to the section's end: SectionLength
        /// metres, or else up to the next section camera on the road. With a second direction,
        /// secondRoadLength is the section's length that way, else -1. Null without a road.
        /// </summary>
        public IList<CartesianValue> BuildFullSectionRoute(Speedtrap sectionStart, out double secondRoadLength)
        {
            secondRoadLength = -1;
            var start = new CartesianValue(sectionStart.Latitude, sectionStart.Longitude, true);
            var route = SectionRoute(sectionStart, start, sectionStart.Direction * Math.PI / 180, out double length);
            if (sectionStart.SecondDir >= 0 && SectionRoute(sectionStart, start, sectionStart.SecondDir, out double secondLength) != null)
                secondRoadLength = secondLength;
            if (route == null)
                return null;

            var path = route.Where(n => n.DistanceFromStart < length).Select(n => new CartesianValue(n.Latitude(), n.Longitude(), true)).ToList();
            var last = route.Last(n => n.DistanceFromStart < length);
            var end = last.PointTo(length - last.DistanceFromStart, last.BearingTo(route[Array.IndexOf(route, last) + 1]), 6371000d);
            path.Add(end);
            return path;
        }

        protected OSMRouteNode[] SectionRoute(Speedtrap sectionStart, ICartesian start, double heading, out double length)
        {
            length = sectionStart.SectionLength;
            var route = QueryRoadNetworks(start, heading, length > 0 ? length : SECTION_SEARCH_LENGTH);
            if (route == null)
                return null;
            if (length <= 0)
            {
                Speedtrap[] cameras;
                lock (_LockObject)
                    cameras = _Speedtraps.Where(s => s != sectionStart && s.IsSectionCamera).ToArray();
                length = cameras.Select(s => DistanceOnRoute(new CartesianValue(s.Latitude, s.Longitude, true), route.RoutePolyline))
                                .Where(d => d > 0).DefaultIfEmpty(double.PositiveInfinity).Min();
            }
            return length <= route.Length ? route.RoutePolyline : null;
        }

        protected OSMRoadNetworkQueryResult QueryRoadNetworks(ICartesian location, double heading, double length)
        {
            OSMRoadNetwork[] networks;
            lock (_LockObject)
                networks = _RoadNetworks.ToArray();
            return networks.Select(rn => rn.Query(location, heading, length)).Where(r => r != null).MinBy(r => r.DistanceToWay);
        }

        /// <summary>
        /// Metres along the route to the point when it lies on the route's road, else +∞.
        /// </summary>
        protected static double DistanceOnRoute(ICartesian point, OSMRouteNode[] route)
        {
            for (int i = 1; i < route.Length; i++)
            {
                OSMRouteNode start = route[i - 1];
                double deviation = point.TestSection(start, route[i]);
                bool inside = !double.IsNegative(deviation);
                double across = inside ? deviation * 6371000d : point.DistanceTo(route[i]);
                if (across <= start.Way.Width)
                {
                    double distance = point.DistanceTo(start);
                    return start.DistanceFromStart + (inside ? Math.Sqrt(Math.Max(0, distance * distance - across * across)) : start.DistanceToNextNode);
                }
            }
            return double.PositiveInfinity;
        }
        #endregion

        #region Detection
        /// <summary>
        /// Handler of TrackingSystemBase.NewLocationReceived: the way and route at a valid fix,
        /// then the speedtraps ahead.
        /// </summary>
        public void OnNewLocationReceived(object sender, AleLocation location)
        {
            if (!location.IsValidPosition)
                return;

            double heading = location.Heading;
            var route = QueryRoadNetworks(location, heading, MAX_DISTANCE);
            var way = route?.Way;
            WayName = way?.WayRefAndName;
            WayMaxSpeed = way != null ? way.MaxSpeed(route.WayForwardOrientation) : 0;
            UpdateViewModels((int)DetectionSystemEvent.Way, this);
            if (route != null || _Route != null)
            {
                _Route = route;
                OSMRouteChanged?.Invoke(this, route);
            }

            var detected = new List<Speedtrap>();
            var passed = new List<Speedtrap>();
            var secondDir = new HashSet<Speedtrap>();
            double latitude = location.Latitude(), longitude = location.Longitude();
            double dLatitude = MAX_DISTANCE / 6371000d * 180 / Math.PI, dLongitude = dLatitude / Math.Cos(latitude * Math.PI / 180);
            lock (_LockObject)
            {
                foreach (var s in _Speedtraps)
                {
                    if (Math.Abs(s.Latitude - latitude) > dLatitude || Math.Abs(s.Longitude - longitude) > dLongitude ||
                        !s.IsActive || AlertsManager.AlertIsDisabled(s.SpeedtrapType) || AlertsManager.POITypeIsDisabled(s.SpeedtrapType))
                        continue;

                    var point = new CartesianValue(s.Latitude, s.Longitude, true);
                    double travel = heading, distance = double.PositiveInfinity;
                    if (route != null)
                    {
                        distance = DistanceOnRoute(point, route.RoutePolyline);
                        int node = route.RoutePolyline.Count(n => n.DistanceFromStart <= distance);
                        if (node < route.RoutePolyline.Length)
                            travel = route.RoutePolyline[node - 1].BearingTo(route.RoutePolyline[node]);
                    }
                    if (double.IsPositiveInfinity(distance) && (route == null || location.DistanceTo(point) > route.Length))
                        distance = DistanceAhead(location, heading, point);

                    if (distance <= WarningDistance(s.Alert, location.KalmanSpeed) && Controls(s, travel, out bool fromSecondDir))
                    {
                        s.Distance = distance;
                        detected.Add(s);
                        if (fromSecondDir)
                            secondDir.Add(s);
                    }
                }

                foreach (var s in _Detected.Except(detected))
                {
                    var point = new CartesianValue(s.Latitude, s.Longitude, true);
                    bool behind = Math.Abs(heading.BearingsDiff(location.BearingTo(point))) > Math.PI / 2;
                    s.Distance = behind ? -location.DistanceTo(point) : double.PositiveInfinity;
                    if (behind)
                        passed.Add(s);
                }
                _Detected = detected;
            }

            detected.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            SpeedtrapsDetected?.Invoke(this, new DetectionEventArgs
            {
                Location = location,
                Speedtraps = detected,
                Passed = passed,
                DetectedFromSecondDir = secondDir,
                WaySpeedLimit = way != null ? way.SpeedLimit(route.WayForwardOrientation) : 0
            });
        }

        /// <summary>
        /// Metres to the point when it lies ahead on the heading, else +∞.
        /// </summary>
        protected static double DistanceAhead(ICartesian location, double heading, ICartesian point)
        {
            double distance = location.DistanceTo(point), diff = Math.Abs(heading.BearingsDiff(location.BearingTo(point)));
            bool ahead = diff < Math.PI / 2 && (diff <= AHEAD_ANGLE || distance * Math.Sin(diff) <= OSMWay.ROAD_WIDTH_BASIC);
            return ahead ? distance : double.PositiveInfinity;
        }

        /// <summary>
        /// The alert's first warning distance; with a variable distance, the distance covered at
        /// the speed (km/h) in the time it takes at the reference speed of its units (100 km/h or
        /// 60 mph). Without an alert, the default first warning distance.
        /// </summary>
        protected static double WarningDistance(Alert alert, double speed)
        {
            if (alert == null)
                return Alert.FW_DISTANCE_METRIC;
            if (!alert.VariableDistanceWarning)
                return alert.FirstWarningDistance;
            double seconds = alert.FirstWarningDistance / (alert.Units == UnitsType.Metric ? 27.77777777777778 : 26.822400000000002);
            return Math.Min(seconds * speed / 3.6, MAX_DISTANCE);
        }

        /// <summary>
        /// Whether the speedtrap controls travel on the bearing (radians): any for DirType 0, its
        /// Direction for DirType 1, also the opposite one above 1, and its SecondDir if it has one.
        /// </summary>
        protected static bool Controls(Speedtrap speedtrap, double travel, out bool fromSecondDir)
        {
            fromSecondDir = false;
            if (speedtrap.DirType == 0)
                return true;
            double diff = Math.Abs(travel.BearingsDiff(speedtrap.Direction * Math.PI / 180));
            if (diff <= DIRECTION_TOLERANCE || (speedtrap.DirType > 1 && Math.PI - diff <= DIRECTION_TOLERANCE))
                return true;
            fromSecondDir = speedtrap.SecondDir >= 0 && Math.Abs(travel.BearingsDiff(speedtrap.SecondDir)) <= DIRECTION_TOLERANCE;
            return fromSecondDir;
        }
        #endregion
    }
}
