/*
 * Keeps an ordered list of radar sources, in which each source's Order equals its index, and
 * stores that list as XML in isolated storage. Adding, removing or reordering sources sets a
 * pending flag, and so does a finished communication of a source. OnCommunicationIdle reads that
 * flag and saves in the background. The manager subscribes to each listed source and forwards
 * SpeedtrapsLoaded with the source as sender, which DetectionSystem.OnSpeedtrapsLoaded needs in
 * order to replace that source's speedtraps. View models are told of additions, removals and a
 * rebuilt list only after the lock is released.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Speedtraps;

using System;
using System.Collections.Generic;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace BraveRia.SpeedtrapAlert.RadarSources.Manager
{
    /// <summary>
    /// Keeps the list of radar sources in priority order, persists it to isolated storage and relays
    /// the speedtraps its sources load through SpeedtrapsLoaded (sender: the source).
    /// </summary>
    public class RadarSourcesManager : ModelDataContext, IModelDataContext
    {
        public const string RADAR_SOURCES_FILENAME = "radar-sources.xml";

        /// <summary>
        /// Guarded by _LockObject; after every change SetOrder runs, so Order values are 0..n-1 in
        /// list order.
        /// </summary>
        protected List<RadarSource> _Sources = new List<RadarSource>();
        /// <summary>
        /// Cleared only by loading the list or by a successful save, so a failed save is tried
        /// again at the next idle.
        /// </summary>
        protected bool _PendingChanges = false;
        protected object _LockObject = new object();

        public event EventHandler<IReadOnlyList<Speedtrap>> SpeedtrapsLoaded;

        /// <summary>
        /// A snapshot in priority order.
        /// </summary>
        public IEnumerable<RadarSource> Sources
        {
            get
            {
                lock (_LockObject)
                    return _Sources.ToArray();
            }
        }

        /// <summary>
        /// Takes a fresh snapshot, so it is true only while the list is empty.
        /// </summary>
        public bool NoDatabases => !Sources.Any();

        /// <summary>
        /// The filter runs lazily, so each enumeration reads a new snapshot.
        /// </summary>
        public IEnumerable<IRadarSourceBase> NonProprietaryDatabases => Sources.Where(s => !s.IsProprietary);

        /// <summary>
        /// Hides the base method, so the explicit interface member below sends interface calls here
        /// too and the sources' view models are still unbound.
        /// </summary>
        public new bool UnbindViewModel(IViewModel viewModel)
        {
            bool ret = base.UnbindViewModel(viewModel);
            // The sources' view models of a list view model are unbound with it.
            if (ret)
                IterateChildren(s => viewModel.UnbindContext(s));

            return ret;
        }

        bool IModelDataContext.UnbindViewModel(IViewModel viewModel)
        {
            return UnbindViewModel(viewModel);
        }

        /// <summary>
        /// Walks a copied array outside the lock, so the action may add or remove sources without
        /// breaking the loop.
        /// </summary>
        public override void IterateChildren(Action<IModelDataContext> action)
        {
            foreach (var source in Sources)
                action(source);
        }

        public void IterateSources(Action<RadarSource> action)
        {
            foreach (var source in Sources)
                action(source);
        }

        public bool SourceExists(RadarSource source)
        {
            lock (_LockObject)
                return _Sources.Contains(source);
        }

        /// <summary>
        /// True when another source already reads the URL.
        /// </summary>
        public bool CheckDuplicate(RadarSource source, string url)
        {
            // Skips the source itself, so keeping a source's own URL is not a duplicate; URLs are
            // compared ignoring case.
            return Sources.Any(s => s != source && string.Equals(s.Url, url, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// The radar source of a speedtrap, also one outside the list (the realtime source); null for
        /// another kind of source.
        /// </summary>
        public RadarSource FindRadarSource(IRadarSourceBase source)
        {
            return source as RadarSource;
        }

        public void AddRadarSource(RadarSource source)
        {
            lock (_LockObject)
            {
                // The count before Add is the index the source will get, so Order stays equal to
                // the index.
                source.Order = _Sources.Count;
                _Sources.Add(source);
                Subscribe(source);
                _PendingChanges = true;
            }

            IterateViewModels(vm => vm.OnDataContextChange((int)RadarsSourceManagerChangedValues.NewItem, source));
        }

        /// <summary>
        /// Also deletes the source's cache.
        /// </summary>
        public void RemoveRadarSource(RadarSource source)
        {
            lock (_LockObject)
            {
                // A source that is not listed is ignored: no notification, no flag, and its cache
                // stays.
                if (!_Sources.Remove(source))
                    return;

                source.SpeedtrapsLoaded -= OnSourceSpeedtrapsLoaded;
                source.CommunicationCompleted -= OnSourceCommunicationCompleted;
                // Renumbers the sources after the removed one, e.g. Orders 0,1,2 without 1 become
                // 0,1.
                SetOrder();
                _PendingChanges = true;
            }

            IterateViewModels(vm => vm.OnDataContextChange((int)RadarsSourceManagerChangedValues.RemoveItem, source));

            // Deletes the cache outside the lock; only IsolatedStorageException is swallowed.
            try
            {
                using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                if (isoStore.FileExists(source.FileName))
                    isoStore.DeleteFile(source.FileName);
            }
            catch (IsolatedStorageException)
            {
            }
        }

        /// <summary>
        /// The sources take the order of the ids; sources not named keep their place after them.
        /// </summary>
        public void ReorderSources(Guid[] ids)
        {
            lock (_LockObject)
            {
                // Named ids sort by their index, the rest by ids.Length + Order, so they follow
                // every named one in their old order. With A(0), B(1), C(2) and ids [B, A], the
                // keys are A→1, B→0 and C→4, which gives B, A, C.
                _Sources = _Sources.OrderBy(s => Array.IndexOf(ids, s.Id) is int i && i >= 0 ? i : ids.Length + s.Order).ToList();
                SetOrder();
                _PendingChanges = true;
            }
        }

        protected void SetOrder()
        {
            for (int i = 0; i < _Sources.Count; i++)
                _Sources[i].Order = i;
        }

        protected void Subscribe(RadarSource source)
        {
            source.SpeedtrapsLoaded += OnSourceSpeedtrapsLoaded;
            source.CommunicationCompleted += OnSourceCommunicationCompleted;
        }

        /// <summary>
        /// Reads the list saved by SaveRadarSourcesList; each element becomes the RadarSource type it
        /// names, created from the element. False when the file can't be read (the list is then
        /// empty).
        /// </summary>
        public bool LoadRadarSourcesList()
        {
            // The new list is built outside the lock, and the current list is replaced only after
            // reading ends.
            var sources = new List<RadarSource>();
            bool ret = true;

            try
            {
                using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                if (isoStore.FileExists(RADAR_SOURCES_FILENAME))
                {
                    using var stream = isoStore.OpenFile(RADAR_SOURCES_FILENAME, FileMode.Open, FileAccess.Read);
                    foreach (var xElement in XDocument.Load(stream).Root.Elements())
                    {
                        var source = CreateFromXML(xElement);
                        // Elements whose name matches no concrete RadarSource type are skipped
                        // rather than failing the load.
                        if (source != null)
                            sources.Add(source);
                    }
                }
            }
            catch (Exception)
            {
                // Any error, including one from a source's constructor, drops every source read
                // and leaves an empty list. A missing file gives an empty list and still returns
                // true.
                sources.Clear();
                ret = false;
            }

            lock (_LockObject)
            {
                // The old sources are unsubscribed so they no longer forward speedtraps through
                // this manager.
                foreach (var source in _Sources)
                {
                    source.SpeedtrapsLoaded -= OnSourceSpeedtrapsLoaded;
                    source.CommunicationCompleted -= OnSourceCommunicationCompleted;
                }

                // OrderBy is stable, so equal Orders keep file order; SetOrder then renumbers them
                // as 0..n-1.
                _Sources = sources.OrderBy(s => s.Order).ToList();
                _Sources.ForEach(Subscribe);
                SetOrder();
                // The list now matches the file, so there is nothing to save.
                _PendingChanges = false;
            }

            UpdateViewModels((int)RadarsSourceManagerChangedValues.BuildList, null);

            return ret;
        }

        public static RadarSource CreateFromXML(XElement xElement)
        {
            // Searches the assembly's types on each call; Activator needs a constructor that takes
            // an XElement and throws otherwise, which LoadRadarSourcesList catches.
            var type = typeof(RadarSource).Assembly.GetTypes()
                .FirstOrDefault(t => t.Name == xElement.Name.LocalName && typeof(RadarSource).IsAssignableFrom(t) && !t.IsAbstract);

            return type != null ? (RadarSource)Activator.CreateInstance(type, xElement) : null;
        }

        public bool SaveRadarSourcesList()
        {
            bool ret = true;

            lock (_LockObject)
            {
                try
                {
                    using var isoStore = IsolatedStorageFile.GetUserStoreForApplication();
                    // FileMode.Create truncates an older file. Holding the lock stops the list
                    // from changing while it is written.
                    using var stream = isoStore.OpenFile(RADAR_SOURCES_FILENAME, FileMode.Create, FileAccess.Write);
                    // LoadRadarSourcesList expects each element's name to be a RadarSource type
                    // name.
                    new XDocument(new XElement("Contents", _Sources.Select(s => s.ToXml()))).Save(stream);
                    _PendingChanges = false;
                }
                catch (Exception)
                {
                    ret = false;
                }
            }

            return ret;
        }

        /// <summary>
        /// Loads the source's cache; its speedtraps come through SpeedtrapsLoaded.
        /// </summary>
        public bool LoadFromBinaryFiles(RadarSource source)
        {
            return source.LoadFromBinaryFile();
        }

        /// <summary>
        /// A predefined source of the API server (see RadarSource.DatabaseTypes).
        /// </summary>
        public static RadarSource CreateRadarSource(RadarSourceType type, bool active)
        {
            // Types that need user credentials get a PocketGPSWorldSource; types not in the switch
            // below are named after the enum value and have no credits.
            var source = RadarSource.RequiresUserCredentials(type) ? new PocketGPSWorldSource() : new RadarSource();
            source.SourceType = type;
            source.DBFormat = RadarSourceFormat.DefinedBySourceType;
            source.Active = active;
            (source.Name, source.Credits) = type switch
            {
                RadarSourceType.SpeedcamOnlineRusIgo8ExVer1 => ("Russia (iGO)", "Speedcam Online"),
                RadarSourceType.SpeedcamOnlineKzIgo8ExVer1 => ("Kazakhstan (iGO)", "Speedcam Online"),
                RadarSourceType.SpeedcamOnlineAzIgo8ExVer1 => ("Azerbaijan (iGO)", "Speedcam Online"),
                RadarSourceType.SpeedcamOnlineGeIgo8ExVer1 => ("Georgia (iGO)", "Speedcam Online"),
                RadarSourceType.RusAdditionalGeoJson => ("Russia, additional", null),
                RadarSourceType.FranceGeoJson => ("France", "MultiRadars.com"),
                RadarSourceType.FranceOfflineRealtimesGeoJson => ("France, realtime", "CommunautéWaze.com"),
                RadarSourceType.ItalyGeoJson => ("Italy", "Tutor.net"),
                RadarSourceType.BelgiumGeoJson => ("Belgium", "Bip-Radars"),
                RadarSourceType.IsraelGeoJson => ("Israel", "Gozali.me"),
                RadarSourceType.PocketGPSWorldUK => ("PocketGPSWorld UK", "PocketGPSWorld.com"),
                RadarSourceType.PocketGPSWorldEU => ("PocketGPSWorld Europe", "PocketGPSWorld.com"),
                RadarSourceType.PocketGPSWorldAusNz => ("PocketGPSWorld Australia and New Zealand", "PocketGPSWorld.com"),
                _ => (type.ToString(), null)
            };

            return source;
        }

        /// <summary>
        /// Saves the list once communication goes idle, if a source was added, removed, reordered or
        /// updated since the last save.
        /// </summary>
        public async void OnCommunicationIdle(object sender, EventArgs e)
        {
            // _PendingChanges is read without the lock; the save's result is discarded, and a
            // failure leaves the flag set.
            if (_PendingChanges)
                await Task.Run<bool>(() => { return SaveRadarSourcesList(); });
        }

        protected void OnSourceSpeedtrapsLoaded(object sender, IReadOnlyList<Speedtrap> speedtraps)
        {
            // Keeps the source as sender; the listener casts it to IRadarSourceBase.
            SpeedtrapsLoaded?.Invoke(sender, speedtraps);
        }

        protected void OnSourceCommunicationCompleted(object sender, CommunicationCompletedEventArgs e)
        {
            // LastUpdated and LastError have changed.
            _PendingChanges = true;
        }
    }
}
