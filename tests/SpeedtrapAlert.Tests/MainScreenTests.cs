using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using ApiServer;
using BraveRia.RoadNetwork;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// A phone, set to English (United Kingdom) unless told otherwise: the app started on it by the device's part
/// (stubs/AndroidHost) in a process of its own, once for each script, with its data (preferences, isolated storage,
/// permissions) kept between runs.
/// </summary>
public sealed class Phone : IDisposable
{
    public string Locale { get; init; } = "en_GB.UTF-8";

    /// <summary>The first run up to the main screen: location allowed, Bluetooth skipped, background location not now.</summary>
    public const string FirstRun = "tap button\ngrant\ntap button2\ndeny\n";

    public string Folder { get; } = Directory.CreateTempSubdirectory("phone").FullName;

    string PreferencesFile => Path.Combine(Folder, "data", "shared_prefs", "com.braveria.speedtrapalert_preferences.xml");

    /// <summary>Runs the script (files it names are in Folder) with the app's API server the one given (by default none: its
    /// calls fail at once); its output, once every step has been played.</summary>
    public string Run(string script, string apiHost = "127.0.0.1:1")
    {
        File.WriteAllText(Path.Combine(Folder, "script.txt"), script);
        var start = new ProcessStartInfo("dotnet", [typeof(AndroidHost.ScriptRunner).Assembly.Location, "--data", Path.Combine(Folder, "data"), "--api", apiHost, Path.Combine(Folder, "script.txt")])
        {
            RedirectStandardOutput = true
        };
        start.Environment["LC_ALL"] = start.Environment["LANG"] = Locale;
        using var host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0, output);
        return output;
    }

    public void WriteFile(string name, string text) => File.WriteAllText(Path.Combine(Folder, name), text);

    /// <summary>A track eastwards along 52.52° N: from a longitude, a fix every 2 s at the speeds given (km/h); the last fix's longitude.</summary>
    public double WriteTrack(string name, double longitude, params double[] speeds)
    {
        var lines = new List<string>();
        for (var i = 0; i < speeds.Length; i++)
        {
            longitude += i > 0 ? speeds[i] / 3.6 * 2 / 67744 : 0;
            lines.Add(FormattableString.Invariant($"52.52, {longitude:F6}, {speeds[i]}, 90, {2 * i}"));
        }

        File.WriteAllLines(Path.Combine(Folder, name), lines);
        return longitude;
    }

    /// <summary>A road network of these ways, switched on, in the app's own list (which a first run has made).</summary>
    public void AddRoadNetwork(params OSMWay[] ways)
    {
        var list = Directory.GetFiles(Path.Combine(Folder, "data"), "road-networks.xml", SearchOption.AllDirectories).Single();
        var id = Guid.NewGuid();
        using (var stream = File.Create(Path.Combine(Path.GetDirectoryName(list), $"rn_{id}.rndb")))
        {
            OSMRoadNetwork.Write(stream, ways);
        }

        new XElement("Contents", new XElement("File", new XAttribute("Id", id), new XElement("Active", "true"), new XElement("Name", "Berlin"))).Save(list);
    }

    public string Preference(string key) =>
        XDocument.Load(PreferencesFile).Root.Elements().Where(e => (string)e.Attribute("name") == key).Select(e => (string)e.Attribute("value") ?? e.Value).FirstOrDefault();

    public void SetPreference(string key, string value)
    {
        var preferences = XDocument.Load(PreferencesFile);
        preferences.Root.Elements().Single(e => (string)e.Attribute("name") == key).SetAttributeValue("value", value);
        preferences.Save(PreferencesFile);
    }

    /// <summary>What a step printed: from its line to the next step.</summary>
    public static string Step(string output, string step, int occurrence = 0)
    {
        var steps = Regex.Split(output, @"^(?=> )", RegexOptions.Multiline).Where(s => s.StartsWith("> " + step + "\n") || s.StartsWith("> " + step + " ")).ToList();
        Assert.True(steps.Count > occurrence, $"no step {step} in\n{output}");
        return steps[occurrence];
    }

    public void Dispose() => Directory.Delete(Folder, true);
}

