using System.Collections.Concurrent;
using Android.App;
using Android.Content;
using Android.StandIn;
using Android.Widget;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Detection;
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Audio;
using SpeedtrapAlertAndroid.Graphics;
using SpeedtrapAlertAndroid.LocationTrackingSystem;
using SpeedtrapAlertAndroid.Settings;
using SpeedtrapAlertAndroid.Warning;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// WarningSystem: fixes go through the tracking and detection systems to the warnings, the voice
/// and the windows, as the app wires them.
/// </summary>
public class WarningTests
{
    static readonly CartesianValue Start = new(50, 10, true);

    static CartesianValue North(double metres) => Start.PointTo(metres, 0, 6371000d);

    /// <summary>
    /// One speedtrap on the road north, under an alert that warns at 500 m and again at 400 m, and
    /// the systems between the fixes and the driver, made on the UI thread.
    /// </summary>
    sealed class Drive : IDisposable
    {
        public readonly TrackingSystem Tracking;
        public readonly WarningSystem Warnings;
        /// <summary>
        /// Each Visualization: the warnings' distances shown, the primary one, and the levels.
        /// </summary>
        public readonly List<(double[] Distances, int Primary, AlertLevel Generic, AlertLevel Average, bool DisplayAverage)> Shown = new();
        public readonly ConcurrentQueue<string> Log = new();
        readonly DateTime _Time = new(2026, 5, 4, 10, 0, 0, DateTimeKind.Utc);
        double _Metres;
        int _Seconds;

        public Drive(Speedtrap speedtrap, AppSettings settings)
        {
            Platform.Logged += OnLogged;
            var alert = new Alert(speedtrap.SpeedtrapType, "Fixed camera", AlertPriority.High, UnitsType.Metric) { VariableDistanceWarning = false, FirstWarningDistance = 500 };
            var alerts = new AlertsManager { Alerts = [alert], POITypes = new Dictionary<int, POIType>() };
            (Tracking, Warnings) = Platform.RunOnUiThread(() =>
            {
                var context = new ContextWrapper(null);
                var audio = new AudioSystem(context) { SoundEffectsInTTS = [], SoundEffectsInPool = [] };
                audio.Initialize(0, 0, false, false, false);
                var tracking = new TrackingSystem();
                var detection = new DetectionSystem(alerts);
                detection.OnSpeedtrapsLoaded(speedtrap.Source, [speedtrap]);
                tracking.NewLocationReceived += detection.OnNewLocationReceived;
                var warnings = new WarningSystem(context, settings, new RegionSystem(), audio, new GraphicSystem { Context = context }, alerts, detection, tracking);
                return (tracking, warnings);
            });
            Warnings.Visualization += (s, e) => Shown.Add((e.Warnings.Select(w => w.DistanceToDisplay).ToArray(), e.Primary, Warnings.GenericSpeedAlert, Warnings.AvgSpeedAlert, Warnings.DisplayAverageSpeed));
            Platform.WaitIdle();
        }

        void OnLogged(object sender, string line) => Log.Enqueue(line);

        /// <summary>
        /// A fix every second at the speed (km/h) on from the last one, up to the given distance
        /// north.
        /// </summary>
        public void To(double metres, double speed)
        {
            for (; _Metres <= metres; _Metres += speed / 3.6, _Seconds++)
            {
                var fix = new AleLocation(North(_Metres).Latitude(), North(_Metres).Longitude(), 5, LocationProviderType.Satellite)
                {
                    Heading = 0,
                    MeasuredSpeed = speed,
                    Timestamp = _Time.AddSeconds(_Seconds)
                };
                Platform.RunOnUiThread(() => Tracking.NewLocation(fix));
            }
            Platform.WaitIdle();
        }

        public bool Heard(string line) => SpinWait.SpinUntil(() => Log.Contains(line), 5000);

        public void Dispose() => Platform.Logged -= OnLogged;
    }

    static Speedtrap Camera(double metres, int type = 1) =>
        new() { Id = "cam", Latitude = North(metres).Latitude(), Longitude = North(metres).Longitude(), Source = new AlertRulesTests.Database(), SpeedtrapType = type, DirType = 1, SpeedLimit = 60 };

