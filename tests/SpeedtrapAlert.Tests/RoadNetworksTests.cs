using System.IO.Compression;
using System.IO.IsolatedStorage;
using Android.Content;
using Android.Locations;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.RoadNetwork;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.RoadNetwork.Manager;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.Communication;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.RoadNetwork;
using SpeedtrapAlertAndroid.Services;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The road networks screen, opened by its action as the settings screen opens it, in the app started as the phone
/// starts it, with the API server of the app's api_host setting serving the catalogue and the zips.
/// </summary>
public class RoadNetworksTests : IDisposable
{
    readonly string _Data = Directory.CreateTempSubdirectory("roadnetworks").FullName;
    readonly int _Crashes;
    readonly long _Start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    int _Fixes;
    ApiServer.Server _Server;
    Android.App.Activity _Main;

    public RoadNetworksTests()
    {
        if (Platform.Application == null)
        {
            Platform.DataDirectory = Path.Combine(Path.GetTempPath(), "roadnetworks-tests-" + Environment.ProcessId);
            Platform.StartApplication();
        }

        _Crashes = Platform.Crashes.Count;
        Directory.CreateDirectory(Path.Combine(_Data, "rn"));
    }

    public void Dispose()
    {
        Platform.NetworkTransport = Android.Net.TransportType.Wifi;
        Close();
        if (_Main != null)
        {
            Platform.RunOnUiThread(_Main.Finish);
            App.Context.StartService(new Intent(App.Context, typeof(SpeedtrapAlertLocationService)).SetAction(SpeedtrapAlertLocationService.ACTION_STOPFOREGROUND));
            Platform.WaitIdle();
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.AccessFineLocation);
            Platform.GrantedPermissions.Remove(Android.Manifest.Permission.BluetoothConnect);
        }
        var manager = App.Current.RoadNetworkManager;
        foreach (var file in manager.Files.ToArray())
        {
            App.Current.DetectionSystem.RemoveRoadNetworks(file.Id);
            manager.RemoveRoadNetworkFile(file);
        }

