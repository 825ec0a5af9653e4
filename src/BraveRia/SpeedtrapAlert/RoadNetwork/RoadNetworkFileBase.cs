/*
 * Describes one downloadable road network package and runs its download into isolated storage. The
 * XML constructor and ToXml use the same element layout, so an entry round-trips through text.
 * StartCommunication creates a cancellation source and starts StartDownload without awaiting it.
 * The download streams into a temporary file and then replaces the stored rndb package, either
 * directly or through the overridable UnzipFile, reporting through CommunicationProgress,
 * CommunicationCompleted and UpdatedCompleted. LoadState, UpdateRequired and the byte counters are
 * shared by the download, NotLoadedYet, ProgressText and SetUpdateRequired, and view models are
 * refreshed whenever they change.
 */
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using BraveRia.Mvvm;
using BraveRia.Text;
using BraveRia.SpeedtrapAlert.Communication;

namespace BraveRia.SpeedtrapAlert.RoadNetwork
{
    public class RoadNetworkFileBase : ModelDataContext, ICommunicationClient
    {
        /// <summary>
        /// Size of each read chunk and also the unit of progress reporting: one view-model refresh
        /// and one progress event per 262144 bytes received.
        /// </summary>
        protected const int BUFFER_SIZE = 262144;
        protected const int SMALLBUFFER_SIZE = 8192;

        /// <summary>
        /// Snapshot taken at the start of StartDownload and restored on cancel or failure;
        /// NotLoadedYet also reads it while an update is running.
        /// </summary>
        protected RoadNetworkFileLoadState _SavedLoadState;
        protected bool _SavedUpdateRequired;

        /// <summary>
        /// Used as string.Format formats in ProgressText, with Name as argument {0} for the
        /// loading, unzipping and download-failure texts; they must be assigned before ProgressText
        /// runs, since string.Format throws on a null format.
        /// </summary>
        public static string LoadingMessage,
                             UnzippingMessage,
                             DownloadFailMessage,
                             CancelledByUserMessage,
                             InvalidFormatMessage,
                             UnzipFailMessage;

        public event EventHandler<CommunicationCompletedEventArgs> CommunicationCompleted;
        public event EventHandler<CommunicationProgressEventArgs> CommunicationProgress;
        /// <summary>
        /// Raised only after an update download succeeds, and always with true.
        /// </summary>
        public event EventHandler<bool> UpdatedCompleted;

        public Guid Id { get; set; }
        public bool Active { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string Url { get; set; }
        public long Size { get; set; }
        public long ZipSize { get; set; }
        public uint Version { get; set; }
        public uint DBVersion { get; set; }
        public DateTime Date { get; set; }
        public bool UpdateRequired { get; set; }
        public WebClientAction Action { get; set; }
        public RoadNetworkFileLoadState LoadState { get; set; }
        public bool UseZip { get; set; }
        public bool Update { get; set; }
        public string LastError { get; set; }
        public ShowCommunicationProgress ShowProgress { get; set; } = ShowCommunicationProgress.Always;
        public bool CancelFromProgress { get; set; } = true;
        public CommunicationClientType CommClientType { get; set; } = CommunicationClientType.DownloadOSM;
        public long BytesReceived { get; protected set; }
        public long BytesUnzipped { get; protected set; }
        public bool Unzipping { get; protected set; }
        /// <summary>
        /// Total used for progress events: ZipSize when the compressed package is fetched,
        /// otherwise Size.
        /// </summary>
        public long BytesToDownload
        {
            get { return UseZip ? ZipSize : Size; }
        }
        /// <summary>
        /// Name of the stored package that a finished download replaces, built from Id so each
        /// entry has its own file.
        /// </summary>
        public string FileName
        {
            get { return ("rn_" + Id.ToString() + ".rndb"); }
        }
        /// <summary>
        /// True during a first load, and during an update whose snapshot was NotLoaded, so an entry
        /// that never had a package still counts as not loaded while it downloads.
        /// </summary>
        public bool NotLoadedYet
        {
            get 
            {
                return (LoadState == RoadNetworkFileLoadState.NotLoaded ||
                        LoadState == RoadNetworkFileLoadState.Loading ||
                        (LoadState == RoadNetworkFileLoadState.Updating && _SavedLoadState == RoadNetworkFileLoadState.NotLoaded));
            }
        }

        /// <summary>
        /// Created anew by each StartCommunication call, then disposed and set to null when the
        /// download ends, so CancelCommunication only has an effect while a download runs.
        /// </summary>
        protected CancellationTokenSource cancellationToken;

        public RoadNetworkFileBase()
        {
        }

        /// <summary>
        /// Every element is optional, and a value that fails to parse leaves its property at the
        /// default. Date is parsed with a new DateTimeFormatInfo, which is culture-independent and
        /// so matches the sortable "s" format that ToXml writes.
        /// </summary>
        public RoadNetworkFileBase(XElement xElement)
        {
            if (xElement != null)
            {
                System.Globalization.DateTimeFormatInfo dateTimeFormat = new System.Globalization.DateTimeFormatInfo();

                // An Id that is not a valid Guid is ignored and keeps the default.
                XAttribute attr = xElement.Attribute("Id");
                if (attr != null)
                {
                    Guid id;
                    if (Guid.TryParse(attr.Value, out id))
                        Id = id;
                }

                IEnumerable<XElement> childs = xElement.Elements();
                string s;
                long l;
                uint u;

                // Elements are matched by local name with a case-sensitive compare, and only the
                // first match is used. For Active, only "false" or "0" (any case) give false, so
                // ToXml's "False" reads back as false and any other text gives true.
                XElement e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Active") == 0));
                if (e != null)
                {
                    s = e.Value.Trim().ToLower();
                    Active = !(s == "false" || s == "0");
                }
                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Name") == 0));
                if (e != null)
                {
                    Name = e.Value.Trim();
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Description") == 0));
                if (e != null)
                {
                    Description = e.Value.Trim();
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Url") == 0));
                if (e != null)
                {
                    Url = e.Value.Trim();
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Size") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    if (long.TryParse(s, out l))
                        Size = l;
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "ZipSize") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    if (long.TryParse(s, out l))
                        ZipSize = l;
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Version") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    if (uint.TryParse(s, out u))
                        Version = u;
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "DBVersion") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    if (uint.TryParse(s, out u))
                        DBVersion = u;
                }

                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Date") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    DateTime dt;
                    if (DateTime.TryParse(s, dateTimeFormat, System.Globalization.DateTimeStyles.None, out dt))
                        Date = dt;
                }

                // Loaded 0 becomes NotLoaded and any other integer becomes Loaded; non-numeric
                // text keeps the default state.
                e = childs.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Loaded") == 0));
                if (e != null)
                {
                    s = e.Value.Trim();
                    int i;
                    if (int.TryParse(s, out i))
                        LoadState = ((i == 0) ? RoadNetworkFileLoadState.NotLoaded : RoadNetworkFileLoadState.Loaded);
                }
            }
        }

