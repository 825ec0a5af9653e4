/*
 * Exercises DetectionSystem from two sides. The first test hands iGO-format text to a RadarSource
 * as a finished download and lets RadarSourcesManager pass the loaded speedtraps on. It then
 * drives seventeen fixes north past them through a tracking system, recording every
 * SpeedtrapsDetected event. The second writes OSM ways to files in isolated storage, loads them
 * through RoadNetworkManager and calls OnNewLocationReceived directly to check way name, limit,
 * route ahead and which camera counts as on the road. Both build the system with
 * NewDetectionSystem, whose single 500 m alert and disabled POI type decide what is found.
 */
using System.IO.IsolatedStorage;
using BraveRia.RoadNetwork;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Detection;
using BraveRia.SpeedtrapAlert.LocationTracking;
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.ViewModel;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// DetectionSystem: the speedtraps ahead of the car and the road under it.
/// </summary>
public class DetectionTests
{
    /// <summary>
    /// Adds nothing of its own; the first test creates it only to call NewLocation and have
    /// NewLocationReceived reach the detection system.
    /// </summary>
    class Tracking : TrackingSystemBase
    {
    }

    static readonly CartesianValue Start = new(50, 10, true);

    /// <summary>
    /// Point the given distance due north (bearing 0) of Start on a sphere of radius 6371000 m; the
    /// first test passes -300 for a point behind the start.
    /// </summary>
    static CartesianValue North(double metres) => Start.PointTo(metres, 0, 6371000d);

    /// <summary>
    /// Accuracy 5 and MeasuredSpeed 72 are the same for every fix; 72 km/h would be 20 m/s, the
    /// pace of the first test's timestamps (metres / 20 seconds).
    /// </summary>
    static AleLocation Fix(ICartesian point, double heading, DateTime time) =>
        new(point.Latitude(), point.Longitude(), 5, LocationProviderType.Satellite) { Heading = heading, MeasuredSpeed = 72, Timestamp = time };

    /// <summary>
    /// Type 1 is the number the only alert in NewDetectionSystem is built with, so these traps fall
    /// under its 500 m warning distance.
    /// </summary>
    static Speedtrap Trap(string id, ICartesian at, int dirType, double direction, IRadarSourceBase source) =>
        new() { Id = id, Latitude = at.Latitude(), Longitude = at.Longitude(), SpeedtrapType = 1, DirType = dirType, Direction = direction, Source = source };

    static DetectionSystem NewDetectionSystem()
    {
        // Fixed warning distance of 500: speedtraps further ahead than this are not reported,
        // which the first test's 0 < toCamera <= 500 check relies on.
        var fixedCamera = new Alert(1, "Fixed camera", AlertPriority.High, UnitsType.Metric) { VariableDistanceWarning = false, FirstWarningDistance = 500 };
        // POI type 3 is disabled, so speedtraps of that type count towards the total but not the
        // active ones (4 against 3 in the first test).
        var manager = new AlertsManager
        {
            Alerts = [fixedCamera],
            POITypes = new Dictionary<int, POIType> { [3] = new POIType(POITypeCode.RedlightCamera, "Redlight") { Disabled = true } }
        };
        return new DetectionSystem(manager);
    }

    /// <summary>
    /// A database whose content arrives as a download hands it over.
    /// </summary>
    class Database : RadarSource
    {
        /// <summary>
        /// Raises the download-completed event with a successful status and the text as its result,
        /// so content reaches the source by the same path as a download, with no network.
        /// </summary>
        public void Receive(string content) =>
            RaiseDownloadCompletedEvent(new WebClientOperationCompletedEventArgs { Result = content, CompleteStatus = CommunicationStatus.Success });
    }

