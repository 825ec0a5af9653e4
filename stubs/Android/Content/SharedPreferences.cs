// Stand-in for the Android platform: shared preferences, kept in an XML file under the app's data folder
// (shared_prefs/NAME.xml) as the platform keeps them. Values are typed: reading a key as another type
// than it was written with throws, as on the platform.
using System.Globalization;
using System.Xml.Linq;
using Android.StandIn;

namespace Android.Content
{
    public interface ISharedPreferences : Runtime.IJavaObject
    {
        IDictionary<string, object> All { get; }

        bool Contains(string key);

        bool GetBoolean(string key, bool defValue);

        float GetFloat(string key, float defValue);

        int GetInt(string key, int defValue);

        long GetLong(string key, long defValue);

        string GetString(string key, string defValue);

        ISharedPreferencesEditor Edit();

        void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);

        void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener);
    }

    public interface ISharedPreferencesEditor : Runtime.IJavaObject
    {
        ISharedPreferencesEditor PutBoolean(string key, bool value);

        ISharedPreferencesEditor PutFloat(string key, float value);

        ISharedPreferencesEditor PutInt(string key, int value);

        ISharedPreferencesEditor PutLong(string key, long value);

        ISharedPreferencesEditor PutString(string key, string value);

        ISharedPreferencesEditor Remove(string key);

        ISharedPreferencesEditor Clear();

        bool Commit();

        void Apply();
    }

    public interface ISharedPreferencesOnSharedPreferenceChangeListener : Runtime.IJavaObject
    {
        void OnSharedPreferenceChanged(ISharedPreferences sharedPreferences, string key);
    }
}

namespace Android.StandIn
{
    using Android.Content;

    internal sealed class SharedPreferencesFile : Java.Lang.Object, ISharedPreferences
    {
        private static readonly Dictionary<string, SharedPreferencesFile> _Open = new();

        private readonly string _Path;
        private readonly Dictionary<string, object> _Values = new();
        /// <summary>
        /// Listeners are held by strong references here, so a listener that is never unregistered
        /// stays alive as long as the store does; Android holds them weakly and may drop a listener
        /// that nothing else references.
        /// </summary>
        private readonly List<ISharedPreferencesOnSharedPreferenceChangeListener> _Listeners = new();

        private SharedPreferencesFile(string path)
        {
            _Path = path;
            if (File.Exists(path))
            {
                foreach (var element in XDocument.Load(path).Root.Elements())
                {
                    var key = (string)element.Attribute("name");
                    var value = (string)element.Attribute("value");
                    // Any other element, such as a <set> of strings, is read as its text content
                    // into a string, where Android reads it as a set; no getter here returns
                    // string sets.
                    _Values[key] = element.Name.LocalName switch
                    {
                        "boolean" => bool.Parse(value),
                        "int" => int.Parse(value, CultureInfo.InvariantCulture),
                        "long" => long.Parse(value, CultureInfo.InvariantCulture),
                        "float" => float.Parse(value, CultureInfo.InvariantCulture),
                        _ => element.Value,
                    };
                }
            }
        }

        /// <summary>The one store of a name; the default preferences are PACKAGE_preferences.</summary>
        public static SharedPreferencesFile Get(string name)
        {
            var path = Path.Combine(Platform.DataDirectory, "shared_prefs", name + ".xml");
            lock (_Open)
            {
                if (!_Open.TryGetValue(path, out var file))
                {
                    file = new SharedPreferencesFile(path);
                    _Open[path] = file;
                }

                return file;
            }
        }

        public IDictionary<string, object> All
        {
            get
            {
                lock (_Values)
                {
                    return new Dictionary<string, object>(_Values);
                }
            }
        }

        public bool Contains(string key)
        {
            lock (_Values)
            {
                return _Values.ContainsKey(key);
            }
        }

        public bool GetBoolean(string key, bool defValue) => Get(key, defValue);

        public float GetFloat(string key, float defValue) => Get(key, defValue);

        public int GetInt(string key, int defValue) => Get(key, defValue);

        public long GetLong(string key, long defValue) => Get(key, defValue);

        public string GetString(string key, string defValue) => Get(key, defValue);

        private T Get<T>(string key, T defValue)
        {
            lock (_Values)
            {
                if (key == null || !_Values.TryGetValue(key, out var value))
                {
                    return defValue;
                }

                return value is T typed ? typed : throw new Java.Lang.ClassCastException($"{value.GetType().Name} cannot be cast to {typeof(T).Name} (key {key})");
            }
        }

