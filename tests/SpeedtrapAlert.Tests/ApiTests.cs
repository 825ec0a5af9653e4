using ApiServer;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Dto;
using BraveRia.SpeedtrapAlert.Telemetry;
using SpeedtrapAlertAndroid.Communication;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The replacement API server, started in this process on a free port of 127.0.0.1 with an empty data folder.
/// </summary>
public sealed class ApiServerFixture : IAsyncLifetime
{
    public string Folder { get; } = Directory.CreateTempSubdirectory("api").FullName;

    public Server Server { get; private set; }

    public async Task InitializeAsync() => Server = await Server.StartAsync(0, Folder);

    public async Task DisposeAsync()
    {
        await Server.App.DisposeAsync();
        Directory.Delete(Folder, true);
    }
}

public class ApiTests : IClassFixture<ApiServerFixture>
{
    readonly Server _Server;
    readonly CommunicationSystem _CommSystem = new() { UserAgentFactory = new UserAgentFactory("SpeedtrapAlert", "1.0"), APIKey = "key" };

    public ApiTests(ApiServerFixture fixture)
    {
        _Server = fixture.Server;
    }

    Task Idle()
    {
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _CommSystem.Idle += (s, e) => done.TrySetResult();
        return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    int TelemetryEntries(string viewMode) =>
        _Server.Store.Snapshot(_Server.Store.Telemetry).Count(e => e.GetProperty("viewMode").GetString() == viewMode);

    [Fact]
    public async Task TelemetryReachesTheServerOncePerSession()
    {
        var telemetry = new TelemetrySystem(DateTime.UtcNow);
        var entry = new PostTelemetry { Region = "DE", ViewMode = "map" };

        var idle = Idle();
        telemetry.Send(entry, _CommSystem, _Server.Host);
        await idle;
        telemetry.Send(entry, _CommSystem, _Server.Host);

        Assert.Empty(_CommSystem.ActiveClients);
        Assert.Equal(1, TelemetryEntries("map"));
    }

    [Fact]
    public async Task FailedTelemetryIsSentAgain()
    {
        var telemetry = new TelemetrySystem(DateTime.UtcNow);
        var entry = new PostTelemetry { Region = "DE", ViewMode = "dashboard" };

        var idle = Idle();
        telemetry.Send(entry, _CommSystem, "127.0.0.1:1");
        await idle;
        Assert.Equal(1, _CommSystem.WebRequestFails);

        idle = Idle();
        telemetry.Send(entry, _CommSystem, _Server.Host);
        await idle;
        Assert.Equal(1, TelemetryEntries("dashboard"));
    }

    /// <summary>
    /// A driver reports a hazard from the main screen (its report window, posted by App); another driver nearby gets it
    /// from the realtime feed, as a marker on the map.
    /// </summary>
    [Fact]
    public void ReportFromTheMainScreenComesBackToDriversAroundIt()
    {
        using (var reporter = new Phone())
        {
            // Without the permission to draw over other apps, the report button leads to its settings screen.
            var output = reporter.Run(Phone.FirstRun + "button negative\ntap fab\nsnackbar\ngrant SYSTEM_ALERT_WINDOW\nfix 52.52 13.395 50 90\nwait 2\nfix 52.52 13.3957 50 90\n" +
                "tap fab\ntap icon:3\nswitch directionRight on\ntap sendReport\nwait 2\n", _Server.Host);
            Assert.Contains("intent: Intent { act=android.settings.action.MANAGE_OVERLAY_PERMISSION", Phone.Step(output, "snackbar"));
            Assert.Contains("overlay: Road danger | Left | Ahead | Right | Send", Phone.Step(output, "tap icon:3"));
        }

        var report = Assert.Single(_Server.Store.Snapshot(_Server.Store.Reports), r => r.Region == "GB");
        Assert.Equal((100526, 2, 13.3957, 52.52), (report.SpeedtrapType, report.DirType, report.Lon, report.Lat));

        using var other = new Phone();
        var map = Phone.Step(other.Run(Phone.FirstRun + "button negative\nfix 52.52 13.39 50 90\nwait 3\nmap\n", _Server.Host), "map");
        Assert.Contains("marker 52.520000,13.395700 bitmap", map);
    }

    /// <summary>
    /// Tapping a realtime camera's marker opens its properties with the statistics fetched from the server; the driver
    /// confirms it with a comment (App.SendSpeedtrapFeedback), and the dialog opened again shows the like and the comment.
    /// </summary>
    [Fact]
    public void FeedbackFromThePoiDialogIsCountedAndShownThere()
    {
        _Server.Store.Add(_Server.Store.Reports, new Report("poi-7", 5, 11.582, 48.14, 60, 90, 1, 50, "DE", "someone", DateTime.UtcNow));

        using var driver = new Phone();
        // "Not here" without a comment asks first; cancelled, nothing is sent.
        var output = driver.Run(Phone.FirstRun + "button negative\nfix 48.14 11.578 50 90\nwait 3\nmarker 48.14 11.582\nwait 1\nscreen\n" +
            "select pi_feedback_type 0\nbutton neutral\nbutton negative\nmarker 48.14 11.582\n" +
            "select pi_feedback_type 4\ntype pi_meta_input seen today\nbutton neutral\nwait 1\nmarker 48.14 11.582\nwait 2\nscreen\n", _Server.Host);

        Assert.Contains($"GET https://{_Server.Host}/v1/poi/feedback?id=poi-7 -> 200", output);
        Assert.Contains("pi_meta_general TextView \"Id : poi-7", Phone.Step(output, "screen"));
        Assert.Contains("dialog: Warning", Phone.Step(output, "button neutral"));
        var feedback = Assert.Single(_Server.Store.Snapshot(_Server.Store.Feedbacks));
        Assert.Equal(("poi-7", (int)SpeedtrapFeedbackType.Confirmed, (int)SpeedtrapFeedbackMethod.Map, "seen today"), (feedback.SpeedtrapId, feedback.Type, feedback.Method, feedback.Comments));
        var reopened = Phone.Step(output, "screen", 1);
        Assert.Contains("pi_meta_likes_value TextView \"1\"", reopened);
        Assert.Contains("pi_meta_comment_value TextView \"seen today\"", reopened);
    }
}