        /// <summary>
        /// Returns as soon as the download has started; the outcome arrives through
        /// CommunicationCompleted, not through a returned task.
        /// </summary>
        public void StartCommunication(HttpClient client, UserAgentFactory userAgentFactory, string apiKey)
        {
            cancellationToken = new CancellationTokenSource();
            StartDownload(client, cancellationToken);
        }

        /// <summary>
        /// Returns false when no download is running, because the token source is cleared when each
        /// download finishes.
        /// </summary>
        public bool CancelCommunication()
        {
            if (cancellationToken != null)
            {
                cancellationToken.Cancel();
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Failed and Cancelled have their own texts, Progress during unzipping shows the unzip
        /// text, and every other case, including plain progress, falls back to the loading text.
        /// </summary>
        public string ProgressText(CommunicationStatus status)
        {
            if (status == CommunicationStatus.Failed)
                return string.Format(DownloadFailMessage, Name);
            else if (status == CommunicationStatus.Cancelled)
                return CancelledByUserMessage;
            else if (status == CommunicationStatus.Progress)
            {
                if (Unzipping)
                    return string.Format(UnzippingMessage, Name);
            }

            return string.Format(LoadingMessage, Name);
        }

        /// <summary>
        /// Swapping in null before disposing means the source is disposed at most once, even if two
        /// threads get here together.
        /// </summary>
        protected void DisposeCancellationToken()
        {
            System.Threading.Interlocked.Exchange(ref cancellationToken, null)?.Dispose();
        }

        /// <summary>
        /// Called on a pool thread with the store, the temporary zip name and the token source; the
        /// base version does nothing.
        /// </summary>
        protected virtual void UnzipFile(IsolatedStorageFile isoStore, string tempFileName, CancellationTokenSource cts)
        {
        }

        /// <summary>
        /// Downloads to a temporary file under shared/transfers and replaces the stored package
        /// only after the whole body has arrived. On cancel or failure the previous load and update
        /// state is restored, except that the entry becomes NotLoaded once the stored package has
        /// been deleted.
        /// </summary>
        protected async Task StartDownload(HttpClient client, CancellationTokenSource cts)
        {
            string downloadFile;

            // Taken before any state changes so that the catch blocks can put the entry back as it
            // was.
            _SavedLoadState = LoadState;
            _SavedUpdateRequired = UpdateRequired;

            using (IsolatedStorageFile isoStore = IsolatedStorageFile.GetUserStoreForApplication())
            {
                IsolatedStorageFileStream isoStream = null;
                BinaryWriter isoWriter = null;
                bool oldFileDeleted = false;
                // The temporary name is the last path segment of Url plus the extension. For
                // example, a Url ending in "/maps/de" with UseZip gives "shared/transfers/de.zip";
                // a Url with no '/' is used whole.
                downloadFile = "shared/transfers/" + Url[(Url.LastIndexOf('/') + 1)..] + (UseZip ? ".zip" : ".rndb");

                try
                {
                    // Update chooses Updating over Loading; NotLoadedYet and SetUpdateRequired
                    // both read this state.
                    LoadState = Update ? RoadNetworkFileLoadState.Updating : RoadNetworkFileLoadState.Loading;
                    UpdateRequired = false;
                    Unzipping = false;
                    BytesReceived = 0L;
                    BytesUnzipped = 0L;
                    LastError = null;

                    UpdateViewModels(CommunicationViewModelUpdate.CurrentItems);

                    if (!isoStore.DirectoryExists("/shared/transfers"))
                        isoStore.CreateDirectory("/shared/transfers");
                    // FileMode.Create truncates any leftover temporary file from an earlier
                    // attempt.
                    isoStream = isoStore.OpenFile(downloadFile, FileMode.Create, FileAccess.Write);
                    isoWriter = new BinaryWriter(isoStream);

                    Uri uri = new Uri(Url + (UseZip ? ".zip" : ".rndb"), UriKind.RelativeOrAbsolute);
                    // ResponseHeadersRead lets the body be streamed in chunks rather than buffered
                    // whole, and the token aborts both the request and each read.
                    using (var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                    {
                        // A non-success status throws here and ends up in the general catch as
                        // Failed, unless cancellation was requested.
                        response.EnsureSuccessStatusCode();
                        using (Stream stream = await response.Content.ReadAsStreamAsync())
                        {
                            byte[] buffer = new byte[BUFFER_SIZE];
                            // kbRead counts the number of whole BUFFER_SIZE blocks received, not
                            // kilobytes.
                            long kbRead = 0, prevKbRead, segmentsRead = 0, prevSegmentsRead;
                            int l;
                            while ((l = await stream.ReadAsync(new Memory<byte>(buffer, 0, BUFFER_SIZE), cts.Token)) > 0)
                            {
                                BytesReceived += l;
                                isoWriter.Write(buffer, 0, l);

                                prevKbRead = kbRead;
                                // Example: going from 250000 to 300000 bytes moves kbRead from 0
                                // to 1 and triggers one refresh.
                                kbRead = BytesReceived / BUFFER_SIZE;
                                if (kbRead != prevKbRead)
                                    UpdateViewModels(CommunicationViewModelUpdate.Progress);

                                prevSegmentsRead = segmentsRead;
                                // A single read adds at most BUFFER_SIZE bytes, so kbRead rises by
                                // at most one per loop and kbRead % 4 changes exactly when kbRead
                                // does (for example 3→4 gives 3→0). The progress event therefore
                                // fires on the same 262144-byte boundaries as the refresh.
                                segmentsRead = kbRead % 4;
                                if (segmentsRead != prevSegmentsRead)
                                    RaiseCommunicationProgressEvent(BytesReceived, BytesToDownload);
                            }
                        }
                    }

                    // Closed before the file is moved or unzipped so that its contents are
                    // complete and the file is not held open.
                    isoWriter.Close();
                    isoStream.Close();

                    string fileName = FileName;
                    // The old package is removed only after the whole body has arrived. From here
                    // on, any failure leaves no stored package, which is why the catch blocks
                    // check oldFileDeleted.
                    if (isoStore.FileExists(fileName))
                    {
                        isoStore.DeleteFile(fileName);
                        oldFileDeleted = true;
                    }

                    if (UseZip)
                    {
                        Unzipping = true;
                        UpdateViewModels(CommunicationViewModelUpdate.Progress);

                        // An exception thrown inside UnzipFile comes back through the await and is
                        // caught below.
                        await Task.Run(() => UnzipFile(isoStore, downloadFile, cts));
                    }
                    else
                        isoStore.MoveFile(downloadFile, fileName);

                    LoadState = RoadNetworkFileLoadState.Loaded;
                    // Only a first-time load switches the entry on; an update keeps the existing
                    // Active value.
                    if (_SavedLoadState == RoadNetworkFileLoadState.NotLoaded)
                        Active = true;
                    UpdateRequired = false;

                    if (Update)
                        RaiseUpdateCompletedEvent(true);

                    RaiseCommunicationCompletedEvent(CommunicationStatus.Success, BytesReceived);
                }
                catch (TaskCanceledException)
                {
                    LastError = CancelledByUserMessage;
                    LoadState = oldFileDeleted ? RoadNetworkFileLoadState.NotLoaded : _SavedLoadState;
                    UpdateRequired = _SavedUpdateRequired;

                    RaiseCommunicationCompletedEvent(CommunicationStatus.Cancelled, 0);
                }
                catch (Exception ex)
                {
                    CommunicationStatus res;
                    // Other exceptions that occur after cancellation was requested, for example
                    // from the unzip step, are still reported as Cancelled rather than Failed.
                    if (cts.IsCancellationRequested)
                    {
                        LastError = CancelledByUserMessage;
                        res = CommunicationStatus.Cancelled;
                    }
                    else
                    {
                        LastError = ex.Message;
                        res = CommunicationStatus.Failed;
                    }
                    LoadState = oldFileDeleted ? RoadNetworkFileLoadState.NotLoaded : _SavedLoadState;
                    UpdateRequired = _SavedUpdateRequired;

                    RaiseCommunicationCompletedEvent(res, 0);
                }
                finally
                {
                    // Covers exits before the explicit Close calls, so the temporary file can be
                    // deleted below; closing a second time has no effect.
                    isoWriter?.Close();
                    isoStream?.Close();

                    DisposeCancellationToken();
                    BytesReceived = 0L;
                    BytesUnzipped = 0L;
                    Unzipping = false;
                    // Update and UseZip are cleared after every attempt, so the caller must set
                    // them again before each download.
                    Update = false;
                    UseZip = false;

                    // After MoveFile the temporary file no longer exists; otherwise, whether the
                    // attempt succeeded, failed or was cancelled, it is removed here.
                    if (isoStore.FileExists(downloadFile))
                        isoStore.DeleteFile(downloadFile);
                }
                   
                // Runs after the try/catch has settled the final state, so the view shows the
                // outcome.
                UpdateViewModels(CommunicationViewModelUpdate.CurrentItems);
            }
        }

        /// <summary>
        /// Copies the descriptive fields of a newer catalog entry but keeps Id, DBVersion, Active
        /// and LoadState. Returns false while a load or update is in progress.
        /// </summary>
        public bool SetUpdateRequired(bool required, RoadNetworkFileBase newFile)
        {
            UpdateRequired = required;
            if (newFile != null)
            {
                Name = newFile.Name;
                Description = newFile.Description;
                Url = newFile.Url;
                Size = newFile.Size;
                ZipSize = newFile.ZipSize;
                Version = newFile.Version;
                Date = newFile.Date;
            }

            UpdateViewModels(CommunicationViewModelUpdate.All);

            return (LoadState != RoadNetworkFileLoadState.Loading && LoadState != RoadNetworkFileLoadState.Updating);
        }

        public string ToXml()
        {
            // Uses the runtime type name as the element name, cutting a generic arity suffix, for
            // example "Foo`1" becomes "Foo".
            string t = GetType().Name;
            int i = t.IndexOf('`');
            if (i > 0)
                t = t[..i];

            // Name and Url are escaped, Description is wrapped in CDATA, and Date uses the
            // sortable "s" format that the constructor parses. Loaded is 1 only in the Loaded
            // state, so an entry saved mid-download reads back as NotLoaded.
            return string.Format("\t<{0} Id=\"{1}\">\r\n" +
                                 "\t\t<Active>{2}</Active>\r\n" +
                                 "\t\t<Name>{3}</Name>\r\n" +
                                 "\t\t<Description><![CDATA[{4}]]></Description>\r\n" +
                                 "\t\t<Url>{5}</Url>\r\n" +
                                 "\t\t<Size>{6}</Size>\r\n" +
                                 "\t\t<ZipSize>{7}</ZipSize>\r\n" +
                                 "\t\t<Version>{8}</Version>\r\n" +
                                 "\t\t<DBVersion>{9}</DBVersion>\r\n" +
                                 "\t\t<Date>{10:s}</Date>\r\n" +
                                 "\t\t<Loaded>{11}</Loaded>\r\n" +
                                 "\t</{0}>",
                                 t,
                                 Id,
                                 Active,
                                 AleStringExtension.Escape(Name),
                                 Description,
                                 AleStringExtension.Escape(Url),
                                 Size,
                                 ZipSize,
                                 Version,
                                 DBVersion,
                                 Date,
                                 (LoadState == RoadNetworkFileLoadState.Loaded ? 1 : 0));
        }

        protected void RaiseCommunicationCompletedEvent(CommunicationStatus status, long size)
        {
            // Failed and cancelled attempts report 0 downloaded bytes; success reports
            // BytesReceived.
            CommunicationCompleted?.Invoke(this, new CommunicationCompletedEventArgs() { Status = status, DownloadedBytes = size });
        }

        protected void RaiseCommunicationProgressEvent(long received, long total)
        {
            CommunicationProgress?.Invoke(this, new CommunicationProgressEventArgs() { BytesReceived = received, BytesTotal = total });
        }

        protected void RaiseUpdateCompletedEvent(bool result)
        {
            UpdatedCompleted?.Invoke(this, result);
        }
    }    
}