        public ISharedPreferencesEditor Edit() => new Editor(this);

        public void RegisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            lock (_Listeners)
            {
                if (!_Listeners.Contains(listener))
                {
                    _Listeners.Add(listener);
                }
            }
        }

        public void UnregisterOnSharedPreferenceChangeListener(ISharedPreferencesOnSharedPreferenceChangeListener listener)
        {
            lock (_Listeners)
            {
                _Listeners.Remove(listener);
            }
        }

        private void Apply(Dictionary<string, object> changes, bool clear)
        {
            var changed = new List<string>();
            lock (_Values)
            {
                if (clear)
                {
                    // Each key removed by Clear is reported to listeners by its name, instead of
                    // the single call with a null key that Android makes on a clear for apps
                    // targeting newer releases.
                    changed.AddRange(_Values.Keys);
                    _Values.Clear();
                }

                foreach (var change in changes)
                {
                    if (change.Value == null)
                    {
                        if (_Values.Remove(change.Key))
                        {
                            changed.Add(change.Key);
                        }
                    }
                    else if (!_Values.TryGetValue(change.Key, out var old) || !old.Equals(change.Value))
                    {
                        _Values[change.Key] = change.Value;
                        changed.Add(change.Key);
                    }
                }

                Save();
            }

            ISharedPreferencesOnSharedPreferenceChangeListener[] listeners;
            lock (_Listeners)
            {
                listeners = _Listeners.ToArray();
            }

            if (listeners.Length > 0 && changed.Count > 0)
            {
                void Notify()
                {
                    foreach (var key in changed.Distinct())
                    {
                        foreach (var listener in listeners)
                        {
                            listener.OnSharedPreferenceChanged(this, key);
                        }
                    }
                }

                if (Platform.IsUiThread)
                {
                    Notify();
                }
                else
                {
                    Platform.Post(Notify);
                }
            }
        }

        private void Save()
        {
            var root = new XElement("map");
            foreach (var pair in _Values.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                root.Add(pair.Value switch
                {
                    bool b => new XElement("boolean", new XAttribute("name", pair.Key), new XAttribute("value", b ? "true" : "false")),
                    int i => new XElement("int", new XAttribute("name", pair.Key), new XAttribute("value", i.ToString(CultureInfo.InvariantCulture))),
                    long l => new XElement("long", new XAttribute("name", pair.Key), new XAttribute("value", l.ToString(CultureInfo.InvariantCulture))),
                    float f => new XElement("float", new XAttribute("name", pair.Key), new XAttribute("value", f.ToString("R", CultureInfo.InvariantCulture))),
                    var s => new XElement("string", new XAttribute("name", pair.Key), s.ToString()),
                });
            }

            Directory.CreateDirectory(Path.GetDirectoryName(_Path));
            var temp = _Path + ".tmp";
            new XDocument(root).Save(temp);
            File.Move(temp, _Path, true);
        }

        private sealed class Editor : Java.Lang.Object, ISharedPreferencesEditor
        {
            private readonly SharedPreferencesFile _File;
            private readonly Dictionary<string, object> _Changes = new();
            private bool _Clear;

            public Editor(SharedPreferencesFile file)
            {
                _File = file;
            }

            public ISharedPreferencesEditor PutBoolean(string key, bool value) => Put(key, value);

            public ISharedPreferencesEditor PutFloat(string key, float value) => Put(key, value);

            public ISharedPreferencesEditor PutInt(string key, int value) => Put(key, value);

            public ISharedPreferencesEditor PutLong(string key, long value) => Put(key, value);

            /// <summary>A null value removes the key.</summary>
            public ISharedPreferencesEditor PutString(string key, string value) => Put(key, value);

            public ISharedPreferencesEditor Remove(string key) => Put(key, null);

            public ISharedPreferencesEditor Clear()
            {
                _Clear = true;
                return this;
            }

            private ISharedPreferencesEditor Put(string key, object value)
            {
                _Changes[key] = value;
                return this;
            }

            public bool Commit()
            {
                _File.Apply(new Dictionary<string, object>(_Changes), _Clear);
                _Changes.Clear();
                _Clear = false;
                // Commit returns true whenever Save finishes, and a failed write throws out of
                // Save; Android's commit returns false when the write fails.
                return true;
            }

            /// <summary>
            /// Apply writes the file synchronously on the calling thread, where Android updates
            /// memory at once and writes to disk in the background.
            /// </summary>
            public void Apply() => Commit();
        }
    }
}
