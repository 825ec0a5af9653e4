using System.IO.Compression;
using System.IO.IsolatedStorage;
using System.Text;
using Android.Content;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.Cryptography;
using BraveRia.SpeedtrapAlert;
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
public class DatabasesTests : IDisposable, IClassFixture<ApiServerFixture>
{
    const string Cameras = "cam1,30.5,50.4,1,60,1,90\ncam2,30.6,50.5,2,80,0,0\n";

    readonly string _Folder = Directory.CreateTempSubdirectory("databases").FullName;
    readonly int _Crashes;
    readonly ApiServerFixture _Server;
    readonly string _APIHost = RadarSource.APIHost;

    public DatabasesTests(ApiServerFixture fixture)
    {
        // The predefined databases come from the API server started for these tests.
        _Server = fixture;
        RadarSource.APIHost = _Server.Server.Host;

        if (Platform.Application is not AppPlus)
        {
            Platform.DataDirectory = Path.Combine(Path.GetTempPath(), "databases-tests-" + Environment.ProcessId);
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
        RadarSource.APIHost = _APIHost;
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

    static void AddFile(string path, int position, string total)
    {
        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_file));
        Assert.True(Ui.PickDocument(path));
        Until(() => Row(position) != null && Text(Row(position), Resource.Id.totalPi) == total);
    }

    static IMenu Popup(int position)
    {
        Assert.True(Ui.Tap(Row(position).FindViewById(Resource.Id.contextMenu)));
        return Platform.ShownPopupMenu.Menu;
    }