        using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            isoStore.DeleteFile(RoadNetworkManager<RoadNetworkFile>.ROAD_NETWORKS_FILENAME);
        _Server?.App.DisposeAsync().AsTask().Wait();
        Directory.Delete(_Data, true);
        Assert.Equal(_Crashes, Platform.Crashes.Count);
    }

    /// <summary>
    /// A zip in the server's folder holding a town's two ways: Main Street (30 km/h) from 50°N 10°E east to the
    /// junction at 10.01°E, then the Ring Road (70 km/h) to 10.02°E; dated as the server versions it.
    /// </summary>
    void WriteTown(DateTime date)
    {
        var west = new OSMNode(50, 10);
        var junction = new OSMNode(50, 10.01);
        var east = new OSMNode(50, 10.02);
        var path = Path.Combine(_Data, "rn", "Town.zip");
        File.Delete(path);
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry("town.rndb").Open())
            OSMRoadNetwork.Write(stream, [
                new OSMWay { Id = 1, Name = "Main Street", MaxSpeedForward = 30, MaxSpeedBackward = 30, Nodes = [west, junction] },
                new OSMWay { Id = 2, Name = "Ring Road", MaxSpeedForward = 70, MaxSpeedBackward = 70, Nodes = [junction, east] }]);
        File.SetLastWriteTimeUtc(path, date);
    }

    void StartServer() => _Server = ApiServer.Server.StartAsync(ApiServer.Server.DefaultPort, _Data).Result;

    static void Open()
    {
        Platform.RunOnUiThread(() => Platform.Application.StartActivity(new Intent("com.braveria.speedtraps.settings.roadnetworks").AddFlags(ActivityFlags.NewTask)));
        Platform.WaitIdle();
        Assert.IsType<RoadNetworksActivity>(Platform.CurrentActivity);
    }

    /// <summary>
    /// Back until the screen is left: a dialog on it takes a press first.
    /// </summary>
    static void Close()
    {
        for (int i = 0; i < 3 && Platform.CurrentActivity is RoadNetworksActivity; i++)
            Platform.PressBack();
    }

    static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(() =>
    {
        Platform.WaitIdle();
        return condition();
    }, 10000));

    static View Row(int id, int position) => Platform.RunOnUiThread(() => ((RecyclerView)Ui.Find(id)).FindViewHolderForAdapterPosition(position)?.ItemView);

    static T View<T>(View row, int id) where T : View => Platform.RunOnUiThread(() => row.FindViewById<T>(id));

    static string Text(View row, int id) => Platform.RunOnUiThread(() => row.FindViewById<TextView>(id).Text);

    static bool Shown(View row, int id) => Platform.RunOnUiThread(() => row.FindViewById(id).Visibility == ViewStates.Visible);

    /// <summary>
    /// Add: the catalogue's entry picked in the picker dialog; on Wi-Fi the download starts at once.
    /// </summary>
    static void Pick()
    {
        Until(() => App.Current.CommSystem.ActiveClients.Length == 0);
        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_rn_action_add));
        Assert.Equal("Town", Text(Row(Resource.Id.roadNetworksPicker, 0), Resource.Id.name));
        Assert.True(Ui.Tap(View<TextView>(Row(Resource.Id.roadNetworksPicker, 0), Resource.Id.name)));
    }

    static RoadNetworkFile Town => App.Current.RoadNetworkManager.Files.Single();

    static bool Stored(string fileName)
    {
        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        return isoStore.FileExists(fileName);
    }

    /// <summary>
    /// The stored list of road networks; empty while the app writes it.
    /// </summary>
    static string StoredList()
    {
        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        try
        {
            using var reader = new StreamReader(isoStore.OpenFile(RoadNetworkManager<RoadNetworkFile>.ROAD_NETWORKS_FILENAME, FileMode.Open, FileAccess.Read));
            return reader.ReadToEnd();
        }
        catch (IsolatedStorageException)
        {
            return "";
        }
    }

    /// <summary>
    /// The network switched on or off in the list, and the list saved with it.
    /// </summary>
    static void Switch(bool on)
    {
        Open();
        var toggle = View<CompoundButton>(Row(Resource.Id.roadNetworksList, 0), Resource.Id.isActive);
        Ui.Tap(toggle);
        Assert.Equal(on, Platform.RunOnUiThread(() => toggle.Checked));
        Until(() => StoredList().Contains($"<Active>{on}</Active>"));
        Close();
    }

    /// <summary>
    /// The main screen's speed limit sign (null while hidden, "no sign" off the main screen) after the next fixes of a drive east along Main Street
    /// at 50 km/h, a fix a second, until it shows the limit or ten fixes have passed (the tracking takes some to trust
    /// the heading).
    /// </summary>
    string DriveOn(string limit)
    {
        string shown = null;
        for (int i = 0; i < 10 && (i == 0 || shown != limit); i++)
        {
            _Fixes++;
            Platform.FeedLocation(new Location(LocationManager.GpsProvider)
            {
                Latitude = 50, Longitude = 10.001 + 0.000194 * _Fixes, Accuracy = 5, Time = _Start + 1000 * _Fixes
            });
            SpinWait.SpinUntil(() =>
            {
                Platform.WaitIdle();
                shown = Platform.RunOnUiThread(() => Platform.CurrentActivity.FindViewById(Resource.Id.speedLimitSign) is not SpeedLimitSign sign ? "no sign"
                    : sign.Visibility == ViewStates.Visible ? sign.SpeedLimit : null);
                return shown == limit;
            }, 1000);
        }
        return shown;
    }

    /// <summary>
    /// The catalogue lists the server's network; off Wi-Fi the download asks first, and No starts nothing; once
    /// downloaded it is active and stored, and a fix on one of its ways shows that way's limit on the main screen;
    /// switched off, the limit goes; switched on again, it comes back.
    /// </summary>
    [Fact]
    public void A_network_from_the_catalogue_is_downloaded_and_gives_the_main_screen_its_limits()
    {
        WriteTown(DateTime.UtcNow);
        StartServer();
        Platform.NetworkTransport = Android.Net.TransportType.Cellular;
        Open();

        Pick();
        Assert.Equal("You are not on Wi-Fi. Download anyway?", Platform.RunOnUiThread(() => ((AndroidX.AppCompat.App.AlertDialog)Platform.ShownDialogs.Last()).Message));
        Assert.True(Ui.TapDialogButton(-2));
        Assert.Empty(App.Current.RoadNetworkManager.Files);
        Pick();
        Assert.True(Ui.TapDialogButton(-1));

        Until(() => App.Current.RoadNetworkManager.Files.Count == 1 && Town.LoadState == RoadNetworkFileLoadState.Loaded);
        var row = Row(Resource.Id.roadNetworksList, 0);
        Until(() => Platform.RunOnUiThread(() => View<CompoundButton>(row, Resource.Id.isActive).Checked));
        Assert.Equal("Town", Text(row, Resource.Id.name));
        Assert.True(Stored(Town.FileName));
        Until(() => StoredList().Contains(Town.Id.ToString()));

        Close();
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.AccessFineLocation);
        Platform.GrantedPermissions.Add(Android.Manifest.Permission.BluetoothConnect);
        _Main = Platform.Launch();
        Until(() => App.ServiceIsRunning);
        // The first run's other questions (background location, no databases yet): not now.
        while (Platform.AnswerPermissionRequest(false))
        {
        }
        if (Platform.RunOnUiThread(() => Platform.ShownDialogs.Count) > 0)
            Assert.True(Ui.TapDialogButton(-2));
        Assert.Equal("30", DriveOn("30"));

        Switch(false);
        Assert.Null(DriveOn(null));
        Switch(true);
        Assert.Equal("30", DriveOn("30"));
    }

    /// <summary>
    /// A catalogue version newer than the downloaded one offers the update, which downloads it again; then the
    /// network is deleted, with the question first: gone from the list, the storage and the stored list.
    /// </summary>
    [Fact]
    public void A_newer_version_in_the_catalogue_is_offered_and_updated_and_the_network_deleted()
    {
        WriteTown(DateTime.UtcNow.AddDays(-1));
        StartServer();
        Open();
        Pick();
        Until(() => App.Current.RoadNetworkManager.Files.Count == 1 && Town.LoadState == RoadNetworkFileLoadState.Loaded);
        Assert.False(Shown(Row(Resource.Id.roadNetworksList, 0), Resource.Id.update));
        var downloaded = Text(Row(Resource.Id.roadNetworksList, 0), Resource.Id.version);
        Close();

        var today = DateTime.UtcNow;
        WriteTown(today);
        Open();
        Until(() => Shown(Row(Resource.Id.roadNetworksList, 0), Resource.Id.update));
        Assert.Contains($"ver. {today.Year}.{today.DayOfYear} ", Text(Row(Resource.Id.roadNetworksList, 0), Resource.Id.version));
        Assert.NotEqual(downloaded, Text(Row(Resource.Id.roadNetworksList, 0), Resource.Id.version));
        Ui.Tap(View<ImageButton>(Row(Resource.Id.roadNetworksList, 0), Resource.Id.update));
        Until(() => !Town.UpdateRequired && Town.LoadState == RoadNetworkFileLoadState.Loaded
            && !Shown(Row(Resource.Id.roadNetworksList, 0), Resource.Id.update));
        Until(() => StoredList().Contains($"<Version>{(today.Year << 16) + today.DayOfYear}</Version>"));
        var fileName = Town.FileName;
        Assert.True(Stored(fileName));

        Ui.Tap(View<ImageButton>(Row(Resource.Id.roadNetworksList, 0), Resource.Id.contextMenu));
        Assert.True(Ui.SelectPopupItem(Resource.Id.rn_popup_delete));
        Assert.Equal("Delete this road network?", Platform.RunOnUiThread(() => ((AndroidX.AppCompat.App.AlertDialog)Platform.ShownDialogs.Last()).Message));
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => App.Current.RoadNetworkManager.Files.Count == 0 && Row(Resource.Id.roadNetworksList, 0) == null);
        Assert.False(Stored(fileName));
        Assert.DoesNotContain("<Name>", StoredList());
    }

    /// <summary>
    /// A catalogue that can't be fetched (no server) is told, and again on Add, and fills the shown dialog once it
    /// can; a download cancelled from its row's menu while it is being unpacked leaves no network and tells why.
    /// </summary>
    [Fact]
    public void An_unreachable_catalogue_is_told_and_a_cancelled_download_leaves_no_network()
    {
        int logged = Platform.Log.Count;
        Open();
        Until(() => Platform.Log.Skip(logged).Contains("toast: Download failed."));
        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_rn_action_add));
        Until(() => Platform.Log.Skip(logged).Count(l => l == "toast: Download failed.") == 2);

        // The network's file: 2 MB that the unpacking reads for a while.
        using (var zip = ZipFile.Open(Path.Combine(_Data, "rn", "Town.zip"), ZipArchiveMode.Create))
        using (var stream = zip.CreateEntry("town.rndb").Open())
            stream.Write(new byte[2 << 20]);
        StartServer();
        // Fetched again on Add, the catalogue fills the dialog that is already shown.
        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_rn_action_add));
        Until(() => Row(Resource.Id.roadNetworksPicker, 0) is View row && Text(row, Resource.Id.name) == "Town");
        Close();
        // The unpacking, on its own thread, is held at its start until the cancel has been tapped.
        using var unpacking = new ManualResetEventSlim();
        using var cancelled = new ManualResetEventSlim();
        EventHandler<CommSystemVisualizationEventArgs> hold = (s, e) =>
        {
            if (e.Status == CommunicationStatus.Progress && !Platform.IsUiThread)
            {
                unpacking.Set();
                cancelled.Wait(10000);
            }
        };
        App.Current.CommSystem.Visualization += hold;
        try
        {
            Open();
            Pick();
            Assert.True(unpacking.Wait(10000));
            Ui.Tap(View<ImageButton>(Row(Resource.Id.roadNetworksList, 0), Resource.Id.contextMenu));
            Assert.True(Ui.SelectPopupItem(Resource.Id.rn_popup_cancel));
        }
        finally
        {
            cancelled.Set();
            App.Current.CommSystem.Visualization -= hold;
        }

        Until(() => Text(Row(Resource.Id.roadNetworksList, 0), Resource.Id.error) == "Download cancelled.");
        Assert.Equal(RoadNetworkFileLoadState.NotLoaded, Town.LoadState);
        Assert.False(Stored(Town.FileName));
        Assert.False(Platform.RunOnUiThread(() => View<CompoundButton>(Row(Resource.Id.roadNetworksList, 0), Resource.Id.isActive).Checked));
    }
}
