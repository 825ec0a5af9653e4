using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using BraveRia.Helpers;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The POI types screen (from the settings, or by the action their item opens it with), the POI type
/// screen and the alert screen it starts, used as the user does through the device's part
/// (stubs/AndroidHost), in en-US.
/// </summary>
public class POITypesTests : IDisposable
{
    /// <summary>
    /// The first run with a file of one fixed camera (type 1, limit 60) picked, popups allowed.
    /// </summary>
    const string FirstRun = "tap button\ngrant\ntap button\ngrant\ndeny\nbutton positive\ngrant\npick cameras.txt\nsnackbar\ngrant\n";
    const string Camera = "50.009000,10.000000";

    readonly string _Folder = Directory.CreateTempSubdirectory("poitypes").FullName;

    public POITypesTests()
    {
        File.WriteAllText(Path.Combine(_Folder, "cameras.txt"), "X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n10.000000,50.009000,1,60,0,0\n");
        // North at 72 km/h from 700 m before the camera to 100 m past it, a fix every 2 s (40 m).
        File.WriteAllLines(Path.Combine(_Folder, "drive.txt"),
            Enumerable.Range(0, 21).Select(i => FormattableString.Invariant($"{50.009 + (-700 + 40 * i) / 111195d:F6}, 10, 72, 0, {2 * i}")));
    }

    public void Dispose() => Directory.Delete(_Folder, true);

    string Host(string script, string data = null)
    {
        File.WriteAllText(Path.Combine(_Folder, "script.txt"), script);
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        start.ArgumentList.Add(typeof(AndroidHost.ScriptRunner).Assembly.Location);
        if (data != null)
        {
            start.ArgumentList.Add("--data");
            start.ArgumentList.Add(data);
        }
        start.ArgumentList.Add(Path.Combine(_Folder, "script.txt"));
        start.Environment["LC_ALL"] = "en_US.UTF-8";
        using var host = Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        Assert.True(host.ExitCode == 0, output);
        return output;
    }

    static XElement Stored(string data, string file, string element, Func<XElement, bool> which) =>
        XDocument.Load(Directory.GetFiles(data, file, SearchOption.AllDirectories).Single()).Root.Elements(element).Single(which);

    static string After(string output, string step) => output.Substring(output.LastIndexOf("> " + step));

    /// <summary>
    /// Switched off in the list, the fixed cameras are not warned about on a drive past one; switched
    /// on again, they are.
    /// </summary>
    [Fact]
    public void A_type_switched_off_is_not_warned_about_and_switched_on_again_is()
    {
        string output = Host(FirstRun +
            "drawer navigation_settings\npref POI types\nswitch swtIsActive:2 off\nback\nback\ntrack drive.txt x20\n" +
            "drawer navigation_settings\npref POI types\nswitch swtIsActive:2 on\nback\nback\ntrack drive.txt x20\n");

        string off = output.Substring(0, output.LastIndexOf("> drawer"));
        Assert.Contains("> track", off);
        Assert.DoesNotContain("speech: Fixed speed camera", off);
        Assert.Contains("speech: Fixed speed camera, speed limit 60", After(output, "track"));
    }

    /// <summary>
    /// The fixed camera type renamed, with the fourth icon of the picker (key 13) and the fifth colour:
    /// after a restart the list and the type's screen show the name and the colour, and the icon is
    /// the one stored.
    /// </summary>
    [Fact]
    public void A_renamed_type_with_a_new_icon_and_colour_keeps_them_after_a_restart()
    {
        string data = Path.Combine(_Folder, "data");
        Host("start com.braveria.speedtraps.settings.poitypes\ntap txtName:2\ntype activity_poi_et_name My camera\n" +
            "tap activity_poi_icon_container\npopup menu_poi_selecticon\ntap icon_frame:4\n" +
            "tap activity_poi_icon_container\npopup menu_poi_selectcolor\ntap color_item:5\nmenu menu_poi_save\n", data);

        string output = Host("start com.braveria.speedtraps.settings.poitypes\nscreen\ntap txtName:2\nscreen\n", data);

        string colour = "#" + ArgbPalettes.OnlyMaterialDarks(208, false)[4].ToString("X8");
        Assert.Matches($"iconBg FrameLayout \\({colour}\\)\\s+iconImg ImageView\\s+txtName TextView \"My camera\"", output);
        Assert.Contains("activity_poi_et_name EditText \"My camera\"", After(output, "screen"));
        Assert.Contains($"activity_poi_icon_container FrameLayout ({colour})", After(output, "screen"));
        Assert.Equal("13", Stored(data, "poi-types.xml", "POIType", t => (string)t.Attribute("Code") == "1").Element("IconIndex").Value);
    }

