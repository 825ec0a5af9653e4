using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using BraveRia.Cryptography;
using BraveRia.Mvvm;
using BraveRia.Spherical;
using BraveRia.Spherical.Grid;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Speedtraps;

namespace BraveRia.SpeedtrapAlert.RadarSources
{
    /// <summary>
    /// One speedtrap database. As a communication client it fetches its content (online sources by
    /// HTTP GET of SourceUrl, file sources through their ReadFileStream), parses it by format, keeps
    /// the speedtraps, caches them in the binary format in isolated storage and hands them on through
    /// SpeedtrapsLoaded. The XElement constructor reads what ToXml writes.
    /// </summary>
    public class RadarSource : ModelDataContext, ICommunicationClient, IRadarSourceBase
    {
        /// <summary>
        /// Index = position of the format spinner, in the order of db_format_names.
        /// </summary>
        public static RadarSourceFormat[] DatabaseFormats { get; } = (RadarSourceFormat[])Enum.GetValues(typeof(RadarSourceFormat));

        /// <summary>
        /// Index = position in the predefined databases list (predefined_database_names).
        /// </summary>
        public static RadarSourceType[] DatabaseTypes { get; } =
        [
            RadarSourceType.SpeedcamOnlineRusIgo8ExVer1,
            RadarSourceType.SpeedcamOnlineKzIgo8ExVer1,
            RadarSourceType.SpeedcamOnlineAzIgo8ExVer1,
            RadarSourceType.SpeedcamOnlineGeIgo8ExVer1,
            RadarSourceType.RusAdditionalGeoJson,
            RadarSourceType.FranceGeoJson,
            RadarSourceType.FranceOfflineRealtimesGeoJson,
            RadarSourceType.ItalyGeoJson,
            RadarSourceType.BelgiumGeoJson,
            RadarSourceType.IsraelGeoJson,
            RadarSourceType.PocketGPSWorldUK,
            RadarSourceType.PocketGPSWorldEU,
            RadarSourceType.PocketGPSWorldAusNz
        ];

        /// <summary>
        /// Key material of the stored passwords (Encrypt), as ASCII.
        /// </summary>
        public static byte[] Arcanum2 { get; } = Encoding.ASCII.GetBytes("r7Vq2LmX9tKc4WzPa8NfJ3yHs6BdQe5U");

        /// <summary>
        /// Host of the app's API server. Sources without an Url of their own (the predefined ones)
        /// download from https://{APIHost}/v1/db/{SourceType}, and they alone send the API key.
        /// </summary>
        public static string APIHost { get; set; }

        public static string InvalidFormatMessage = "The database could not be read.";

        protected CancellationTokenSource _Cancellation;

        public event EventHandler<CommunicationCompletedEventArgs> CommunicationCompleted;
        public event EventHandler<CommunicationProgressEventArgs> CommunicationProgress;
        /// <summary>
        /// The whole set of speedtraps of this source, after a download or a cache load; the
        /// receiver replaces what it holds from this source.
        /// </summary>
        public event EventHandler<IReadOnlyList<Speedtrap>> SpeedtrapsLoaded;

        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
        public string Description { get; set; }
        public string Credits { get; set; }
        /// <summary>
        /// Online URL or content URI; empty for sources of the API server.
        /// </summary>
        public string Url { get; set; }
        /// <summary>
        /// Entry inside a zip archive.
        /// </summary>
        public string Path { get; set; }
        public RadarSourceType SourceType { get; set; }
        public RadarSourceFormat DBFormat { get; set; }
        public int DefaultRadarType { get; set; } = 1;
        public double DefaultSpeedLimit { get; set; }
        public string Login { get; set; }
        /// <summary>
        /// Encrypted with Encrypt and Arcanum2; null when there is none.
        /// </summary>
        public string Password { get; set; }
        public RadarSourceUpdate Schedule { get; set; }
        /// <summary>
        /// A source the user adds is in use (the screens that add one load it at once).
        /// </summary>
        public bool Active { get; set; } = true;
        /// <summary>
        /// Priority: the position in the sources list, 0 first.
        /// </summary>
        public int Order { get; set; }
        public int TotalSpeedtraps { get; set; }
        public int ActiveSpeedtraps { get; set; }
        /// <summary>
        /// Local time of the last successful update; MinValue when there is no cache yet.
        /// </summary>
        public DateTime LastUpdated { get; protected set; } = DateTime.MinValue;
        /// <summary>
        /// Null after a successful update.
        /// </summary>
        public string LastError { get; protected set; }
        public bool Downloading { get; protected set; }
        public IReadOnlyList<Speedtrap> Speedtraps { get; protected set; } = [];

