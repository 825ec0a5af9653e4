/*
 * Keeps the app's list of road network files and moves it between three forms: an XML file in
 * isolated storage, a downloaded catalogue XML, and the in-memory Files list. Files stays null
 * until one of the two LoadRoadNetworksList overloads runs, and ResetState sets it back to null;
 * the add, remove, unload and update-check methods read Files without a null check, so a load must
 * come first. Every file added by a load or by AddRoadNetworkFile gets two handlers: a finished
 * download loads that road network on a worker thread and raises DataReady, and a finished update
 * sets _PendingChanges. OnCommunicationIdle then writes the list back through
 * SaveRoadNetworksList. _LockObject guards changes to Files and its replacement.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.RoadNetwork;

using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.IsolatedStorage;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using System.Globalization;

namespace BraveRia.SpeedtrapAlert.RoadNetwork.Manager
{
    /// <summary>
    /// T needs a parameterless constructor because CreateFromXML and GetDownloadList build each
    /// entry with new T().
    /// </summary>
    public class RoadNetworkManager<T> : ModelDataContext, IModelDataContext where T : RoadNetworkFileBase, new()
    {
        /// <summary>
        /// Both load overloads return at once when this is non-null, so the list is loaded only
        /// once until ResetState clears it.
        /// </summary>
        public List<T> Files { get; protected set; }
        /// <summary>
        /// Set when the list or a file changes. A successful save or a load clears it, and a failed
        /// save leaves it set so the next idle call tries the save again.
        /// </summary>
        protected bool _PendingChanges = false;
        protected object _LockObject = new object();

        public const string ROAD_NETWORKS_FILENAME = "road-networks.xml";
        public const int ROADNETWORK_DB_VERSION = 1;

        public event EventHandler<RoadNetworkDataReadyEventArgs> DataReady;

        /// <summary>
        /// The base unbind runs first, and the view model is unbound from each file only when that
        /// succeeds. Because this method hides the base method rather than overriding it, the
        /// explicit interface method below sends interface calls here too.
        /// </summary>
        public bool UnbindViewModel(IViewModel viewModel)
        {
            bool ret = base.UnbindViewModel(viewModel);
            if (ret)
            {
                IterateChildren(f => viewModel.UnbindContext(f));
            }

            return ret;
        }

        bool IModelDataContext.UnbindViewModel(IViewModel viewModel)
        {
            return UnbindViewModel(viewModel);
        }

        /// <summary>
        /// Copies Files to an array under the lock and runs the action outside it. The action can
        /// then add or remove files, or take the lock, without breaking the loop. Nothing runs when
        /// Files is null.
        /// </summary>
        public override void IterateChildren(Action<IModelDataContext> action)
        {
            T[] fc = null;
            lock (_LockObject)
            {
                if (Files != null)
                {
                    fc = Files.ToArray();
                }
            }
            if (fc != null)
            {
                foreach (var f in fc)
                {
                    action(f);
                }
            }
        }

        /// <summary>
        /// Rebuilds one entry of the saved list. A null element gives null. Every field is
        /// optional: a missing or unparsable child keeps the value set by new T(), and only the
        /// first child with each name is read. Names are matched with case.
        /// </summary>
        public static T CreateFromXML(XElement xElement)
        {
            if (xElement != null)
            {
                // A new DateTimeFormatInfo is culture-independent, so saved dates parse the same
                // whatever the device culture is.
                var f_format = new DateTimeFormatInfo();
                var d_format = new NumberFormatInfo();
                T ret = new T();

                //Id
                var xAtt = xElement.Attribute("Id");
                if (xAtt != null)
                {
                    var id = Guid.Empty;
                    if (Guid.TryParse(xAtt.Value, out id))
                        ret.Id = id;
                }

                //Active, Name, Description, Url, Size, ZipSize, Version, DBVersion, Date, Loaded
                var xItems = xElement.Elements();

                XElement item;
                string txtValue;

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Active") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim().ToLower();
                    // Anything other than "false" or "0" counts as true after trimming and
                    // lowercasing, so "TRUE", "yes" and an empty element all give Active = true.
                    ret.Active = (txtValue != "false") && (txtValue != "0");
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Name") == 0));
                if (item != null)
                    ret.Name = item.Value.Trim();

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Description") == 0));
                if (item != null)
                    ret.Description = item.Value.Trim();

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Url") == 0));
                if (item != null)
                    ret.Url = item.Value.Trim();

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Size") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var size = (long)0;
                    if (long.TryParse(txtValue, out size))
                        ret.Size = size;
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "ZipSize") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var size = (long)0;
                    if (long.TryParse(txtValue, out size))
                        ret.ZipSize = size;
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Version") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var v = (uint)0;
                    if (uint.TryParse(txtValue, out v))
                        ret.Version = v;
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "DBVersion") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var v = (uint)0;
                    if (uint.TryParse(txtValue, out v))
                        ret.DBVersion = v;
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Date") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var date = new DateTime();
                    if (DateTime.TryParse(txtValue, f_format, DateTimeStyles.None, out date))
                        ret.Date = date;
                }

                item = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "Loaded") == 0));
                if (item != null)
                {
                    txtValue = item.Value.Trim();
                    var state = 0;
                    if (int.TryParse(txtValue, out state))
                        ret.LoadState = (state == 0) ? RoadNetworkFileLoadState.NotLoaded : RoadNetworkFileLoadState.Loaded;
                }

                return ret;
            }
            return null;
        }

        /// <summary>
        /// Builds entries from a catalogue whose root is Contents and whose children are File
        /// elements, with names compared without case. A File is skipped unless it has a GUID id
        /// attribute, url, title, numeric size, date, a "major.minor" version and a dbversion of at
        /// least 1. zipsize is optional. Any exception empties the whole result. A File with no id
        /// attribute also empties it, because reading Value from the null attribute throws. The
        /// result is sorted by name without case.
        /// </summary>
        public static List<T> GetDownloadList(string xml)
        {
            List<T> ret = new List<T>();

            try
            {
                var f_format = new DateTimeFormatInfo();

                Guid id;
                string name,
                       description,
                       url;
                long size,
                     zipSize;
                DateTime date;
                uint version,
                    majVersion,
                    minVersion,
                    dbVersion;

                var xdoc = XDocument.Parse(xml);
                XNode xNode = xdoc.Root;
                XElement xml_elem;
                T item;
                if (xNode != null)
                {
                    xml_elem = xdoc.Root;
                    if (xml_elem != null)
                    {
                        // A different root name throws, and the catch turns that into an empty
                        // list.
                        if (string.Compare(xml_elem.Name.LocalName, "Contents", StringComparison.OrdinalIgnoreCase) != 0)
                            throw new XmlException();
                    }

                    xNode = xml_elem.FirstNode;
                    while (xNode != null)
                    {
                        if (xNode.NodeType == XmlNodeType.Element)
                        {
                            xml_elem = xNode as XElement;
                            if (xml_elem != null)
                            {
                                if (string.Compare(xml_elem.Name.LocalName, "File", StringComparison.OrdinalIgnoreCase) == 0)
                                {
                                    // The cursor moves forward before any of the continue
                                    // statements below. Without this, a skipped File would be
                                    // examined again forever.
                                    xNode = xNode.NextNode;

                                    if (!Guid.TryParse(xml_elem.Attribute("id").Value, out id))
                                        continue;

                                    var xItems = xml_elem.Elements();
                                    var xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "url", StringComparison.OrdinalIgnoreCase) == 0));
                                    if (xItem == null)
                                        continue;
                                    url = xItem.Value.Trim();

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "title", StringComparison.OrdinalIgnoreCase) == 0));
                                    if (xItem == null)
                                        continue;
                                    name = xItem.Value.Trim();

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "description", StringComparison.OrdinalIgnoreCase) == 0));
                                    description = (xItem == null) ? null : xItem.Value.Trim();

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "size", StringComparison.OrdinalIgnoreCase) == 0));
                                    if ((xItem == null) || !(long.TryParse(xItem.Value.Trim(), out size)))
                                        continue;

                                    //OPTIONAL
                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "zipsize", StringComparison.OrdinalIgnoreCase) == 0));
                                    if ((xItem == null) || !(long.TryParse(xItem.Value.Trim(), out zipSize)))
                                        zipSize = -1L;

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "date", StringComparison.OrdinalIgnoreCase) == 0));
                                    // With AssumeUniversal, a date that has no offset is read as
                                    // UTC and returned converted to local time.
                                    if ((xItem == null) || !(DateTime.TryParse(xItem.Value.Trim(), f_format, DateTimeStyles.AssumeUniversal, out date)))
                                        continue;

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "version", StringComparison.OrdinalIgnoreCase) == 0));
                                    if (xItem == null)
                                        continue;
                                    var f_version = xItem.Value.Trim().Split('.');
                                    if ((f_version.Length != 2) || !uint.TryParse(f_version[0], out majVersion) || !uint.TryParse(f_version[1], out minVersion))
                                        continue;
                                    // Packs the major number into the upper 16 bits so that plain
                                    // comparison orders versions. For example, "2.5" gives (2 <<
                                    // 16) + 5 = 131077. A minor number above 65535 spills into the
                                    // major bits.
                                    version = (majVersion << 16) + minVersion;

                                    xItem = xItems.FirstOrDefault(x => (string.Compare(x.Name.LocalName, "dbversion", StringComparison.OrdinalIgnoreCase) == 0));
                                    if ((xItem == null) || !uint.TryParse(xItem.Value.Trim(), out dbVersion) || (dbVersion < 1))
                                        continue;

                                    // Only a slash after the first character triggers the split.
                                    // "North/South" becomes two lines, while "/North" is left as
                                    // it is.
                                    if (name.IndexOf('/') > 0)
                                        name = string.Join("\r\n", name.Split('/'));

                                    item = new T
                                    { Id = id,
                                      Name = name,
                                      Description = description,
                                      Url = url,
                                      Size = size,
                                      ZipSize = zipSize,
                                      Date = date,
                                      Version = version,
                                      DBVersion = dbVersion
                                    };
                                    ret.Add(item);

                                    continue;
                                }
                            }
                        }

                        xNode = xNode.NextNode;
                    }
                }
            }
            catch
            {
                // Discards entries already added, so a failure never returns a partial catalogue.
                ret.Clear();
            }

            ret.Sort((f1, f2) => string.Compare(f1.Name, f2.Name, StringComparison.OrdinalIgnoreCase));

            return ret;
        }

        /// <summary>
        /// Reads the whole stream as text. Disposing the reader also closes the stream. The root
        /// must be Contents or an XmlException is thrown. Each element child goes through
        /// CreateFromXML, and other nodes such as comments and text are passed over.
        /// </summary>
        protected static List<T> LoadList(IsolatedStorageFileStream stream)
        {
            string xml;
            using (var reader = new StreamReader(stream))
            {
                xml = reader.ReadToEnd();
            }

            var xml_elem = XDocument.Parse(xml).Root;
            if ((xml_elem == null) || (string.Compare(xml_elem.Name.LocalName, "Contents", StringComparison.OrdinalIgnoreCase) != 0))
                throw new XmlException();

            var ret = new List<T>();
            var xNode = xml_elem.FirstNode;
            while (xNode != null)
            {
                if (xNode.NodeType == XmlNodeType.Element)
                {
                    if ((xml_elem = xNode as XElement) != null)
                    {
                        // Moves the cursor forward before the continue statements so that each
                        // element is visited once.
                        xNode = xNode.NextNode;

                        var item = CreateFromXML(xml_elem);
                        if (item == null)
                            continue;

                        ret.Add(item);
                        continue;
                    }
                }

                xNode = xNode.NextNode;
            }

            return ret;
        }

        /// <summary>
        /// Writes the whole list as one document with each item's ToXml on its own line, starting
        /// with about 1 KB of buffer per file. LoadList reads the same file back through
        /// CreateFromXML. Disposing the writer flushes the text and closes the stream.
        /// </summary>
        protected static void SaveList(IList<T> files, IsolatedStorageFileStream stream)
        {
            var sb = new System.Text.StringBuilder(1024 * files.Count);
            sb.Append("<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n<Contents>\r\n");
            foreach (var item in files)
            {
                sb.Append(item.ToXml());
                sb.Append("\r\n");
            }
            sb.Append("</Contents>");

            using (var writer = new StreamWriter(stream))
            {
                writer.Write(sb.ToString());
            }
        }

        /// <summary>
        /// Reads road-networks.xml from isolated storage. When the file is missing, it creates the
        /// file with an empty Contents list. Any failure leaves Files as an empty list and returns
        /// false. The loop body runs once, since both the success path and the catch path reach a
        /// break.
        /// </summary>
        public bool LoadRoadNetworksList()
        {
            var files = Files;
            var ret = true;
            
            if (files != null)
                return ret;

            lock (_LockObject)
            {
                for (;;)
                {
                    using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageFileStream stream = null;
                        try
                        {
                            if (isoStore.FileExists(ROAD_NETWORKS_FILENAME))
                            {
                                stream = isoStore.OpenFile(ROAD_NETWORKS_FILENAME, FileMode.Open, FileAccess.Read);
                                files = LoadList(stream);
                            }
                            else
                            {
                                files = new List<T>();
                                stream = isoStore.OpenFile(ROAD_NETWORKS_FILENAME, FileMode.Create, FileAccess.Write);
                                SaveList(files, stream);
                            }

                            // Attaches handlers so that download and update completions for each
                            // file reach this manager.
                            foreach (var item in files)
                            {
                                item.CommunicationCompleted += OnCommunicationCompleted;
                                item.UpdatedCompleted += OnFileUpdateCompleted;
                            }

                            break;
                        }
                        catch
                        {
                            // Empties the list instead of keeping entries read before the failure.
                            if (files == null)
                                files = new List<T>();
                            else
                                files.Clear();

                            ret = false;
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Close();
                            // Assigned in finally so that Files is non-null after both success and
                            // failure.
                            Files = files;
                            _PendingChanges = false;
                        }

                        break;
                    }
                }
            }

            // View models are told about the load after the lock is released.
            UpdateViewModels(ModelDataContextEvent.Loaded, null);

            return ret;
        }

        /// <summary>
        /// Builds the list from downloaded catalogue XML instead of the stored file. It returns
        /// true even when the catalogue is invalid, because GetDownloadList catches its own errors
        /// and returns an empty list.
        /// </summary>
        public bool LoadRoadNetworksList(string webXml)
        {
            var files = Files;
            var ret = true;

            if (files != null)
                return ret;

            lock (_LockObject)
            {
                files = GetDownloadList(webXml);

                foreach (var item in files)
                {
                    item.CommunicationCompleted += OnCommunicationCompleted;
                    item.UpdatedCompleted += OnFileUpdateCompleted;
                }

                Files = files;
                _PendingChanges = false;
            }

            UpdateViewModels(ModelDataContextEvent.Loaded, null);

            return ret;
        }

        /// <summary>
        /// Overwrites road-networks.xml with the current list, since FileMode.Create truncates an
        /// existing file. It returns false when the write fails or when no list is loaded.
        /// </summary>
        public bool SaveRoadNetworksList()
        {
            List<T> files;
            var ret = true;

            lock (_LockObject)
            {
                // Files is read under the lock, so saving after ResetState has run returns
                // false.
                files = Files;
                if (files != null)
                {
                    using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                    {
                        IsolatedStorageFileStream stream = null;
                        try
                        {
                            stream = isoStore.OpenFile(ROAD_NETWORKS_FILENAME, FileMode.Create, FileAccess.Write);
                            SaveList(files, stream);
                            _PendingChanges = false;
                        }
                        catch
                        {
                            ret = false;
                        }
                        finally
                        {
                            if (stream != null)
                                stream.Close();
                        }
                    }
                }
                else
                    ret = false;
            }

            return ret;
        }

        /// <summary>
        /// For each incoming entry, this marks a known file with the same Id and a smaller packed
        /// version as needing an update, passing along the newer entry. For example, a local 1.2
        /// (65538) against a catalogue 1.10 (65546) is marked, whereas comparing the version
        /// strings would get this wrong. It returns true if any file was marked.
        /// </summary>
        public bool CheckUpdates(IEnumerable<T> list)
        {
            var ret = false;

            foreach (var file in list)
            {
                T item;
                if ((item = Files.FirstOrDefault(f => ((f.Id == file.Id) && (f.Version < file.Version)))) != null)
                {
                    item.SetUpdateRequired(true, file as RoadNetworkFileBase);
                    ret = true;
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads each file's road network from isolated storage and raises DataReady once with
        /// Online false, holding only the networks that loaded. It returns true only if every file
        /// loaded. A null argument returns true without raising the event, and an empty sequence
        /// raises it with an empty list and true.
        /// </summary>
        public bool LoadFromBinaryFiles(IEnumerable<T> files)
        {
            var ret = true;

            if (files != null)
            {
                var roadNetworks = new List<OSMRoadNetwork>();
                bool success;
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    foreach (var item in files)
                    {
                        var file = item as RoadNetworkFileBase;
                        var rn = new OSMRoadNetwork() { Id = file.Id, Name = file.Name, FileName = file.FileName };
                        if ((success = rn.Load(isoStore)))
                        {
                            roadNetworks.Add(rn);
                        }
                        else
                        {
                            file.LastError = RoadNetworkFileBase.InvalidFormatMessage;
                            // success is false on this branch, so this clears the update flag of a
                            // file whose data would not load.
                            file.UpdateRequired = success;
                        }
                        ret &= success;
                    }
                }

                RaiseDataReadyEvent(roadNetworks, ret, false);
            }

            return ret;
        }

        /// <summary>
        /// On a successful download, this builds a road network from the sender's Id, name and file
        /// name and loads it on the thread pool. DataReady then carries that single network, or
        /// null if the load fails, with Online true. Any other status raises a failure with null.
        /// The await sits inside the using block, so the store stays open until the load finishes.
        /// </summary>
        protected async void OnCommunicationCompleted(object sender, CommunicationCompletedEventArgs e)
        {
            if (e.Status == CommunicationStatus.Success)
            {
                var roadNetwork = sender as T;
                var item = new OSMRoadNetwork() { Id = roadNetwork.Id, Name = roadNetwork.Name, FileName = roadNetwork.FileName };

                bool success;
                using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                {
                    success = await Task.Run<bool>(() =>
                    {
                        return item.Load(isoStore);
                    });
                }

                RaiseDataReadyEvent((success ? new[] { item } : null), success, true);

                return;
            }

            RaiseDataReadyEvent(null, false, true);
        }

        /// <summary>
        /// Saves on a worker thread only when there are unsaved changes. The result is not used,
        /// and a failed save leaves the flag set for the next idle call.
        /// </summary>
        public async void OnCommunicationIdle(object sender, EventArgs e)
        {
            if (_PendingChanges)
                await Task.Run<bool>(() => { return SaveRoadNetworksList(); });
        }

        /// <summary>
        /// A true argument marks the list as changed. A false argument changes nothing.
        /// </summary>
        public void OnFileUpdateCompleted(object sender, bool e)
        {
            if (e)
                _PendingChanges = true;
        }

        /// <summary>
        /// Both overloads return false when no list is loaded. The Guid overload matches by Id, so
        /// a separate object with the same Id counts as present.
        /// </summary>
        public bool FileExists(T file)
        {
            return ((Files != null) && Files.Contains(file));
        }
        public bool FileExists(Guid id)
        {
            return ((Files != null) && Files.Any(f => (f.Id == id)));
        }
        /// <summary>
        /// Null is ignored. No duplicate check is made, so adding a second entry with the same Id
        /// gives two entries. The view models are notified while the lock is still held.
        /// </summary>
        public void AddRoadNetworkFile(T file)
        {
            if (file != null)
            {
                lock (_LockObject)
                {
                    Files.Add(file);
                    _PendingChanges = true;

                    // subscribe for download notifications
                    file.CommunicationCompleted += OnCommunicationCompleted;
                    file.UpdatedCompleted += OnFileUpdateCompleted;

                    // update dependent viewmodels
                    IterateViewModels(vm => { vm.OnDataContextChange(ModelDataContextEvent.AddItem, file); });
                }
            }
        }
        /// <summary>
        /// Unsubscribes, notifies and deletes the file's data only if the entry was actually in the
        /// list. Errors during the delete are ignored. UnloadFile is called outside the lock even
        /// when the file was not found.
        /// </summary>
        public void RemoveRoadNetworkFile(T file)
        {
            if (file != null)
            {
                lock (_LockObject)
                {
                    if (Files.Remove(file))
                    {
                        _PendingChanges = true;

                        // unsubscribe from download notifications
                        file.CommunicationCompleted -= OnCommunicationCompleted;
                        file.UpdatedCompleted -= OnFileUpdateCompleted;

                        // update dependent viewmodels
                        IterateViewModels(vm => { vm.OnDataContextChange(ModelDataContextEvent.RemoveItem, file); });

                        using (var isoStore = IsolatedStorageFile.GetUserStoreForApplication())
                        {
                            try
                            {
                                if (isoStore.FileExists(file.FileName))
                                    isoStore.DeleteFile(file.FileName);
                            }
                            catch
                            {
                            }
                        }
                    }
                }

                UnloadFile(file.Id);
            }
        }

        /// <summary>
        /// Acts only when the list has become empty. It raises DataReady with no networks, success
        /// true and Online false, so listeners can clear their data. Otherwise it does nothing.
        /// </summary>
        public void UnloadFile(Guid id)
        {
            if (Files.Count == 0)
            {
                RaiseDataReadyEvent(null, true, false);
            }
        }

        /// <summary>
        /// Detaches every handler, empties the list and sets Files to null, which lets the next
        /// load call run again. Anyone holding the old list reference sees it emptied.
        /// </summary>
        public void ResetState()
        {
            lock (_LockObject)
            {
                if (Files != null)
                {
                    foreach (var file in Files)
                    {
                        file.CommunicationCompleted -= OnCommunicationCompleted;
                        file.UpdatedCompleted -= OnFileUpdateCompleted;
                    }

                    Files.Clear();
                    Files = null;
                }
            }
        }

        /// <summary>
        /// The null-conditional invoke makes raising the event with no subscribers a no-op.
        /// </summary>
        protected void RaiseDataReadyEvent(IEnumerable<OSMRoadNetwork> roadNetworks, bool success, bool online)
        {
            DataReady?.Invoke(this, new RoadNetworkDataReadyEventArgs()
            {
                RoadNetworks = roadNetworks,
                Success = success,
                Online = online
            });
        }
    }
}
