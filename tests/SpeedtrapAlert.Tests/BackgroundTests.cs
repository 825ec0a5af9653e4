using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ApiServer;
using BraveRia.RoadNetwork;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The app in the background and started or stopped from outside, run by the device's part (stubs/AndroidHost) in a
/// process of its own, with its data in a folder kept across runs.
/// </summary>
public class BackgroundTests : IDisposable
{
    /// <summary>
    /// The first run: location and Bluetooth allowed, background location not, no database for now, popups allowed.
    /// </summary>
    const string FirstRun = "tap button\ngrant\ntap button\ngrant\ndeny\nbutton negative\nsnackbar\ngrant\n";

    readonly string _Folder = Directory.CreateTempSubdirectory("background").FullName;

    string Data => Path.Combine(_Folder, "data");

    public void Dispose() => Directory.Delete(_Folder, true);

    /// <summary>
    /// Plays a script in the host on the app's data folder, its API server the one given (by default none: its calls
    /// fail at once); what the host printed.
    /// </summary>
    string Run(string script, string apiHost = "127.0.0.1:1")
    {
        File.WriteAllText(Path.Combine(_Folder, "script.txt"), script);
        var host = Process.Start(new ProcessStartInfo("dotnet", [typeof(AndroidHost.ScriptRunner).Assembly.Location, "--data", Data, "--api", apiHost, Path.Combine(_Folder, "script.txt")])
        {
            RedirectStandardOutput = true
        });
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0, output);
        return output;
    }

    /// <summary>
    /// What the step printed, at its first or a later time.
    /// </summary>
    static string Step(string output, string step, int time = 0) =>
        Regex.Matches(output, "^> " + Regex.Escape(step) + "\n((?:  .*\n)*)", RegexOptions.Multiline)[time].Groups[1].Value;

    XElement Preferences => XElement.Load(Path.Combine(Data, "shared_prefs", "com.braveria.speedtrapalert_preferences.xml"));

    int Preference(string name) => (int)Preferences.Elements().Single(e => (string)e.Attribute("name") == name).Attribute("value");

    /// <summary>
    /// In the background with the service running, the floating widget shows the gauge; dragged, its place is stored
    /// and it comes back there, also after the screen turned (where a drag keeps to the turned screen) and back; a tap
    /// returns to the map, a long press offers the return and the stop. Set to the
    /// speedometer, it shows that, with the limit of the road it is on.
    /// </summary>
    [Fact]
    public void Floating_widget_shows_while_in_the_background_and_keeps_its_place()
    {
        string output = Run(FirstRun + "home\nscreen\ndrag dashboardGaugeView -200 300\ntap dashboardGaugeView\nscreen\nhome\nscreen\n"
            + "rotate landscape\nscreen\ndrag dashboardGaugeView -100 100\nrotate portrait\nscreen\npress dashboardGaugeView\ntap returnToMapButton\n");

        var at = Regex.Match(Step(output, "screen"), @"overlay at (\d+),(\d+) size (\d+)x\3\n *dashboardGaugeView DashboardGauge ""[^""\n]*""\n");
        Assert.True(at.Success, output);
        int x = int.Parse(at.Groups[1].Value), y = int.Parse(at.Groups[2].Value);
        // 100 dp at the default relative size 1.25 on a screen of density 3.
        Assert.Equal("375", at.Groups[3].Value);
        Assert.Equal((x - 200, y + 300), (Preference("BackgroundMode_FloatingWidget_Position_Portrait_X"), Preference("BackgroundMode_FloatingWidget_Position_Portrait_Y")));
        Assert.Contains("overlay: none", Step(output, "tap dashboardGaugeView"));
        Assert.StartsWith("  activity MainActivity", Step(output, "screen", 1));
        Assert.Contains($"overlay at {x - 200},{y + 300} size 375x375", Step(output, "screen", 2));
        // Turned, it goes to the place kept for landscape, none yet: 20 px from the right of the 1920 px wide screen.
        var landscape = Regex.Match(Step(output, "screen", 3), @"overlay at 1525,(\d+) ");
        Assert.True(landscape.Success, output);
        // Dragged there, it keeps to the limits of the turned screen.
        Assert.Equal((1425, int.Parse(landscape.Groups[1].Value) + 100), (Preference("BackgroundMode_FloatingWidget_Position_Landscape_X"), Preference("BackgroundMode_FloatingWidget_Position_Landscape_Y")));
        Assert.Contains($"overlay at {x - 200},{y + 300} size 375x375", Step(output, "screen", 4));
        Assert.Contains("overlay: returnToMapButton | stopServiceButton", Step(output, "press dashboardGaugeView"));
        Assert.Contains("overlay: none", Step(output, "tap returnToMapButton"));

        // A road with a limit of 50 beside the app's own lists, and the speedometer chosen.
        var store = Directory.GetFiles(Data, "road-networks.xml", SearchOption.AllDirectories).Single();
        var id = Guid.NewGuid();
        using (var stream = File.Create(Path.Combine(Path.GetDirectoryName(store), $"rn_{id}.rndb")))
        {
            OSMRoadNetwork.Write(stream, [new OSMWay { Id = 1, Name = "Main Street", MaxSpeedForward = 50, MaxSpeedBackward = 50, Nodes = [new OSMNode(50, 10), new OSMNode(50, 10.02)] }]);
        }

        new XElement("Contents", new XElement("File", new XAttribute("Id", id), new XElement("Active", "true"), new XElement("Name", "Test"))).Save(store);
        var preferences = Preferences;
        preferences.Elements().Single(e => (string)e.Attribute("name") == "LookAndFeel_FloatingWidget_Content").Value = "speed";
        preferences.Save(Path.Combine(Data, "shared_prefs", "com.braveria.speedtrapalert_preferences.xml"));

        // East on the road at 50 km/h, a fix every 2 s (28 m).
        File.WriteAllLines(Path.Combine(_Folder, "road.txt"), Enumerable.Range(0, 10).Select(i => FormattableString.Invariant($"50, {10.001 + 0.0004 * i:F4}, 50, 90, {2 * i}")));
        // The next start asks again for the background location only.
        output = Run("deny\nhome\ntrack road.txt x20\nscreen\npress speedometerView\ntap stopServiceButton\n");

        // The sign goes above the speedometer: the window grows by 9/16 of its side and moves up as much.
        Assert.Matches($"overlay at {x - 200},{y + 300 - 210} size 375x585\n    speedometerView Speedometer \"[^\"\n]*\"\n    speedLimitSign SpeedLimitSign \"50\"\n", Step(output, "screen"));
        Assert.Contains("foreground service stopped", Step(output, "tap stopServiceButton"));
        Assert.Contains("overlay: none", Step(output, "tap stopServiceButton"));
    }

    /// <summary>
    /// The home-screen widget starts the service only with the location allowed and stops it when it runs, its icon
    /// opaque while it runs; the notification's Stop, Back's question answered Close (not Cancel) and the app swiped
    /// away stop it too.
    /// </summary>
    [Fact]
    public void Service_starts_and_stops_from_outside_the_app()
    {
        string output = Run("back\nwidget add\nwidget icon\ngrant ACCESS_FINE_LOCATION\nwidget icon\nwidget icon\nwidget icon\nnotification Stop\n"
            + "widget gui_status\ngrant BLUETOOTH_CONNECT\nstart MainActivity\nback\nbutton negative\nback\nbutton positive\nscreen\n"
            + "widget icon\nremove task\nwidget gui_status\n");

        const string started = "foreground service: SpeedtrapAlertLocationService #101: Speedtrap Alert - Watching for speed cameras";
        const string stopped = "foreground service stopped: SpeedtrapAlertLocationService";
        Assert.Contains("widget: icon alpha 128", Step(output, "widget add"));
        Assert.Contains("toast: No location permission.", Step(output, "widget icon"));
        Assert.DoesNotContain(started, Step(output, "widget icon"));
        Assert.Contains("widget: icon alpha 255", Step(output, "widget icon", 1));
        Assert.Contains(started, Step(output, "widget icon", 1));
        Assert.Contains("widget: icon alpha 128", Step(output, "widget icon", 2));
        Assert.Contains(stopped, Step(output, "widget icon", 2));
        Assert.Contains(stopped, Step(output, "notification Stop"));
        Assert.Contains("widget: icon alpha 128", Step(output, "widget gui_status"));
        Assert.Contains(started, Step(output, "start MainActivity"));
        Assert.Contains("dialog: Confirmation | The alert service is running. Stop it and close the app?", Step(output, "back", 1));
        Assert.DoesNotContain(stopped, Step(output, "button negative"));
        Assert.Contains(stopped, Step(output, "button positive"));
        Assert.StartsWith("  activity \n", Step(output, "screen"));
        Assert.Contains(started, Step(output, "widget icon", 4));
        Assert.Contains(stopped, Step(output, "remove task"));
        Assert.Contains("widget: icon alpha 128", Step(output, "widget gui_status", 1));
    }

    /// <summary>
    /// Each run of the service sends the API server once the share of it spent in the background: part of a run
    /// begun on the screen and left with the home key, all of one begun from the home-screen widget.
    /// </summary>
    [Fact]
    public async Task Telemetry_sends_the_share_in_the_background_once_a_run()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_Folder, "api")).FullName;
        var server = await Server.StartAsync(0, folder);
        try
        {
            Run(FirstRun + "wait 1\nhome\nwait 2\nnotification Stop\nwait 3\nwidget add\nwidget icon\nwait 1\nremove task\nwait 2\n", server.Host);

            var entries = server.Store.Telemetry.Select(e => e.GetProperty("background").GetDouble()).ToList();
            Assert.Equal(2, entries.Count);
            Assert.InRange(entries[0], 0.2, 0.95);
            Assert.InRange(entries[1], 0.99, 1);
        }
        finally
        {
            await server.App.DisposeAsync();
        }
    }
}