        public CommunicationClientType CommClientType { get; set; } = CommunicationClientType.RadarSource;
        public ShowCommunicationProgress ShowProgress { get; set; } = ShowCommunicationProgress.AlwaysIndeterminate;
        public WebClientAction Action { get; set; } = WebClientAction.Download;

        public bool IsRealtime => SourceType == RadarSourceType.RealtimeVer1 || SourceType == RadarSourceType.RealtimeVer2;
        /// <summary>
        /// The predefined databases: their URL, format and credentials are not the user's to edit.
        /// </summary>
        public bool IsProprietary => SourceType >= RadarSourceType.SpeedcamOnlineRusIgo8ExVer1 && SourceType < RadarSourceType.MaxValue;
        public bool OnlineSource => SourceType == RadarSourceType.Personal || SourceType == RadarSourceType.Online || IsProprietary;
        /// <summary>
        /// Sources of the API server, whose POIs have feedback there.
        /// </summary>
        public bool SupportsStatsUpdate => SourceType == RadarSourceType.Personal || IsRealtime;
        /// <summary>
        /// Feedback on a POI goes to the API server with its id, database and position (PostFeedback),
        /// whatever its database; only the server's own sources read their stats back.
        /// </summary>
        public bool AllowsReporting => true;

        /// <summary>
        /// Whether the source should be fetched rather than loaded from its cache, by its Schedule.
        /// </summary>
        public bool UpdateDue => LastUpdated == DateTime.MinValue || Schedule switch
        {
            RadarSourceUpdate.Start => true,
            RadarSourceUpdate.Daily => DateTime.Now - LastUpdated >= TimeSpan.FromDays(1),
            RadarSourceUpdate.TwiceWeek => DateTime.Now - LastUpdated >= TimeSpan.FromDays(3.5),
            RadarSourceUpdate.Weekly => DateTime.Now - LastUpdated >= TimeSpan.FromDays(7),
            RadarSourceUpdate.Monthly => DateTime.Now - LastUpdated >= TimeSpan.FromDays(30),
            _ => false
        };

        /// <summary>
        /// The binary cache in isolated storage.
        /// </summary>
        public string FileName => "rs_" + Id.ToString() + ".rsdb";

        /// <summary>
        /// The URL actually opened.
        /// </summary>
        protected virtual string SourceUrl => string.IsNullOrEmpty(Url) ? $"https://{APIHost}/v1/db/{SourceType}" : Url;

        protected virtual bool UseLogin => !string.IsNullOrEmpty(Login);

        /// <summary>
        /// The format the content is parsed in: DBFormat, or for DefinedBySourceType the one of the
        /// source type.
        /// </summary>
        protected RadarSourceFormat ContentFormat => DBFormat != RadarSourceFormat.DefinedBySourceType ? DBFormat : SourceType switch
        {
            RadarSourceType.RusAdditionalGeoJson or RadarSourceType.FranceGeoJson or RadarSourceType.FranceOfflineRealtimesGeoJson or
            RadarSourceType.ItalyGeoJson or RadarSourceType.BelgiumGeoJson or RadarSourceType.IsraelGeoJson or
            RadarSourceType.RealtimeVer1 or RadarSourceType.RealtimeVer2 => RadarSourceFormat.GeoJson,
            RadarSourceType.PocketGPSWorldUK or RadarSourceType.PocketGPSWorldEU or RadarSourceType.PocketGPSWorldAusNz => RadarSourceFormat.GarminCSV,
            _ => RadarSourceFormat.Igo8
        };

        public RadarSource()
        {
        }