    /// <summary>
    /// The camera's marker is on the map until its type is hidden on the map.
    /// </summary>
    [Fact]
    public void A_type_hidden_on_the_map_hides_its_markers()
    {
        string output = Host(FirstRun + "fix 50.0 10.0\ntap trackmeButton\nscreen\n" +
            "drawer navigation_settings\npref POI types\ntap txtName:2\nswitch activity_poi_hidemap on\nmenu menu_poi_save\nback\nback\nscreen\n");

        var markers = Regex.Matches(output, "map markers: (.*)").Select(m => m.Groups[1].Value).ToList();
        Assert.Equal(2, markers.Count);
        Assert.Contains(Camera, markers[0]);
        Assert.DoesNotContain(Camera, markers[1]);
    }

    /// <summary>
    /// The discriminating camera type has no alert: "Alert" opens the alert screen for it, where it
    /// is named and the multifunction camera type added; once saved, the alert is stored for both
    /// and "Alert" tells that it exists.
    /// </summary>
    [Fact]
    public void An_alert_is_created_for_a_type_without_one_then_told_to_exist()
    {
        string data = Path.Combine(_Folder, "data");
        string output = Host("start com.braveria.speedtraps.settings.poitypes\ntap txtName:16\nmenu menu_poi_alert\nscreen\n" +
            "type activity_alert_et_name Discriminating\ntap txtName:16\nmenu menu_alert_save\nmenu menu_poi_alert\n", data);

        Assert.Contains("activity AlertActivity", output);
        Assert.Matches("txtCode TextView \"100030\"\\s+txtNumber TextView\\s+cbCheck CheckBox \\(on\\)", output);
        Assert.Contains("toast: An alert Discriminating already exists.", After(output, "menu menu_poi_alert"));
        var alert = Stored(data, "alerts-list.xml", "Alert", a => a.Element("Name").Value == "Discriminating");
        Assert.Equal("100030,100040", alert.Element("Codes").Value);
    }

    /// <summary>
    /// "Alert" can't be chosen for the eraser (a negative code) nor for a type that has an alert; a
    /// blank name is refused on the type's screen (also by Save in the question on leaving) and on the alert screen,
    /// which stay open.
    /// </summary>
    [Fact]
    public void Alert_is_off_where_an_alert_cannot_be_made_and_a_blank_name_is_refused()
    {
        string output = Host("start com.braveria.speedtraps.settings.poitypes\ntap txtName:1\nscreen\nback\n" +
            "tap txtName:2\ntype activity_poi_et_name\nmenu menu_poi_save\nscreen\nmenu home\nbutton positive\nmenu home\nbutton negative\n" +
            "tap txtName:16\nmenu menu_poi_alert\ntype activity_alert_et_name\nmenu menu_alert_save\nscreen\n");

        var steps = output.Split("\n> ");
        Assert.Contains("menu_poi_alert \"Alert\" (disabled)", steps.First(p => p.StartsWith("screen")));
        Assert.Contains("toast: Enter a name.", steps.First(p => p.StartsWith("menu menu_poi_save")));
        Assert.Contains("toast: Enter a name.", steps.First(p => p.StartsWith("button positive")));
        Assert.Contains("activity POIActivity", steps.Where(p => p.StartsWith("screen")).ElementAt(1));
        Assert.Contains("menu_poi_alert \"Alert\" (disabled)", steps.Where(p => p.StartsWith("screen")).ElementAt(1));
        Assert.Contains("toast: Enter a name.", steps.First(p => p.StartsWith("menu menu_alert_save")));
        Assert.Contains("activity AlertActivity", steps.Last());
    }
}