/// <summary>
/// The main screen as a new user meets it: first run, the map or dashboard, the drawer and the toolbar menu.
/// </summary>
public class MainScreenTests : IDisposable
{
    const string Cameras = "X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n13.400000,52.520000,1,50,0,0\n13.402000,52.520000,2,60,1,90\n";

    readonly Phone _Phone = new();

    public void Dispose() => _Phone.Dispose();

    /// <summary>
    /// Without the location permission the app stays on its request screen; with it (and Bluetooth), the first run
    /// offers to open a database file, and the picked file's cameras are counted in the drawer and marked on the map.
    /// </summary>
    [Fact]
    public void FirstRunAsksForPermissionsThenOpensTheDatabaseFilePicked()
    {
        using (var refusing = new Phone())
        {
            var denied = refusing.Run("tap button\ndeny\nscreen\n");
            Assert.Contains("permission request: android.permission.ACCESS_FINE_LOCATION", denied);
            Assert.Contains("snackbar The app cannot work without the location permission.", Phone.Step(denied, "screen"));
            Assert.DoesNotContain("gauge", denied);
        }

        // In the United States: the first run in the UK offers the PocketGPSWorld login instead (databases' tests).
        using var phone = new Phone { Locale = "en_US.UTF-8" };
        phone.WriteFile("cams.txt", Cameras);
        var output = phone.Run(Phone.FirstRun.Replace("tap button2", "tap button\ngrant") + "button positive\ngrant\npick cams.txt\nfix 52.52 13.398 50 90\nwait 2\nscreen\nmap\n");

        Assert.Contains("permission request: android.permission.BLUETOOTH_CONNECT", output);
        Assert.Contains("dialog: No speed camera databases", output);
        Assert.Contains("permission request: android.permission.READ_EXTERNAL_STORAGE", Phone.Step(output, "button positive"));
        Assert.Contains("intent: Intent { act=android.intent.action.OPEN_DOCUMENT", Phone.Step(output, "grant", 2));
        Assert.Contains("toast: Source cams.txt added.", Phone.Step(output, "pick"));
        Assert.Contains("nav_stat_total_data TextView \"2\"", Phone.Step(output, "screen"));
        var map = Phone.Step(output, "map");
        // The camera's normal marker, on the background of speedtrapNormalWidth (40 dp at density 3).
        Assert.Contains("marker 52.520000,13.400000 bitmap 60x120", map);
        Assert.Contains("marker 52.520000,13.398000 focusicon_32", map);
    }