        public RadarSource(XElement xElement)
        {
            Id = (Guid?)xElement.Attribute("Id") ?? Id;
            Active = (bool?)xElement.Element(nameof(Active)) ?? false;
            Order = (int?)xElement.Element(nameof(Order)) ?? 0;
            Name = (string)xElement.Element(nameof(Name));
            Description = (string)xElement.Element(nameof(Description));
            Credits = (string)xElement.Element(nameof(Credits));
            Url = (string)xElement.Element(nameof(Url));
            Path = (string)xElement.Element(nameof(Path));
            SourceType = ReadEnum<RadarSourceType>(xElement, nameof(SourceType));
            DBFormat = ReadEnum<RadarSourceFormat>(xElement, nameof(DBFormat));
            DefaultRadarType = (int?)xElement.Element(nameof(DefaultRadarType)) ?? DefaultRadarType;
            DefaultSpeedLimit = (double?)xElement.Element(nameof(DefaultSpeedLimit)) ?? 0;
            Login = (string)xElement.Element(nameof(Login));
            Password = (string)xElement.Element(nameof(Password));
            Schedule = ReadEnum<RadarSourceUpdate>(xElement, nameof(Schedule));
            LastUpdated = (DateTime?)xElement.Element(nameof(LastUpdated)) ?? DateTime.MinValue;
            LastError = (string)xElement.Element(nameof(LastError));
        }

        static T ReadEnum<T>(XElement xElement, string name) where T : struct, Enum =>
            Enum.TryParse((string)xElement.Element(name), out T value) ? value : default;

        /// <summary>
        /// The element is named after the runtime type, which RadarSourcesManager creates back from
        /// it. Null values are left out.
        /// </summary>
        public virtual XElement ToXml()
        {
            return new XElement(GetType().Name,
                new XAttribute("Id", Id),
                new XElement(nameof(Active), Active),
                new XElement(nameof(Order), Order),
                Item(nameof(Name), Name),
                Item(nameof(Description), Description),
                Item(nameof(Credits), Credits),
                Item(nameof(Url), Url),
                Item(nameof(Path), Path),
                new XElement(nameof(SourceType), SourceType),
                new XElement(nameof(DBFormat), DBFormat),
                new XElement(nameof(DefaultRadarType), DefaultRadarType),
                new XElement(nameof(DefaultSpeedLimit), DefaultSpeedLimit),
                Item(nameof(Login), Login),
                Item(nameof(Password), Password),
                new XElement(nameof(Schedule), Schedule),
                new XElement(nameof(LastUpdated), LastUpdated),
                Item(nameof(LastError), LastError));
        }

        static XElement Item(string name, string value) => value == null ? null : new XElement(name, value);

        public static bool RequiresUserCredentials(RadarSourceType type) =>
            type == RadarSourceType.PocketGPSWorldUK || type == RadarSourceType.PocketGPSWorldEU || type == RadarSourceType.PocketGPSWorldAusNz;

        /// <summary>
        /// HTML link to the speedtrap on the source's own map; none of the sources has one.
        /// </summary>
        public string MapLink(double longitude, double latitude, string speedtrapId) => null;

        public void UpdateStats()
        {
            UpdateViewModels((int)RadarSourceChangedValues.Statistics, this);
        }

        public void UpdateStats(int total, int active)
        {
            TotalSpeedtraps = total;
            ActiveSpeedtraps = active;
            UpdateStats();
        }

        public void UpdateCommunicationState(bool downloading)
        {
            Downloading = downloading;
            UpdateViewModels((int)RadarSourceChangedValues.Communication, this);
        }

        public void UpdateSummary(string name, string description, string credits)
        {
            Name = name;
            Description = description;
            Credits = credits;
            UpdateViewModels((int)RadarSourceChangedValues.Summary, this);
        }

        #region Communication
        public void StartCommunication(HttpClient httpClient, UserAgentFactory userAgentFactory, string apiKey)
        {
            _Cancellation = new CancellationTokenSource();
            GetSourceContent(httpClient, userAgentFactory, apiKey);
        }

        public virtual bool CancelCommunication()
        {
            _Cancellation?.Cancel();
            return true;
        }

        public string ProgressText(CommunicationStatus status) => Name;

        /// <summary>
        /// Starts the download without waiting for it; its end arrives through
        /// RaiseDownloadCompletedEvent.
        /// </summary>
        protected virtual void GetSourceContent(HttpClient httpClient, UserAgentFactory userAgentFactory, string apiKey)
        {
            UpdateCommunicationState(true);
            _ = Download(httpClient, userAgentFactory, apiKey);
        }