    [Fact]
    public void FixesAlongARoadFindTheSpeedtrapAheadAtItsAlertDistance()
    {
        // iGO lines lon,lat,type,limit,dirtype,direction: the camera ahead (limit 50), one facing the other way, one
        // behind the start and one of a disabled type.
        string Line(double metres, int type, int limit, int dirType, int direction) =>
            FormattableString.Invariant($"{North(metres).Longitude():F7},{North(metres).Latitude():F7},{type},{limit},{dirType},{direction}\n");
        // A personal source read as iGO 8 text, the format Line writes.
        var source = new Database { Name = "Cameras", SourceType = RadarSourceType.Personal, DBFormat = RadarSourceFormat.Igo8 };
        var sources = new RadarSourcesManager();
        sources.AddRadarSource(source);
        var detection = NewDetectionSystem();
        // Subscribed before Receive, so the speedtraps parsed from the content reach the detection
        // system.
        sources.SpeedtrapsLoaded += detection.OnSpeedtrapsLoaded;
        // The received content may be kept in the user store under the source's FileName; the
        // finally removes that file whatever Receive does, and only if it exists.
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        try
        {
            // Of the four, only the 1500 m camera may be reported: the 1000 m one faces 180
            // against every fix's heading 0, the -300 m one lies behind every fix, and type 3 is
            // disabled.
            source.Receive(Line(1500, 1, 50, 1, 0) + Line(1000, 1, 60, 1, 180) + Line(-300, 1, 70, 0, 0) + Line(1200, 3, 80, 0, 0));
        }
        finally
        {
            if (store.FileExists(source.FileName))
                store.DeleteFile(source.FileName);
        }
        var tracking = new Tracking();
        tracking.NewLocationReceived += detection.OnNewLocationReceived;
        var results = new List<(double Limit, double Distance)[]>();
        var passed = new List<(double Limit, double Distance)>();
        // One entry per event; the expected count of 17 means every fix raises an event even with
        // nothing ahead, so results[i] belongs to fix i.
        detection.SpeedtrapsDetected += (s, e) =>
        {
            results.Add(e.Speedtraps.Select(t => (t.SpeedLimit, t.Distance)).ToArray());
            passed.AddRange(e.Passed.Select(t => (t.SpeedLimit, t.Distance)));
        };

        var time = new DateTime(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);
        // Fixes at 50, 150, ..., 1650 m; integer division gives timestamps of 2, 7, 12, ... s, so
        // after the first each step is 100 m in 5 s.
        for (int metres = 50; metres <= 1650; metres += 100)
            tracking.NewLocation(Fix(North(metres), 0, time.AddSeconds(metres / 20)));

        // A view model bound to the system shows its counts at once; the disabled type is not active.
        var viewModel = new DetectionSystemViewModel { DataContext = detection };
        Assert.Equal(4, viewModel.TotalSpeedtraps);
        Assert.Equal(3, viewModel.ActiveSpeedtraps);
        Assert.Equal(17, results.Count);
        for (int i = 0; i < results.Count; i++)
        {
            // Fix i is at 50 + 100i metres, so the camera is ahead within 500 m for i = 10 to 14
            // (450 down to 50 m) and absent at i = 9 (550 m).
            double toCamera = 1500 - (50 + 100 * i);
            if (toCamera > 0 && toCamera <= 500)
            {
                var found = Assert.Single(results[i]);
                Assert.Equal(50, found.Limit);
                Assert.Equal(toCamera, found.Distance, 0.5);
            }
            else
                Assert.Empty(results[i]);
        }
        // Passed once, at the 1550 m fix (i = 15), where it lies 50 m behind; the 1650 m fix adds
        // no second entry.
        var behind = Assert.Single(passed);
        Assert.Equal(50, behind.Limit);
        Assert.Equal(-50, behind.Distance, 0.5);
    }

