// Replacement for the app's API server: the /v1 endpoints the app calls (POI feedback, realtime reports and the
// realtime feed around a position, telemetry, the road network catalogue and its files, the online databases),
// answered from what it was sent and from the files of its data folder, over HTTPS on 127.0.0.1 with a
// certificate that it makes and trusts itself.
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace ApiServer
{
    public class Server
    {
        /// <summary>
        /// The port of the app's api_host setting.
        /// </summary>
        public const int DefaultPort = 5443;
        const string CertificateSubject = "CN=Speedtrap Alert API stand-in";

        /// <summary>
        /// Radius in metres of the realtime feed's range names (TrackingSystem asks again after 2 km).
        /// </summary>
        static readonly Dictionary<string, double> Ranges = new() { ["small"] = 5000, ["med"] = 20000, ["large"] = 50000 };

        public WebApplication App { get; private set; }
        public Store Store { get; private set; }

        /// <summary>
        /// Address and port, the value of the app's API host setting.
        /// </summary>
        public string Host { get; private set; }

        /// <summary>
        /// Serves on 127.0.0.1:port (0 takes a free port); reads road network zips from data/rn and databases
        /// from data/db.
        /// </summary>
        public static async Task<Server> StartAsync(int port, string dataFolder)
        {
            var server = new Server { Store = Store.Load(Path.Combine(dataFolder, "store.json")) };
            var certificate = TrustedCertificate();
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, port, l => l.UseHttps(certificate)));
            server.App = builder.Build();
            server.Map(Path.Combine(dataFolder, "rn"), Path.Combine(dataFolder, "db"));
            await server.App.StartAsync();
            server.Host = new Uri(server.App.Urls.First()).Authority;
            return server;
        }

        void Map(string roadNetworks, string databases)
        {
            App.MapGet("/v1/poi/feedback", (string id) =>
            {
                var feedbacks = Store.Snapshot(Store.Feedbacks).Where(f => f.SpeedtrapId == id).ToList();
                return FeatureCollection(feedbacks.Count == 0 ? [] : [Feature(id, feedbacks[^1].Lon, feedbacks[^1].Lat, Store.VotesOf(feedbacks))]);
            });
            App.MapPost("/v1/poi/feedback", (Feedback feedback) =>
            {
                Store.Add(Store.Feedbacks, feedback with { Time = DateTime.UtcNow });
                return Results.Ok();
            });
            App.MapGet("/v1/poi/realtime", (double lon, double lat, string range) =>
            {
                if (!Ranges.TryGetValue(range, out var radius))
                    return Results.BadRequest();

                var feedbacks = Store.Snapshot(Store.Feedbacks);
                return FeatureCollection(Store.Snapshot(Store.Reports).Where(r => Distance(lon, lat, r.Lon, r.Lat) <= radius).Select(r =>
                {
                    var votes = Store.VotesOf(feedbacks.Where(f => f.SpeedtrapId == r.Id));
                    return Feature(r.Id, r.Lon, r.Lat, new { speedtrapType = r.SpeedtrapType, limit = r.Limit, dir = r.Dir, dirType = r.DirType, time = r.Time, likes = votes.Likes, dislikes = votes.Dislikes });
                }));
            });
            App.MapPost("/v1/poi/realtime", (Report report) =>
            {
                var id = Guid.NewGuid().ToString();
                Store.Add(Store.Reports, report with { Id = id, Time = DateTime.UtcNow });
                return Results.Json(new { id });
            });
            App.MapPost("/v1/telemetry/entry", (JsonElement entry) =>
            {
                Store.Add(Store.Telemetry, entry);
                return Results.Ok();
            });
            App.MapGet("/v1/rn/list", (HttpRequest request) => Results.Text(Catalogue(roadNetworks, $"https://{request.Host}/v1/rn/files/"), "application/xml"));
            App.MapGet("/v1/rn/files/{name}", (string name) => FileOf(roadNetworks, name));
            App.MapGet("/v1/db/{type}", (string type) => FileOf(databases, type));
        }

        static IResult FeatureCollection(IEnumerable<object> features) => Results.Json(new { type = "FeatureCollection", features }, contentType: "application/geo+json");

        static object Feature(string id, double lon, double lat, object properties) =>
            new { type = "Feature", id, geometry = new { type = "Point", coordinates = new[] { lon, lat } }, properties };

        /// <summary>
        /// Great-circle distance in metres.
        /// </summary>
        static double Distance(double lon1, double lat1, double lon2, double lat2)
        {
            double rad = Math.PI / 180, dLat = (lat2 - lat1) * rad, dLon = (lon2 - lon1) * rad;
            double a = Math.Pow(Math.Sin(dLat / 2), 2) + Math.Cos(lat1 * rad) * Math.Cos(lat2 * rad) * Math.Pow(Math.Sin(dLon / 2), 2);
            return 2 * 6371000 * Math.Asin(Math.Sqrt(a));
        }

        /// <summary>
        /// The catalogue of the road network zips in folder, in the XML RoadNetworkManager.GetDownloadList reads.
        /// An entry's url leaves out ".zip", which the app adds.
        /// </summary>
        static string Catalogue(string folder, string urlBase)
        {
            var files = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.zip").Order() : Enumerable.Empty<string>();
            return new XElement("Contents", files.Select(path =>
            {
                var name = Path.GetFileNameWithoutExtension(path);
                var date = File.GetLastWriteTimeUtc(path);
                using var zip = ZipFile.OpenRead(path);
                return new XElement("File", new XAttribute("id", new Guid(MD5.HashData(Encoding.UTF8.GetBytes(name)))),
                    new XElement("url", urlBase + Uri.EscapeDataString(name)),
                    new XElement("title", name),
                    new XElement("size", zip.Entries.Sum(e => e.Length)),
                    new XElement("zipsize", new FileInfo(path).Length),
                    new XElement("date", date.ToString("s", CultureInfo.InvariantCulture)),
                    // A file written on a later day is a newer version.
                    new XElement("version", $"{date.Year}.{date.DayOfYear}"),
                    // The version of the road network format the app reads (RoadNetworkManager.ROADNETWORK_DB_VERSION).
                    new XElement("dbversion", 1));
            })).ToString();
        }

        static IResult FileOf(string folder, string name)
        {
            var path = Path.GetFullPath(Path.Combine(folder, Path.GetFileName(name)));
            return File.Exists(path) ? Results.File(path) : Results.NotFound();
        }

        /// <summary>
        /// The server's certificate for 127.0.0.1 and localhost: made once and kept in the user's certificate store,
        /// and added to the user's root store, which the .NET HTTPS clients of this user (the app's among them) trust.
        /// </summary>
        static X509Certificate2 TrustedCertificate()
        {
            using var my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            my.Open(OpenFlags.ReadWrite);
            var certificate = my.Certificates.Find(X509FindType.FindBySubjectDistinguishedName, CertificateSubject, false)
                .FirstOrDefault(c => c.HasPrivateKey && c.NotAfter > DateTime.Now.AddDays(1));
            if (certificate == null)
            {
                using var key = RSA.Create(2048);
                var request = new CertificateRequest(CertificateSubject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                var names = new SubjectAlternativeNameBuilder();
                names.AddIpAddress(IPAddress.Loopback);
                names.AddDnsName("localhost");
                request.CertificateExtensions.Add(names.Build());
                request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
                certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(5));
                my.Add(certificate);
            }

            using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
            root.Open(OpenFlags.ReadWrite);
            root.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
            return certificate;
        }
    }
}