    /// <summary>
    /// A file picked through the menu becomes a file source whose speedtraps are loaded; the same file a second time
    /// is refused. The source's switch takes its speedtraps away and back.
    /// </summary>
    [Fact]
    public void A_picked_file_is_listed_and_its_switch_unloads_and_reloads_its_speedtraps()
    {
        var path = Write("cams.txt", Cameras);
        AddFile(path, 0, "2");

        var source = Assert.IsType<FileSource>(Assert.Single(App.Current.RadarSourcesManager.Sources));
        Assert.Equal("cams.txt", Text(Row(0), Resource.Id.name));
        Assert.Equal(2, Speedtraps(source));

        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_file));
        Assert.True(Ui.PickDocument(path));
        Assert.Contains("toast: This source is already in the list.", Platform.Log);
        Assert.Single(App.Current.RadarSourcesManager.Sources);

        var toggle = (CompoundButton)Row(0).FindViewById(Resource.Id.isActive);
        // The switch is off limits until the source is unloaded or loaded.
        Ui.Tap(toggle);
        Until(() => Speedtraps(source) == 0 && toggle.Clickable);
        Assert.False(source.Active);

        Ui.Tap(toggle);
        Until(() => Speedtraps(source) == 2);
        Assert.True(source.Active);
    }

    /// <summary>
    /// A picked zip archive lists its entries; the entry the user taps becomes a zip source read from the archive.
    /// </summary>
    [Fact]
    public void A_picked_zip_is_read_from_the_entry_the_user_chooses()
    {
        var path = Path.Combine(_Folder, "cams.zip");
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var (name, content) in new[] { ("readme.txt", "not a database"), ("db/cams.txt", Cameras) })
            {
                using var writer = new StreamWriter(zip.CreateEntry(name).Open());
                writer.Write(content);
            }
        }

        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_file));
        Assert.True(Ui.PickDocument(path));
        var entries = (RecyclerView)Ui.Find(Resource.Id.zipDialog_recyclerView);
        Until(() => Platform.RunOnUiThread(() => entries.GetAdapter()?.ItemCount) == 2);
        var entry = Platform.RunOnUiThread(() => entries.FindViewHolderForAdapterPosition(1).ItemView);
        Assert.Equal("cams.txt", Text(entry, Resource.Id.zipentryitem_name));
        Ui.Tap(entry);
        Until(() => Row(0) != null && Text(Row(0), Resource.Id.totalPi) == "2");

        var source = Assert.IsType<ZipFileSource>(Assert.Single(App.Current.RadarSourcesManager.Sources));
        Assert.Equal("db/cams.txt", source.Path);
        Assert.Equal("cams.txt", Text(Row(0), Resource.Id.name));
        Assert.Equal("cams.zip", Text(Row(0), Resource.Id.description));
        Assert.Equal(2, Speedtraps(source));
    }

    static string Password(RadarSource source) => Encrypt.DecryptString(source.Password, new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)));

    /// <summary>
    /// An online source is added through its dialog and fetched; its password is stored encrypted and shown again in
    /// its properties. A predefined source that needs a subscription opens the login dialog, then is fetched from the
    /// API server.
    /// </summary>
    [Fact]
    public void Online_and_predefined_sources_are_added_and_fetched()
    {
        var databases = Directory.CreateDirectory(Path.Combine(_Server.Folder, "db")).FullName;
        File.WriteAllText(Path.Combine(databases, "mine"), Cameras);
        File.WriteAllText(Path.Combine(databases, "PocketGPSWorldUK"), "-0.1,51.5,\"London\"\n");

        Assert.True(Platform.SelectOptionsItem(Resource.Id.dblist_add_online));
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_name), "My cameras");
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_url), $"https://{_Server.Server.Host}/v1/db/mine");
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_login), "driver");
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_password), "secret");
        Ui.Select((AdapterView)Ui.Find(Resource.Id.dbinfo_schedule), 4);
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => Row(0) != null && Text(Row(0), Resource.Id.totalPi) == "2");

        var online = Assert.Single(App.Current.RadarSourcesManager.Sources);
        Assert.Equal(("My cameras", "driver", RadarSourceUpdate.Weekly, RadarSourceFormat.Igo8), (online.Name, online.Login, online.Schedule, online.DBFormat));
        Assert.NotEqual("secret", online.Password);
        Assert.Equal("secret", Password(online));
        Assert.True(Ui.Tap(Row(0)));
        Assert.Equal("secret", ((TextView)Ui.Find(Resource.Id.dbinfo_password)).Text);
        Assert.True(Ui.TapDialogButton(-2));

        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_dblist_predefined));
        Assert.True(Ui.TapListItem((AdapterView)Ui.Find(Resource.Id.dbinfo_list), 10));
        Ui.Type((TextView)Ui.Find(Resource.Id.txtLogin), "subscriber");
        Ui.Type((TextView)Ui.Find(Resource.Id.txtPassw), "pass");
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => Row(1) != null && Text(Row(1), Resource.Id.totalPi) == "1");

        var pocket = Assert.IsType<PocketGPSWorldSource>(App.Current.RadarSourcesManager.Sources.Last());
        Assert.True(pocket.Active);
        Assert.Equal("PocketGPSWorld UK", Text(Row(1), Resource.Id.name));
        Assert.Equal("pass", Password(pocket));
        Assert.Equal(1, Speedtraps(pocket));
    }

    /// <summary>
    /// The menu of a file source reloads it, points it at another file and deletes it after asking; its properties
    /// dialog renames it and gives its speedtraps a default limit. A source still downloading goes on with a reload
    /// and can't be deleted until its update is stopped.
    /// </summary>
    [Fact]
    public void The_menu_of_an_entry_reloads_changes_the_file_deletes_and_the_properties_dialog_edits()
    {
        // Garmin CSV carries no limits: the dialog offers a default one.
        const string Csv = "30.5,50.4,\"cam1\"\n30.6,50.5,\"cam2\"\n";
        var path = Write("cams.csv", Csv);
        AddFile(path, 0, "2");
        var file = App.Current.RadarSourcesManager.Sources.Single();

        File.WriteAllText(path, "30.7,50.6,\"cam3\"\n");
        Assert.Null(Popup(0).FindItem(Resource.Id.dbentry_update));
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_remove));
        Until(() => Text(Row(0), Resource.Id.totalPi) == "1");

        Assert.True(Ui.Tap(Row(0)));
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_name), "Speed cameras");
        Ui.Type((TextView)Ui.Find(Resource.Id.dbinfo_limit), "30");
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => App.Current.DetectionSystem.Speedtraps.Any(s => s.Source == file && s.SpeedLimit == 30));
        Assert.Equal("Speed cameras", Text(Row(0), Resource.Id.name));

        var other = Write("other.csv", Csv);
        Popup(0);
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_change_path));
        Assert.True(Ui.PickDocument(other));
        Until(() => Text(Row(0), Resource.Id.totalPi) == "2");
        Assert.Equal(Android.Net.Uri.FromDocumentFile(other).ToString(), file.Url);

        // A server that takes the request and never answers keeps an online source downloading.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        var online = RadarSourcesManager.CreateRadarSource(RadarSourceType.Online, true);
        online.Url = $"http://{silent.LocalEndpoint}/cams.txt";
        Platform.RunOnUiThread(() =>
        {
            App.Current.RadarSourcesManager.AddRadarSource(online);
            App.Current.CommSystem.AddClient(online);
        });
        Until(() => online.Downloading);

        Assert.NotNull(Popup(1).FindItem(Resource.Id.dbentry_update));
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_delete));
        Assert.Equal("toast: The database could not be read.", Platform.Log[^1]);
        // A reload while it downloads leaves the download going, with nothing to report.
        var logged = Platform.Log.Count;
        using var reloaded = new ManualResetEventSlim();
        EventHandler onChanged = (s, e) => reloaded.Set();
        App.Current.DetectionSystem.SpeedtrapsChanged += onChanged;
        Popup(1);
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_remove));
        Assert.True(online.Downloading);
        // The reload asks for the download again once its speedtraps are removed, in the background: the update waits
        // for that, or it could end the download before the reload starts another.
        Assert.True(reloaded.Wait(10000));
        App.Current.DetectionSystem.SpeedtrapsChanged -= onChanged;
        Platform.WaitIdle();
        Popup(1);
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_update));
        Until(() => !online.Downloading);
        Assert.DoesNotContain("toast: The database could not be read.", Platform.Log.Skip(logged));

        Popup(1);
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_delete));
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => App.Current.RadarSourcesManager.Sources.SequenceEqual([file]));

        Popup(0);
        Assert.True(Ui.SelectPopupItem(Resource.Id.dbentry_delete));
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => !App.Current.RadarSourcesManager.Sources.Any() && Speedtraps(file) == 0);
        // The source leaves the list before its cache is deleted, in the same step on the UI thread.
        Platform.WaitIdle();
        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        Assert.False(isoStore.FileExists(file.FileName));
    }

    /// <summary>
    /// With database priority on, of two databases holding the same cameras only the first one warns; dragging the
    /// second one above it swaps them, and the order is what the app reads at its next start. With the option off,
    /// both warn.
    /// </summary>
    [Fact]
    public void Dragging_a_database_above_another_gives_it_priority_kept_for_the_next_start()
    {
        AddFile(Write("first.txt", Cameras), 0, "2");
        AddFile(Write("second.txt", Cameras), 1, "2");
        var (first, second) = (App.Current.RadarSourcesManager.Sources.First(), App.Current.RadarSourcesManager.Sources.Last());

        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_dblist_priority));
        Ui.Tap(Ui.Find(Resource.Id.db_prioritize));
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => Text(Row(1), Resource.Id.activePi) == "2");

        Assert.True(Platform.SelectOptionsItem(Resource.Id.menu_dblist_priority));
        Ui.Tap(Ui.Find(Resource.Id.db_prioritize));
        Assert.True(Ui.TapDialogButton(-1));
        Until(() => (Text(Row(0), Resource.Id.activePi), Text(Row(1), Resource.Id.activePi)) == ("2", "0"));

        // The list can be dragged once the option is applied.
        Until(() => Ui.Drag(List, 1, 0));
        Until(() => App.Current.RadarSourcesManager.Sources.First() == second
            && (Text(Row(0), Resource.Id.activePi), Text(Row(1), Resource.Id.activePi)) == ("2", "0"));
        Assert.Equal("second.txt", Text(Row(0), Resource.Id.name));

        // Leaving the screen saves the list, in the background; reading it while it is written would stop the save.
        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        var saved = isoStore.GetLastWriteTime(RadarSourcesManager.RADAR_SOURCES_FILENAME);
        Platform.PressBack();
        Until(() => isoStore.GetLastWriteTime(RadarSourcesManager.RADAR_SOURCES_FILENAME) > saved);
        var restarted = new RadarSourcesManager();
        Until(() => restarted.LoadRadarSourcesList() && restarted.Sources.Select(s => s.Id).SequenceEqual([second.Id, first.Id]));
    }

    /// <summary>
    /// The first run in the UK lists the PocketGPSWorld UK database and asks for its login: given, the database is
    /// switched on and fetched, its password stored encrypted.
    /// </summary>
    [Fact]
    public void The_first_run_in_the_UK_asks_for_the_PocketGPSWorld_login()
    {
        File.WriteAllText(Path.Combine(_Folder, "script.txt"), "tap button\ngrant\ntap button\ngrant\ndeny\nscreen\nbutton positive\n" +
            "type txtLogin subscriber\ntype txtPassw pass\nbutton positive\nwait 1\ndrawer navigation_settings\npref Databases\nscreen\n");
        var data = Path.Combine(_Folder, "data");
        var start = new System.Diagnostics.ProcessStartInfo("dotnet", [typeof(AndroidHost.ScriptRunner).Assembly.Location, "--data", data, Path.Combine(_Folder, "script.txt")])
        {
            RedirectStandardOutput = true
        };
        start.Environment["LC_ALL"] = "en_GB.UTF-8";
        using var host = System.Diagnostics.Process.Start(start);
        string output = host.StandardOutput.ReadToEnd();
        host.WaitForExit();

        Assert.True(host.ExitCode == 0, output);
        Assert.Contains("dialog PocketGPSWorld setup Do you have a PocketGPSWorld account? [positive: Yes] [negative: No]", output);
        Assert.Contains("http: GET https://127.0.0.1:5443/v1/db/PocketGPSWorldUK", output);
        // On, whether the server answered or not (the failure mark).
        Assert.Matches("name TextView \"PocketGPSWorld UK\"\\s+(updateFailed TextView\\s+)?isActive SwitchCompat \\(on\\)", output);
        var stored = System.Xml.Linq.XElement.Load(Directory.GetFiles(data, RadarSourcesManager.RADAR_SOURCES_FILENAME, SearchOption.AllDirectories).Single()).Elements().Single();
        Assert.Equal("subscriber", (string)stored.Element("Login"));
        Assert.Equal("pass", Encrypt.DecryptString((string)stored.Element("Password"), new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2))));
    }
}
