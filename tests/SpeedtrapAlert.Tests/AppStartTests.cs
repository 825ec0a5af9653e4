using System.Diagnostics;
using System.Text.RegularExpressions;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The app started as the phone starts it, by the device's part (stubs/AndroidHost) in a process of its own.
/// </summary>
public class AppStartTests : IDisposable
{
    readonly string _Folder = Directory.CreateTempSubdirectory("appstart").FullName;

    public void Dispose() => Directory.Delete(_Folder, true);

    /// <summary>
    /// A speed camera file picked through the first-run dialog warns on a drive past the camera above its limit: the
    /// location service starts, the popup counts the distance down, the warning is spoken, the vote window follows
    /// the camera, and the status screen counts the fixes tracked.
    /// </summary>
    [Fact]
    public void Camera_file_picked_at_the_first_run_warns_on_a_drive_past_it()
    {
        File.WriteAllText(Path.Combine(_Folder, "cameras.txt"), "X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n8.680000,50.110000,1,50,0,0\n");
        // East at 100 km/h from 1 km before the camera to 220 m past it, a fix every 2 s (55.6 m).
        File.WriteAllLines(Path.Combine(_Folder, "drive.txt"),
            Enumerable.Range(0, 23).Select(i => FormattableString.Invariant($"50.11, {8.68 + (-1000 + 55.5556 * i) / 71393:F6}, 100, 90, {2 * i}")));
        File.WriteAllText(Path.Combine(_Folder, "script.txt"),
            "tap button\ngrant\ntap button\ngrant\ndeny\nbutton positive\ngrant\npick cameras.txt\nsnackbar\ngrant\ntrack drive.txt x20\nstart StatusActivity\nscreen\n");

        var host = Process.Start(new ProcessStartInfo("dotnet", [typeof(AndroidHost.ScriptRunner).Assembly.Location, Path.Combine(_Folder, "script.txt")])
        {
            RedirectStandardOutput = true
        });
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.True(host.ExitCode == 0, output);
        Assert.Contains("foreground service: SpeedtrapAlertLocationService", output);
        var distances = Regex.Matches(output, @"overlay: Fixed speed camera \| (\d+) ").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        Assert.True(distances.Count > 5, output);
        Assert.Equal(distances.OrderByDescending(d => d), distances);
        Assert.Contains("speech: Fixed speed camera, speed limit 50", output);
        Assert.Matches(@"overlay: [^\n]*VoteWindowLikeButton", output);
        Assert.Contains("events TextView \"23\"", output);
    }
}