        protected async Task Download(HttpClient httpClient, UserAgentFactory userAgentFactory, string apiKey)
        {
            var e = await SimpleCommClient.SendAsync(httpClient, () =>
            {
                var request = SimpleCommClient.CreateRequest(HttpMethod.Get, SourceUrl, userAgentFactory, string.IsNullOrEmpty(Url) ? apiKey : null);
                if (UseLogin)
                {
                    string password = string.IsNullOrEmpty(Password) ? null : Encrypt.DecryptString(Password, new string(Encoding.ASCII.GetChars(Arcanum2)));
                    request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(Login + ":" + password)));
                }
                return request;
            }, _Cancellation.Token);

            RaiseDownloadCompletedEvent(e);
        }

        /// <summary>
        /// Takes the fetched text: parses it, writes the cache and hands the speedtraps on. Content
        /// in which no record parses while some are malformed fails with InvalidFormatMessage and
        /// leaves the previous cache in place.
        /// </summary>
        protected void RaiseDownloadCompletedEvent(WebClientOperationCompletedEventArgs e)
        {
            var status = e.CompleteStatus;
            long size = 0;

            if (status == CommunicationStatus.Success)
            {
                try
                {
                    var speedtraps = SpeedtrapParsers.Parse(ContentFormat, e.Result ?? "", out int skipped);
                    if (speedtraps.Count == 0 && skipped > 0)
                        throw new InvalidDataException(InvalidFormatMessage);

                    foreach (var speedtrap in speedtraps)
                        speedtrap.QuadKey = new SphereGridTile(new CartesianValue(speedtrap.Latitude, speedtrap.Longitude, true), SphereGridHelper.MAX_LEVEL).QuadKey;

                    if (!IsRealtime)
                    {
                        using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                        using var stream = isoStore.OpenFile(FileName, FileMode.Create, FileAccess.Write);
                        Speedtrap.WriteBinary(stream, speedtraps);
                    }

                    size = e.Result.Length;
                    LastUpdated = DateTime.Now;
                    LastError = null;
                    SetSpeedtraps(speedtraps);
                }
                catch (Exception ex)
                {
                    status = CommunicationStatus.Failed;
                    LastError = ex.Message;
                }
            }
            else
            {
                LastError = e.ErrorMessage ?? status.ToString();
            }

            CompleteCommunication(status, size);
        }

        public virtual void CompleteCommunication(CommunicationStatus status, long size)
        {
            UpdateStats();
            UpdateCommunicationState(false);
            RaiseCommunicationCompletedEvent(status, size);
        }

        protected void RaiseCommunicationCompletedEvent(CommunicationStatus status, long size)
        {
            CommunicationCompleted?.Invoke(this, new CommunicationCompletedEventArgs() { Status = status, DownloadedBytes = size });
        }
        #endregion

        /// <summary>
        /// Reads the cache written by the last update and hands its speedtraps on.
        /// </summary>
        public bool LoadFromBinaryFile()
        {
            bool ret = true;
            try
            {
                List<Speedtrap> speedtraps;
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                using (var stream = isoStore.OpenFile(FileName, FileMode.Open, FileAccess.Read))
                    speedtraps = Speedtrap.ReadBinary(stream, this);

                SetSpeedtraps(speedtraps);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
                ret = false;
            }

            UpdateStats();
            return ret;
        }

        /// <summary>
        /// Gives the speedtraps this source and its defaults (kept out of the cache, so that a change
        /// of them applies on the next load), counts them and raises SpeedtrapsLoaded.
        /// </summary>
        protected void SetSpeedtraps(List<Speedtrap> speedtraps)
        {
            foreach (var speedtrap in speedtraps)
            {
                speedtrap.Source = this;
                speedtrap.IsRealtime = IsRealtime;
                if (speedtrap.SpeedLimit <= 0)
                    speedtrap.SpeedLimit = DefaultSpeedLimit;
                if (Speedtrap.TreatIGO4AsSectionStart && !IsProprietary && speedtrap.SpeedtrapType == (int)POITypeCode.SectionCamera)
                    speedtrap.SpeedtrapType = (int)POITypeCode.SectionStart;
            }

            Speedtraps = speedtraps;
            TotalSpeedtraps = speedtraps.Count;
            ActiveSpeedtraps = 0;
            SpeedtrapsLoaded?.Invoke(this, speedtraps);
        }
    }
}