    [Fact]
    public void AFixOnAWayGivesItsNameLimitAndTheRouteAhead()
    {
        var west = new OSMNode(50, 10);
        var middle = new OSMNode(50, 10.005);
        var junction = new OSMNode(50, 10.01);
        var east = new OSMNode(50, 10.02);
        // Nodes run west to junction, so a westward fix travels the way backward and reads
        // MaxSpeedBackward 30 (checked after the second fix).
        var main = new OSMWay { Id = 11, Name = "Main Street", MaxSpeedForward = 50, MaxSpeedBackward = 30, Nodes = [west, middle, junction] };
        // IsOneway 1 with nodes from junction to east: the fix heading west on it later matches no
        // way.
        var ring = new OSMWay { Id = 12, Ref = "B 1", Name = "Ring Road", MaxSpeedForward = 70, IsOneway = 1, Nodes = [junction, east] };
        var side = new OSMWay { Id = 13, Name = "Side Street", MaxSpeedForward = 30, MaxSpeedBackward = 30, Nodes = [junction, new OSMNode(50.005, 10.01)] };
        var file = new RoadNetworkFileBase { Id = Guid.NewGuid(), Name = "Test" };
        var damaged = new RoadNetworkFileBase { Id = Guid.NewGuid(), Name = "Damaged" };
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        try
        {
            using (var stream = store.OpenFile(file.FileName, FileMode.Create, FileAccess.Write))
                OSMRoadNetwork.Write(stream, [main, ring, side]);
            // Only the four bytes RNDB with nothing after them, so this file is not a readable
            // network.
            using (var stream = store.OpenFile(damaged.FileName, FileMode.Create, FileAccess.Write))
                stream.Write("RNDB"u8);
            var detection = NewDetectionSystem();
            var manager = new RoadNetworkManager<RoadNetworkFileBase>();
            manager.DataReady += detection.OnRoadNetworkDataReady;
            var loaded = new List<string>();
            manager.DataReady += (s, e) => loaded.AddRange(e.RoadNetworks.Select(r => r.Name));

            // A file not in the format is reported and left out; the other one is loaded.
            Assert.False(manager.LoadFromBinaryFiles([file, damaged]));
            // DataReady lists only the readable file.
            Assert.Equal(["Test"], loaded);
            var viewModel = new DetectionSystemViewModel { DataContext = detection };
            var routes = new List<OSMRoadNetworkQueryResult>();
            detection.OSMRouteChanged += (s, e) => routes.Add(e);
            double eastward = west.BearingTo(middle);
            // 100 m east of west on Main Street, which spans 0.01° of longitude at 50° N, about
            // 715 m.
            var onMain = west.PointTo(100, eastward, 6371000d);
            var time = DateTime.UtcNow;

            // Null sender: the handler is called directly, without a tracking system.
            detection.OnNewLocationReceived(null, Fix(onMain, eastward, time));

            Assert.Equal("Main Street", viewModel.WayName);
            Assert.Equal("50", viewModel.MaxSpeedFormatted);
            var route = Assert.Single(routes).RoutePolyline;
            // Along Main Street to the junction, then straight on to the Ring Road's end, not into the side street.
            Assert.Equal([11L, 11, 12, 12], route.Select(n => n.Way.Id));
            Assert.Equal(0, junction.DistanceTo(route[2]), 0.01);
            Assert.Equal(0, east.DistanceTo(route[3]), 0.01);
            // DistanceFromStart at the last node is summed along the road from the fix, not
            // measured in a straight line.
            Assert.Equal(onMain.DistanceTo(middle) + middle.DistanceTo(junction) + junction.DistanceTo(east), route[3].DistanceFromStart, 0.01);

            // Same place, opposite heading, so Main Street is travelled backward and its backward
            // limit applies.
            detection.OnNewLocationReceived(null, Fix(onMain, eastward.OppositeBearing(), time.AddSeconds(1)));
            Assert.Equal(30, detection.WayMaxSpeed);
            // Westward the route ends where Main Street does.
            Assert.Equal(2, routes[^1].RoutePolyline.Length);
            Assert.Equal(0, west.DistanceTo(routes[^1].RoutePolyline[1]), 0.01);

            // Near the junction a camera on the road ahead is found at its distance along the road; one on the side
            // street, also ahead within the alert distance, is not on the road taken.
            var nearJunction = west.PointTo(450, eastward, 6371000d);
            // nearJunction is about 265 m before the junction (450 of about 715 m), so this camera
            // is about 365 m ahead by road, and the side-street one about 283 m away in a straight
            // line; both are inside 500 m.
            var onRingAhead = junction.PointTo(100, junction.BearingTo(east), 6371000d);
            var source = new Database();
            // The ring camera is directional (1) facing 90, the eastward heading; the side camera
            // has DirType 0.
            detection.OnSpeedtrapsLoaded(source, [Trap("ring", onRingAhead, 1, 90, source), Trap("side", junction.PointTo(100, 0, 6371000d), 0, 0, source)]);
            // Stays null unless the next fix raises the event.
            DetectionEventArgs found = null;
            detection.SpeedtrapsDetected += (s, e) => found = e;
            detection.OnNewLocationReceived(null, Fix(nearJunction, eastward, time.AddSeconds(2)));
            var camera = Assert.Single(found.Speedtraps);
            Assert.Equal("ring", camera.Id);
            Assert.Equal(nearJunction.DistanceTo(junction) + 100, camera.Distance, 1);

            // The Ring Road is one way eastward, and a fix far from the ways is on none.
            var onRing = junction.PointTo(200, junction.BearingTo(east), 6371000d);
            // Heading west on the one-way Ring Road, so no way matches and WayName becomes null.
            detection.OnNewLocationReceived(null, Fix(onRing, junction.BearingTo(east).OppositeBearing(), time.AddSeconds(3)));
            Assert.Null(detection.WayName);
            // Latitude 50.1 is about 11 km north of every way.
            detection.OnNewLocationReceived(null, Fix(new CartesianValue(50.1, 10, true), eastward, time.AddSeconds(4)));
            Assert.Null(detection.WayName);
            Assert.Equal(0, detection.WayMaxSpeed);
            // Five fixes since this handler was added raised four route events, the last of them
            // null.
            Assert.Null(routes[^1]);
            Assert.Equal(4, routes.Count);
        }
        finally
        {
            // Both files are created at the start of the try, so they are deleted without an
            // existence check.
            store.DeleteFile(file.FileName);
            store.DeleteFile(damaged.FileName);
        }
    }
}