    /// <summary>
    /// Parked, then driving along: the gauge shows the speed; the map follows the car turned to its heading and marks the cameras,
    /// shows the centre cross with the distance and time to a place panned to, zooms and comes back to the car; the
    /// drawer turns auto-rotation off, sets the map mode and traffic, switches to the dashboard, and opens the other
    /// screens and the help page.
    /// </summary>
    [Fact]
    public void MapAndDashboardFollowTheDriveAndTheDrawer()
    {
        using var phone = new Phone { Locale = "en_US.UTF-8" };
        phone.WriteFile("cams.txt", Cameras);
        phone.WriteTrack("drive.txt", 13.395, 50, 50, 50, 50, 50, 50);
        var output = phone.Run(Phone.FirstRun + "button positive\ngrant\npick cams.txt\nfix 52.52 13.395 0 90\nwait 1\nfix 52.52 13.395 0 90\nscreen\ntrack drive.txt x4\nwait 1\nscreen\nmap\n" +
            "pan 52.520 13.400\nscreen\ntap zoomplusButton\nscreen\ntap trackmeButton\nmap\ndrawer navigation_followme_autorotate\nmap\n" +
            "drawer navigation_map_mode\nswitch mapmode_3_RadioButton on\nbutton positive\ndrawer navigation_traffic\nmap\n" +
            "drawer navigation_dashboard\nscreen\n" +
            "drawer navigation_headsup\nscreen\nback\ndrawer navigation_status\nscreen\nback\ndrawer navigation_settings\nscreen\nback\ndrawer navigation_about\nscreen\nback\n" +
            "drawer navigation_help\n");

        Assert.Contains("gauge DashboardGauge \"mph AVG 0 0\"", Phone.Step(output, "screen"));
        var driving = Phone.Step(output, "screen", 1);
        Assert.Matches(@"gauge DashboardGauge ""mph AVG [\d.]+ 31""", driving);
        Assert.DoesNotContain("speedLimitSign", driving);
        // The map follows the car turned to its heading (east), with the cameras marked.
        var following = Phone.Step(output, "map");
        Assert.Matches(@"camera 52\.52\d*,13\.39\d* zoom [\d.]+ bearing 90", following);
        Assert.Contains("marker 52.520000,13.400000 bitmap", following);
        Assert.Contains("marker 52.520000,13.402000 bitmap", following);
        Assert.Matches(@"mapCenterCross MapCenterCross ""[\d.]+ yd \d+ s""", Phone.Step(output, "screen", 2));
        Assert.Contains("zoom_indicator TextView \"17.5\"", Phone.Step(output, "screen", 3));
        Assert.Matches(@"camera 52\.52\d*,13\.39\d* zoom 17\.0 bearing 90", Phone.Step(output, "map", 1));
        Assert.Matches(@"camera [\d.,]+ zoom [\d.]+ bearing 0", Phone.Step(output, "map", 2));
        Assert.Contains("satellite traffic", Phone.Step(output, "map", 3));
        var dashboard = Phone.Step(output, "screen", 4);
        Assert.DoesNotContain("mapFrame", dashboard);
        Assert.Contains("gauge DashboardGauge", dashboard);
        Assert.Contains("navigation_map_mode \"Map mode\" (disabled)", dashboard);
        Assert.Contains("activity HUDActivity", Phone.Step(output, "screen", 5));
        Assert.Contains("activity StatusActivity", Phone.Step(output, "screen", 6));
        Assert.Contains("activity SettingsActivity", Phone.Step(output, "screen", 7));
        Assert.Contains("activity AboutActivity", Phone.Step(output, "screen", 8));
        Assert.Contains("intent: Intent { act=android.intent.action.VIEW dat=http://127.0.0.1/help }", Phone.Step(output, "drawer navigation_help"));
        Assert.Equal(("false", "3", "true", "true"), (phone.Preference("Map_AutoRotate"), phone.Preference("Map_Mode"), phone.Preference("Map_Traffic"), phone.Preference("Mode_Dashboard")));
    }

    /// <summary>
    /// On a road of a road network, the sign shows its limit and the map the road ahead in the colour of each stretch's
    /// limit, with the limit's sign where it starts.
    /// </summary>
    [Fact]
    public void RouteAheadShowsItsSpeedLimits()
    {
        _Phone.Run(Phone.FirstRun + "button negative\n");
        var (west, middle, east) = (new OSMNode(52.52, 13.39), new OSMNode(52.52, 13.40), new OSMNode(52.52, 13.41));
        _Phone.AddRoadNetwork(new OSMWay { Id = 1, Name = "Unter den Linden", MaxSpeedForward = 50, MaxSpeedBackward = 50, Nodes = [west, middle] },
            new OSMWay { Id = 2, Name = "Karl-Marx-Allee", MaxSpeedForward = 100, MaxSpeedBackward = 100, Nodes = [middle, east] });
        _Phone.WriteTrack("drive.txt", 13.392, 50, 50, 50, 50, 50, 50);

        var output = _Phone.Run("tap button2\ndeny\ntrack drive.txt x4\nwait 1\nscreen\nmap\n");

        Assert.Contains("speedLimitSign SpeedLimitSign \"50\"", Phone.Step(output, "screen"));
        var map = Phone.Step(output, "map");
        Assert.Matches(@"line #FFFF0000 52\.520000,13\.39\d+ 52\.520000,13\.400000\n", map);
        Assert.Contains("line #FF9ACD32 52.520000,13.400000 52.520000,13.410000\n", map);
        Assert.Contains("marker 52.520000,13.400000 bitmap", map);
    }

