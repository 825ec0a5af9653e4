using System.Net.Http;
using ApiServer;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Dto;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Realtime;
using BraveRia.SpeedtrapAlert.Speedtraps;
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

    /// <summary>
    /// A request of the app's kind through the communication system; its answer.
    /// </summary>
    async Task<WebClientOperationCompletedEventArgs> Send(HttpMethod method, string path, string data = null)
    {
        var done = new TaskCompletionSource<WebClientOperationCompletedEventArgs>(TaskCreationOptions.RunContinuationsAsynchronously);
        var client = new SimpleCommClient { Method = method, AuthRequired = true, RequestData = data, Url = $"https://{_Server.Host}{path}" };
        client.OperationCompleted += (s, e) => done.TrySetResult(e);
        _CommSystem.AddClient(client);
        var result = await done.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal(CommunicationStatus.Success, result.CompleteStatus);
        return result;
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

    [Fact]
    public async Task FeedbackIsCountedAndReturnedToThePoiDialog()
    {
        var speedtrap = new Speedtrap { Id = "poi-7", SpeedtrapType = 1, Longitude = 30.52, Latitude = 50.45 };
        // What App.SendSpeedtrapFeedback posts: two likes, one with a comment, and a "not here".
        foreach (var (type, comments) in new[] { (SpeedtrapFeedbackType.Confirmed, "seen today"), (SpeedtrapFeedbackType.Confirmed, null), (SpeedtrapFeedbackType.NotHere, null) })
        {
            var feedback = new PostFeedback { SpeedtrapId = speedtrap.Id, SpeedtrapType = 1, Method = SpeedtrapFeedbackMethod.Map, Type = type, Comments = comments, Longitude = speedtrap.Longitude, Latitude = speedtrap.Latitude };
            await Send(HttpMethod.Post, "/v1/poi/feedback", feedback.Serialize());
        }

        // The POI dialog's query and parser (MainActivity.ShowPIProperties).
        var answer = await Send(HttpMethod.Get, $"/v1/poi/feedback?id={speedtrap.Id}");
        GeoJsonSpeedtrapFeedback updated = null;
        SpeedtrapStats.UpdateStats([speedtrap], SpeedtrapStats.GetFeedbacks(answer.Result), (f, sp) => updated = f);

        Assert.Equal((2, 1, 1 / 3.0), (speedtrap.Likes, speedtrap.Dislikes, speedtrap.Reliability));
        Assert.Equal(["seen today"], speedtrap.Comments);
        Assert.InRange(DateTimeOffset.UtcNow - updated.LastLike.Value, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task RealtimeReportComesBackAroundItsPosition()
    {
        // What App posts for ReportWindow's ReportPost.
        var report = new PostRealtime { SpeedtrapType = 5, Longitude = 30.52, Latitude = 50.45, Speed = 64, Direction = 90, DirType = 1, SpeedLimit = 60, Region = "UA" };
        await Send(HttpMethod.Post, "/v1/poi/realtime", report.Serialize());

        // What TrackingSystem asks a little further on (TrackingSystem.REALTIME_SMALL_DISTANCE_NAME).
        RadarSource.APIHost = _Server.Host;
        var realtime = new RealtimeSource();
        realtime.SetLocationRange(30.53, 50.451, "small");
        var idle = Idle();
        _CommSystem.AddClient(realtime);
        await idle;

        var speedtrap = Assert.Single(realtime.Speedtraps);
        Assert.True(speedtrap.IsRealtime);
        Assert.Equal((5, 60.0, 90.0, 1), (speedtrap.SpeedtrapType, speedtrap.SpeedLimit, speedtrap.Direction, speedtrap.DirType));
        Assert.Equal((30.52, 50.45), (speedtrap.Longitude, speedtrap.Latitude));
        Assert.InRange(DateTime.UtcNow - speedtrap.Lifetime, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }
}
