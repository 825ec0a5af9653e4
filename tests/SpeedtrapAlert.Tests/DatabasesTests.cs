using System.IO.Compression;
using System.IO.IsolatedStorage;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.FileRadarSource;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The databases screen, opened by its action as the settings screen opens it, in the app started as the
/// phone starts it, and driven through the user's taps.
/// </summary>
public class DatabasesTests : IDisposable
{
    const string Cameras = "cam1,30.5,50.4,1,60,1,90\ncam2,30.6,50.5,2,80,0,0\n";

    readonly string _Folder = Directory.CreateTempSubdirectory("databases").FullName;
    readonly int _Crashes;

    public DatabasesTests()
    {
        if (Platform.Application == null)
        {
            Platform.DataDirectory = Path.Combine(Path.GetTempPath(), "databases-tests-appdata");
            Platform.StartApplication();
        }

        _Crashes = Platform.Crashes.Count;
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.ReadExternalStorage);
        Platform.RunOnUiThread(() => Platform.Application.StartActivity(new Intent("com.braveria.speedtraps.settings.databases").AddFlags(ActivityFlags.NewTask)));
        Platform.WaitIdle();
        Assert.IsType<DatabasesActivity>(Platform.CurrentActivity);
    }

    public void Dispose()
    {
        Platform.RunOnUiThread(() => Platform.CurrentActivity?.Finish());
        Platform.WaitIdle();
        var manager = App.Current.RadarSourcesManager;
        foreach (var source in manager.Sources)
        {
            App.Current.DetectionSystem.RemoveSpeedtraps(source);
            manager.RemoveRadarSource(source);
        }

        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        if (isoStore.FileExists(RadarSourcesManager.RADAR_SOURCES_FILENAME))
            isoStore.DeleteFile(RadarSourcesManager.RADAR_SOURCES_FILENAME);
        Directory.Delete(_Folder, true);
        Assert.Equal(_Crashes, Platform.Crashes.Count);
    }

    static RecyclerView List => (RecyclerView)Ui.Find(Resource.Id.dblist_list);

    static View Row(int position) => Platform.RunOnUiThread(() => List.FindViewHolderForAdapterPosition(position)?.ItemView);

    static string Text(View view, int id) => Platform.RunOnUiThread(() => view.FindViewById<TextView>(id).Text);

    static void Until(Func<bool> condition)
    {
        Assert.True(SpinWait.SpinUntil(() =>
        {
            Platform.WaitIdle();
            return condition();
        }, 10000));
    }

    static int Speedtraps(RadarSource source) => App.Current.DetectionSystem.Speedtraps.Count(s => s.Source == source);

    string Write(string name, string content)
    {
        var path = Path.Combine(_Folder, name);
        File.WriteAllText(path, content);
        return path;
    }

    /// <summary>
    /// A file picked through the menu becomes a file source whose speedtraps are loaded; the same file a second time
    /// is refused. The source's switch takes its speedtraps away and back.
    /// </summary>
    [Fact]
    public void A_picked_file_is_listed_and_its_switch_unloads_and_reloads_its_speedtraps()
    {
        var path = Write("cams.txt", Cameras);
        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_file));
        Assert.True(Ui.PickDocument(path));
        Until(() => Row(0) != null && Text(Row(0), Resource.Id.totalPi) == "2");

        var source = Assert.IsType<FileSource>(Assert.Single(App.Current.RadarSourcesManager.Sources));
        Assert.Equal("cams.txt", Text(Row(0), Resource.Id.name));
        Assert.Equal(2, Speedtraps(source));

        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_file));
        Assert.True(Ui.PickDocument(path));
        Assert.Contains("toast: This source is already in the list.", Platform.Log);
        Assert.Single(App.Current.RadarSourcesManager.Sources);

        var toggle = (CompoundButton)Row(0).FindViewById(Resource.Id.isActive);
        Ui.Tap(toggle);
        Until(() => Speedtraps(source) == 0);
        Assert.False(source.Active);

        Ui.Tap(toggle);
        Until(() => Speedtraps(source) == 2);
        Assert.True(source.Active);
    }
}