    /// <summary>
    /// The toolbar menu: the quick test shows the test popup and speaks; the megacity and schedules options are stored;
    /// resetting the average speed starts it again from the current speed; resetting the app id makes the next start a
    /// first run.
    /// </summary>
    [Fact]
    public void ToolbarMenuTestsResetsAndStoresItsOptions()
    {
        // Slow, then fast; after the reset, fast on from where the car is.
        _Phone.WriteTrack("on.txt", _Phone.WriteTrack("drive.txt", 13.39, 20, 20, 20, 90, 90, 90), 90, 90, 90, 90);
        var output = _Phone.Run(Phone.FirstRun + "button negative\nsnackbar\ngrant\nmenu actionQuickTest\nwait 2\n" +
            "menu actionMegacity\nswitch CheckBox_UseMegacity off\nbutton positive\nmenu actionSchedules\nswitch CheckBox_UseSchedule off\nbutton positive\n" +
            "track drive.txt\nscreen\nmenu actionResetAverage\ntrack on.txt\nscreen\nmenu actionResetApp\nback\nbutton positive\n");

        var test = Phone.Step(output, "menu actionQuickTest") + Phone.Step(output, "wait");
        Assert.Contains("overlay: This is a test alert.", test);
        Assert.Contains("speech: ", test);
        Assert.Equal(("false", "false"), (_Phone.Preference("Alerts_Megacity_Use"), _Phone.Preference("Alerts_Schedules_Use")));
        double Average(string screen) => double.Parse(Regex.Match(screen, @"gauge DashboardGauge ""mph AVG ([\d.]+) ").Groups[1].Value, CultureInfo.InvariantCulture);
        Assert.InRange(Average(Phone.Step(output, "screen")), 20, 50);
        Assert.InRange(Average(Phone.Step(output, "screen", 1)), 50, 62);
        Assert.Null(_Phone.Preference("App_ID"));

        // The first run's offer in the UK: the PocketGPSWorld login.
        var again = _Phone.Run("screen\n" + Phone.FirstRun.Replace("tap button\ngrant\n", ""));
        Assert.Contains("dialog: PocketGPSWorld setup", again);
    }

    /// <summary>
    /// "Update the databases" downloads the online sources in use again: a camera added to the server's file since is
    /// counted.
    /// </summary>
    [Fact]
    public async Task UpdateDatabasesDownloadsTheOnlineSourcesAgain()
    {
        var file = Path.Combine(Directory.CreateDirectory(Path.Combine(_Phone.Folder, "server", "db")).FullName, "SpeedcamOnlineRusIgo8ExVer1");
        File.WriteAllText(file, "X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n13.42,52.52,1,50,0,0\n");
        var server = await Server.StartAsync(0, Path.Combine(_Phone.Folder, "server"));
        try
        {
            _Phone.Run(Phone.FirstRun + "button negative\nstart com.braveria.speedtraps.settings.databases\nmenu menu_dblist_predefined\nitem dbinfo_list 0\nwait 2\n", server.Host);
            File.AppendAllText(file, "13.43,52.52,1,50,0,0\n");
            var output = _Phone.Run("tap button2\nwait 1\nscreen\nmenu actionUpdateDatabases\nwait 2\nscreen\n", server.Host);

            Assert.Contains("nav_stat_total_data TextView \"1\"", Phone.Step(output, "screen"));
            Assert.Contains($"http: GET https://{server.Host}/v1/db/SpeedcamOnlineRusIgo8ExVer1 -> 200", Phone.Step(output, "menu actionUpdateDatabases") + Phone.Step(output, "wait", 1));
            Assert.Contains("nav_stat_total_data TextView \"2\"", Phone.Step(output, "screen", 1));
        }
        finally
        {
            await server.App.DisposeAsync();
        }
    }

    /// <summary>
    /// Each run with the location service counts towards the rate prompt, which the twentieth brings up once; Rate opens
    /// the store page.
    /// </summary>
    [Fact]
    public void RatePromptComesAfterItsTicksAndOpensTheStore()
    {
        _Phone.Run(Phone.FirstRun + "button negative\n");
        Assert.Equal("1", _Phone.Preference("Ticks_For_RateTheApp"));

        _Phone.SetPreference("Ticks_For_RateTheApp", "20");
        var output = _Phone.Run("tap button2\nbutton positive\n");

        Assert.Contains("dialog: Rate the app", Phone.Step(output, "tap button2"));
        Assert.Contains("intent: Intent { act=android.intent.action.VIEW dat=https://play.google.com/store/apps/details?id=com.braveria.speedtrapalert }", Phone.Step(output, "button positive"));
        Assert.Equal("2", _Phone.Preference("Once_Displayed"));
    }
}