    /// <summary>
    /// At 72 km/h towards a 60 km/h camera the warning appears within 500 m and its distance falls, the
    /// driver hears the camera and "Slow down", the level rises to High within 400 m; once passed
    /// the warning ends and the vote window asks, and the driver's like is passed on.
    /// </summary>
    [Fact]
    public void ApproachingACameraTooFastWarnsUntilItIsPassedThenAsksForAVote()
    {
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.SystemAlertWindow);
        var overlays = Platform.Overlays.Count;
        using var drive = new Drive(Camera(1510), new AppSettings { ToleranceMargin2Threshold = double.PositiveInfinity, ColorPopups = true });
        var votes = new List<SpeedtrapVotingEventArgs>();
        drive.Warnings.Voting += (s, e) => votes.Add(e);
        try
        {
            drive.To(1100, 72);
            // The popup coloured by its alert has a frame in the alert's colour.
            var frame = (Android.Graphics.Drawables.GradientDrawable)Assert.Single(Platform.Overlays.Skip(overlays)).Background;
            Assert.Equal((6, 0xFF), (frame.StrokeWidth, frame.StrokeColor.A));
            drive.To(1600, 72);

            var approach = drive.Shown.Where(v => v.Distances.Length > 0).ToList();
            Assert.Equal(25, approach.Count);
            var distances = approach.Select(v => v.Distances[v.Primary]).ToList();
            Assert.Equal(490, distances[0], 0.5);
            Assert.True(distances.Zip(distances.Skip(1)).All(d => d.Second < d.First));
            Assert.All(approach, v => Assert.NotEqual(AlertLevel.Zero, v.Generic));
            Assert.Equal(AlertLevel.Medium, approach[0].Generic);
            Assert.Equal(AlertLevel.High, approach.Last().Generic);
            Assert.True(drive.Heard("speech: Fixed camera, speed limit 60, distance 500\u200Am"));
            Assert.True(drive.Heard("speech: Slow down"));

            var last = drive.Shown.Last();
            Assert.Empty(last.Distances);
            Assert.Equal(AlertLevel.Zero, last.Generic);

            var vote = Assert.Single(Platform.Overlays.Skip(overlays));
            Ui.Tap(vote.FindViewById<ImageButton>(Resource.Id.VoteWindowLikeButton));
            Platform.WaitIdle();
            var like = Assert.Single(votes);
            Assert.Equal(SpeedtrapVotingEvent.Like, like.EventType);
            Assert.Equal("cam", like.Speedtrap.Id);
            Assert.Equal(overlays, Platform.Overlays.Count);
        }
        finally
        {
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.SystemAlertWindow);
        }
    }

    /// <summary>
    /// With the "Notifications" setting on, the warning of a camera ahead is also in the notification
    /// area, with its name and falling distance, and is gone once the camera is passed; with it off,
    /// nothing is posted.
    /// </summary>
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AWarningIsInTheNotificationAreaWhileTheSettingIsOn(bool on)
    {
        var manager = (NotificationManager)new ContextWrapper(null).GetSystemService(Context.NotificationService);
        using var drive = new Drive(Camera(1000), new AppSettings { ScreenNotifications = on });

        drive.To(800, 72);
        Assert.Equal(on, manager.PostedNotifications.TryGetValue(WarningSystem.ID_NOTIFICATION_WARNING, out var shown));
        Assert.Equal(on ? "Fixed camera - 200" : null, shown?.ToString().TrimEnd());

        drive.To(1050, 72);
        Assert.False(manager.PostedNotifications.ContainsKey(WarningSystem.ID_NOTIFICATION_WARNING));
        Assert.Equal(on, drive.Log.Any(l => l.StartsWith("notification cancelled")));
    }

    /// <summary>
    /// A 1000 m section starting 500 m ahead with a limit of 60 km/h: passing its start starts the
    /// average; leaving it at 72 km/h raises the average speed alert, at 54 km/h it doesn't.
    /// </summary>
    [Theory]
    [InlineData(72, AlertLevel.High, "speech: Average speed is above limit")]
    [InlineData(54, AlertLevel.Zero, "speech: End of average speed check")]
    public void LeavingAnAverageSpeedSectionJudgesItsAverage(double speed, AlertLevel expected, string heard)
    {
        var start = Camera(500, (int)POITypeCode.SectionStart);
        start.ExtraInfo = new SpeedtrapExtraInfo { SectionLength = 1000 };
        using var drive = new Drive(start, new AppSettings { AvgSpeedMode = (int)AvgSpeedSectionProcessing.ControlAverage, ToleranceMargin2Threshold = double.PositiveInfinity });

        drive.To(600, speed);
        Assert.True(drive.Shown.Last().DisplayAverage);
        Assert.NotNull(drive.Tracking.GetAverageSpeedSection("cam"));

        drive.To(1700, speed);
        int end = drive.Shown.FindLastIndex(v => v.DisplayAverage) + 1;
        Assert.Equal(expected, drive.Shown[end].Average);
        Assert.Equal(AlertLevel.Zero, drive.Shown.Last().Average);
        Assert.Empty(drive.Shown.Last().Distances);
        Assert.Null(drive.Tracking.GetAverageSpeedSection("cam"));
        Assert.True(drive.Heard(heard));
    }

    /// <summary>
    /// With a margin of 5 km/h on cameras, 64 km/h at a 60 km/h camera is no overspeed, 66 is.
    /// </summary>
    [Theory]
    [InlineData(64, AlertLevel.Zero)]
    [InlineData(66, AlertLevel.Medium)]
    public void OnlyASpeedAboveTheToleranceIsAnOverspeed(double speed, AlertLevel expected)
    {
        var settings = new AppSettings { ToleranceMargin1Speed = 5, ToleranceMargin2Threshold = double.PositiveInfinity, ToleranceUsage = (int)Tolerance.Usage.Radars };
        using var drive = new Drive(Camera(1000), settings);

        drive.To(550, speed);

        var warning = Assert.Single(drive.Warnings.Indication);
        Assert.Equal(expected, warning.OverspeedAlert);
        Assert.Equal(expected, drive.Warnings.GenericSpeedAlert);
        Assert.Equal(65, drive.Warnings.UnsafeSpeed, 0.001);
    }
}
