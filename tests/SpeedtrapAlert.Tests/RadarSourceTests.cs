/*
 * Tests radar sources end to end. File sources in several formats are imported through a
 * CommunicationSystem, and online sources download from a local HttpListener. Sources are reloaded
 * from their binary caches with defaults applied, a sources list is saved and read by a fresh
 * manager, and stored passwords are encrypted and decrypted back. Each test writes into its own
 * temp folder and into the user's isolated store, and Dispose clears both. Completion must be
 * called before a source is handed to AddClient, so that the CommunicationCompleted event it waits
 * for is already subscribed.
 */
using System.IO.IsolatedStorage;
using System.Net;
using System.Net.Sockets;
using System.Text;
using BraveRia.Cryptography;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using BraveRia.SpeedtrapAlert.Speedtraps;
using SpeedtrapAlertAndroid.Communication;
using SpeedtrapAlertAndroid.FileRadarSource;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class RadarSourceTests : IDisposable
{
    readonly string _Folder = Directory.CreateTempSubdirectory("radar").FullName;
    /// <summary>
    /// xUnit creates a new class instance for each test, so each test gets its own
    /// CommunicationSystem, and its WebRequestFails count starts from zero.
    /// </summary>
    readonly CommunicationSystem _CommSystem = new() { UserAgentFactory = new UserAgentFactory("SpeedtrapAlert", "1.0"), APIKey = "key" };

    public void Dispose()
    {
        Directory.Delete(_Folder, true);
        // Removes the rs_ files and the sources list file from the isolated store, so that nothing
        // stored by one test is found by another.
        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
        foreach (var name in isoStore.GetFileNames("rs_*").Append(RadarSourcesManager.RADAR_SOURCES_FILENAME))
            if (isoStore.FileExists(name))
                isoStore.DeleteFile(name);
    }

    static Task<CommunicationStatus> Completion(RadarSource source)
    {
        // Continuations run asynchronously, so the awaiting test does not resume on the thread
        // that raises the event. TrySetResult lets a reused source raise the event again after an
        // earlier waiter has completed, without throwing.
        var done = new TaskCompletionSource<CommunicationStatus>(TaskCreationOptions.RunContinuationsAsynchronously);
        source.CommunicationCompleted += (s, e) => done.TrySetResult(e.Status);
        // A source that never reports completion fails the test with a timeout after 20 s instead
        // of hanging it.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(20));
    }

    /// <summary>
    /// Picks the file as the document picker hands it out and reads it the way the app adds a file
    /// source: the format from the name, unless the test names one.
    /// </summary>
    async Task<FileSource> Import(string fileName, byte[] content, RadarSourceFormat? format = null)
    {
        var path = Path.Combine(_Folder, fileName);
        File.WriteAllBytes(path, content);
        var source = new FileSource { Name = fileName, Url = Android.Net.Uri.FromDocumentFile(path).ToString(), Active = true };
        // The format is first set from the file name. The Navitel and GeoJson rows then override
        // it, because their names alone would not select those formats.
        source.SetFormatFromName(source.Name);
        if (format != null)
            source.DBFormat = format.Value;

        // Subscribed before AddClient, so a completion raised during that call is still caught.
        var completion = Completion(source);
        _CommSystem.AddClient(source, new Android.Content.ContextWrapper(null));
        Assert.Equal(CommunicationStatus.Success, await completion);
        return source;
    }

    /// <summary>
    /// Builds OV2 records. Each record is a type byte 2 and an int32 length, which is 13 (1 type
    /// byte, 4 length bytes, 4 longitude bytes and 4 latitude bytes) plus the name and its zero
    /// terminator. Coordinates are stored as integers in units of 1e-5 degrees, so 30.5 becomes
    /// 3050000. The name length equals its byte count only for ASCII names.
    /// </summary>
    static byte[] Ov2(params (double lon, double lat, string name)[] points)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        foreach (var (lon, lat, name) in points)
        {
            writer.Write((byte)2);
            writer.Write(13 + name.Length + 1);
            writer.Write((int)Math.Round(lon * 100000));
            writer.Write((int)Math.Round(lat * 100000));
            writer.Write(Encoding.ASCII.GetBytes(name));
            writer.Write((byte)0);
        }
        return stream.ToArray();
    }

    public static TheoryData<string, byte[], RadarSourceFormat?, int, double, double> Files => new()
    {
        { "cams.txt", Encoding.UTF8.GetBytes("X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n// fixed\n30.5,50.4,2,60,1,90\n30.6,abc,1,50,0,0\n"), null, 2, 60, 90 },
        { "cams.csv", Encoding.UTF8.GetBytes("30.5,50.4,\"Camera @60\",\"fixed\"\nnorth,50.4,\"Camera\"\n"), null, 0, 60, 0 },
        { "cams.ov2", Ov2((30.5, 50.4, "Camera @60"), (30.5, 95.0, "off the globe")), null, 0, 60, 0 },
        { "cams.gpx", Encoding.UTF8.GetBytes("<gpx xmlns=\"http://www.topografix.com/GPX/1/1\"><wpt lat=\"50.4\" lon=\"30.5\"><name>Camera @60</name></wpt><wpt lon=\"30.5\"><name>no latitude</name></wpt></gpx>"), null, 0, 60, 0 },
        { "cams.kml", Encoding.UTF8.GetBytes("<kml xmlns=\"http://www.opengis.net/kml/2.2\"><Document><Placemark><name>Camera @60</name><Point><coordinates>30.5,50.4,0</coordinates></Point></Placemark><Placemark><name>no point</name></Placemark></Document></kml>"), null, 0, 60, 0 },
        { "SpeedCam.txt", Encoding.UTF8.GetBytes("IDX,X,Y,TYPE,SPEED,DIRTYPE,DIRECTION\n7,30.5,50.4,2,60,1,90\n8,30.6,50.5\n"), RadarSourceFormat.Navitel, 2, 60, 90 },
        { "cams.json", Encoding.UTF8.GetBytes("{\"type\":\"FeatureCollection\",\"features\":[{\"type\":\"Feature\",\"id\":\"c1\",\"geometry\":{\"type\":\"Point\",\"coordinates\":[30.5,50.4]},\"properties\":{\"speedtrapType\":2,\"limit\":60,\"dir\":90,\"dirType\":1}},{\"type\":\"Feature\",\"geometry\":{\"type\":\"LineString\"}}]}"), RadarSourceFormat.GeoJson, 2, 60, 90 },
        // XZ of "30.5,50.4,1,60,1,90\nbad,line\n"
        { "cams.excam", Convert.FromBase64String("/Td6WFoAAAFpIt42AgAhARwAAAAQz1jMAQAcMzAuNSw1MC40LDEsNjAsMSw5MApiYWQsbGluZQoAAAAADcgS2QABMR1A3t2FkEKZDQEAAAAAAVla"), null, 1, 60, 90 },
    };

    [Theory]
    [MemberData(nameof(Files))]
    public async Task ImportedFileGivesItsSpeedtrapsAndSkipsTheMalformedRecord(string fileName, byte[] content, RadarSourceFormat? format, int type, double limit, double direction)
    {
        var imported = await Import(fileName, content, format);

        // Assert.Single shows that the malformed record is dropped while the import still succeeds
        // and counts just one speedtrap.
        var speedtrap = Assert.Single(imported.Speedtraps);
        // Five decimals matches the 1e-5 degree resolution of the OV2 coordinates.
        Assert.Equal(50.4, speedtrap.Latitude, 5);
        Assert.Equal(30.5, speedtrap.Longitude, 5);
        Assert.Equal(type, speedtrap.SpeedtrapType);
        Assert.Equal(limit, speedtrap.SpeedLimit);
        Assert.Equal(direction, speedtrap.Direction);
        Assert.Same(imported, speedtrap.Source);
        Assert.Equal(1, imported.TotalSpeedtraps);
        Assert.Null(imported.LastError);
        Assert.False(imported.Downloading);
        Assert.NotEqual(DateTime.MinValue, imported.LastUpdated);
    }

    [Fact]
    public async Task SourceDefaultsFillWhatTheFileLacks()
    {
        var imported = await Import("plain.csv", Encoding.UTF8.GetBytes("30.5,50.4,\"Camera\"\n"));
        // Set after the import, so the reload below must apply the source's default to the cached
        // record, which has no limit of its own.
        imported.DefaultSpeedLimit = 90;

        Assert.True(new RadarSourcesManager().LoadFromBinaryFiles(imported));

        var speedtrap = Assert.Single(imported.Speedtraps);
        Assert.Equal(90, speedtrap.SpeedLimit);
        // No default radar type was set, so the type is expected to be 0.
        Assert.Equal(0, speedtrap.SpeedtrapType);
    }

    [Fact]
    public async Task OnlineDatabaseDownloadsThroughTheCommunicationSystemAndReportsFailures()
    {
        int port;
        // Port 0 makes the TcpListener pick a free port. It is stopped at once, so that
        // HttpListener, which needs a concrete port in its prefix, can take it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();

        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        var requests = new List<string>();
        // Serves two fixed bodies and answers 404 for any other path. It logs each path with its
        // Authorization header, so the test can check the credentials that were sent.
        _ = Task.Run(async () =>
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                lock (requests)
                    requests.Add(context.Request.Url.AbsolutePath + " " + context.Request.Headers["Authorization"]);
                string body = context.Request.Url.AbsolutePath switch
                {
                    "/cams.txt" => "cam1,30.5,50.4,1,60,1,90\ncam2,30.6,50.5,2,80,0,0\n",
                    "/garbage.txt" => "this is no database\nnor is this\n",
                    _ => null
                };
                context.Response.StatusCode = body != null ? 200 : 404;
                if (body != null)
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });

        // The password is stored encrypted with the key built from Arcanum2. The request must
        // therefore carry the decrypted "driver:secret" in its Basic header.
        var online = new RadarSource
        {
            SourceType = RadarSourceType.Online,
            DBFormat = RadarSourceFormat.Igo8,
            Url = $"http://127.0.0.1:{port}/cams.txt",
            Login = "driver",
            Password = Encrypt.EncryptString("secret", new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2)))
        };
        IReadOnlyList<Speedtrap> loaded = null;
        online.SpeedtrapsLoaded += (s, list) => loaded = list;
        var completion = Completion(online);
        Assert.Equal(0, _CommSystem.AddClient(online));

        Assert.Equal(CommunicationStatus.Success, await completion);
        // Igo8 lines start with the id, so the ids cam1 and cam2 come from the first field, and
        // the second record's limit is 80.
        Assert.Equal(["cam1", "cam2"], loaded.Select(s => s.Id));
        Assert.Equal(80, loaded[1].SpeedLimit);
        Assert.Null(online.LastError);
        Assert.Contains("/cams.txt Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("driver:secret")), requests);

        // A 404 ends in Failed, puts the status code into LastError and leaves LastUpdated at
        // DateTime.MinValue.
        var missing = new RadarSource { SourceType = RadarSourceType.Online, DBFormat = RadarSourceFormat.Igo8, Url = $"http://127.0.0.1:{port}/missing.txt" };
        completion = Completion(missing);
        _CommSystem.AddClient(missing);
        Assert.Equal(CommunicationStatus.Failed, await completion);
        Assert.Contains("404", missing.LastError);
        Assert.Equal(DateTime.MinValue, missing.LastUpdated);

        // An update that parses nothing keeps the speedtraps and the cache of the last one.
        online.Url = $"http://127.0.0.1:{port}/garbage.txt";
        // The same source object is reused, so a new handler is added. The earlier handler's
        // TrySetResult is ignored.
        completion = Completion(online);
        _CommSystem.AddClient(online);
        Assert.Equal(CommunicationStatus.Failed, await completion);
        Assert.Equal(RadarSource.InvalidFormatMessage, online.LastError);
        Assert.Equal(2, online.Speedtraps.Count);
        // The communication system counts a failure after the source has told its own listeners.
        Assert.True(SpinWait.SpinUntil(() => _CommSystem.WebRequestFails == 2, 5000));
        // The binary cache written by the first download still holds cam1 and cam2.
        Assert.True(online.LoadFromBinaryFile());
        Assert.Equal(["cam1", "cam2"], online.Speedtraps.Select(s => s.Id));

        server.Stop();
    }

    [Fact]
    public async Task SourcesListSurvivesARestart()
    {
        var file = await Import("cams.txt", Encoding.UTF8.GetBytes("cam1,30.5,50.4,2,60,1,90\ncam2,30.6,50.5,1,50,0,0\n"));
        file.DefaultRadarType = 5;
        // Properties are set on the pocket source after it is created, to check that they survive
        // the round trip.
        var pocket = (PocketGPSWorldSource)RadarSourcesManager.CreateRadarSource(RadarSourceType.PocketGPSWorldUK, false);
        pocket.UsePMobiles = true;
        pocket.Login = "driver";
        pocket.Schedule = RadarSourceUpdate.Weekly;

        var manager = new RadarSourcesManager();
        manager.AddRadarSource(file);
        manager.AddRadarSource(pocket);
        // Puts the pocket source first. After the restart, the Order values 0 and 1 follow this
        // new order.
        manager.ReorderSources([pocket.Id, file.Id]);
        Assert.True(manager.SaveRadarSourcesList());

        // A fresh manager holds none of the first manager's state and must read everything back
        // from storage.
        var restarted = new RadarSourcesManager();
        Assert.True(restarted.LoadRadarSourcesList());
        var sources = restarted.Sources.ToArray();
        Assert.Equal([pocket.Id, file.Id], sources.Select(s => s.Id));
        Assert.Equal([0, 1], sources.Select(s => s.Order));

        var pocketBack = Assert.IsType<PocketGPSWorldSource>(sources[0]);
        Assert.True(pocketBack.UsePMobiles);
        Assert.Equal("driver", pocketBack.Login);
        Assert.Equal(RadarSourceUpdate.Weekly, pocketBack.Schedule);
        Assert.False(pocketBack.Active);
        Assert.True(pocketBack.IsProprietary);

        var fileBack = Assert.IsType<FileSource>(sources[1]);
        Assert.Equal(file.Url, fileBack.Url);
        Assert.Equal(5, fileBack.DefaultRadarType);
        Assert.True(fileBack.Active);
        Assert.Equal(file.LastUpdated, fileBack.LastUpdated);

        IReadOnlyList<Speedtrap> loaded = null;
        object sender = null;
        // The manager passes the source whose cache was loaded as the sender.
        restarted.SpeedtrapsLoaded += (s, list) => (sender, loaded) = (s, list);
        Assert.True(restarted.LoadFromBinaryFiles(fileBack));
        Assert.Same(fileBack, sender);
        Assert.Equal(["cam1", "cam2"], loaded.Select(s => s.Id));
        // Coordinates and quad keys read from the cache equal those of the imported source.
        Assert.Equal(file.Speedtraps.Select(s => (s.Latitude, s.Longitude, s.QuadKey)), loaded.Select(s => (s.Latitude, s.Longitude, s.QuadKey)));
        Assert.Equal(2, fileBack.TotalSpeedtraps);

        // The pocket source was never handed to the communication system in this test. Loading it
        // fails, and the failure is recorded in LastError.
        Assert.False(restarted.LoadFromBinaryFiles(pocketBack));
        Assert.NotNull(pocketBack.LastError);
    }

    [Fact]
    public void StoredPasswordIsEncryptedAndDecryptsBack()
    {
        // Built the same way as the key used for the online source's password above.
        var key = new string(Encoding.ASCII.GetChars(RadarSource.Arcanum2));

        var stored = Encrypt.EncryptString("päss word", key);

        Assert.DoesNotContain("päss", stored);
        // Encrypting the same text with the same key gives the same stored string each time. The
        // following line shows that non-ASCII text survives the round trip.
        Assert.Equal(stored, Encrypt.EncryptString("päss word", key));
        Assert.Equal("päss word", Encrypt.DecryptString(stored, key));
    }
}
