// Stand-in for the Android platform: the resource table. Ids come from the app's generated Resource class
// (its nested Layout, Id, String... classes, read by reflection), values and files from the app's
// Resources/ folder copied beside the assembly.
using System.Globalization;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace Android.StandIn
{
    /// <summary>
    /// Maps resource ids to their type and name by reading, through reflection, the int fields of
    /// the framework Resource class and of the app's generated top-level Resource class, and
    /// resolves values and files from a Resources folder on disk. The id tables are built lazily
    /// under one lock, and are built again on each lookup until the app's Resource class is found.
    /// The parsed values folder is cached until Directory is set. String, dimension and colour text
    /// is converted from the raw XML values.
    /// </summary>
    public static class ResourceTable
    {
        public const string AndroidNamespace = "http://schemas.android.com/apk/res/android";

        private static readonly object _Lock = new();
        private static Dictionary<int, (string Type, string Name)> _Names;
        private static Dictionary<(string Type, string Name), int> _Ids;
        private static Dictionary<(string Type, string Name), XElement> _Values;
        private static string _Directory;
        private static bool _Retry;

        /// <summary>Where the app's Resources/ folder is; found beside the app assembly unless set.</summary>
        public static string Directory
        {
            get
            {
                if (_Directory == null)
                {
                    var candidates = Platform.AppAssemblies.Select(a => Path.GetDirectoryName(a.Location))
                        .Append(AppContext.BaseDirectory)
                        .Where(d => !string.IsNullOrEmpty(d))
                        .Select(d => Path.Combine(d, "Resources"));
                    _Directory = candidates.FirstOrDefault(System.IO.Directory.Exists) ?? Path.Combine(AppContext.BaseDirectory, "Resources");
                }

                return _Directory;
            }
            set
            {
                lock (_Lock)
                {
                    _Directory = value;
                    _Values = null;
                }
            }
        }

        /// <summary>The type and name of a resource id ("layout", "main"), or null when the id is unknown.</summary>
        public static (string Type, string Name)? NameOf(int id)
        {
            Load();
            return _Names.TryGetValue(id, out var name) ? name : null;
        }

        /// <summary>The id of a named resource, 0 when there is none. Framework names start with "android:".</summary>
        public static int IdOf(string type, string name)
        {
            Load();
            return _Ids.TryGetValue((type, name), out var id) ? id : 0;
        }

        /// <summary>Resolves a reference such as "@+id/name", "@string/x" or "@android:id/home" to its id.</summary>
        public static int IdOfReference(string reference)
        {
            if (string.IsNullOrEmpty(reference) || reference[0] != '@' && reference[0] != '?')
            {
                return 0;
            }

            var body = reference.TrimStart('@', '?', '+');
            var framework = body.StartsWith("android:", StringComparison.Ordinal);
            if (framework)
            {
                body = body.Substring("android:".Length);
            }

            var slash = body.IndexOf('/');
            if (slash < 0)
            {
                return 0;
            }

            var type = body.Substring(0, slash);
            var name = body.Substring(slash + 1);
            return IdOf(type, framework ? "android:" + name : name);
        }

        private static void Load()
        {
            lock (_Lock)
            {
                if (_Names != null && !_Retry)
                {
                    return;
                }

                var names = new Dictionary<int, (string, string)>();
                var ids = new Dictionary<(string, string), int>();
                AddClass(typeof(Android.Resource), "android:", names, ids);
                var generated = Platform.AppAssemblies.SelectMany(Platform.SafeTypes)
                    .FirstOrDefault(t => t.Name == "Resource" && !t.IsNested && NestedClasses(t).Any(n => n.Name == "Layout" || n.Name == "Id"));
                if (generated == null)
                {
                    // The app assembly is not loaded yet: framework ids only, and look again next time.
                    _Ids = ids;
                    _Names = names;
                    _Retry = true;
                    return;
                }

                AddClass(generated, "", names, ids);
                _Ids = ids;
                _Names = names;
                _Retry = false;
            }
        }

        private static IEnumerable<Type> NestedClasses(Type type)
        {
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (var nested in t.GetNestedTypes(BindingFlags.Public))
                {
                    yield return nested;
                }
            }
        }

        private static void AddClass(Type resource, string prefix, Dictionary<int, (string, string)> names, Dictionary<(string, string), int> ids)
        {
            foreach (var nested in NestedClasses(resource))
            {
                var type = nested.Name switch
                {
                    "Dimension" => "dimen",
                    "Attribute" => "attr",
                    "Boolean" => "bool",
                    "Animation" => "anim",
                    _ => nested.Name.ToLowerInvariant(),
                };
                foreach (var field in nested.GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy))
                {
                    if (field.FieldType != typeof(int))
                    {
                        continue;
                    }

                    var id = (int)field.GetValue(null);
                    var key = (type, prefix + field.Name);
                    ids.TryAdd(key, id);
                    if (type != "styleable")
                    {
                        names.TryAdd(id, key);
                    }
                }
            }
        }

        /// <summary>The file of a file-based resource (layout, menu, xml, raw, drawable), or null.</summary>
        public static string FindFile(int id)
        {
            var name = NameOf(id);
            return name == null ? null : FindFile(name.Value.Type, name.Value.Name);
        }

        internal static string FindFile(string type, string name)
        {
            if (!System.IO.Directory.Exists(Directory))
            {
                return null;
            }

            // Android chooses among qualified folders (layout-land, drawable-hdpi...) by the
            // device configuration, but this tries the folders shortest name first and takes the
            // first one that holds the file, so the unqualified folder wins whenever it has the
            // file.
            var folders = System.IO.Directory.GetDirectories(Directory)
                .Where(d => Path.GetFileName(d) == type || Path.GetFileName(d).StartsWith(type + "-", StringComparison.Ordinal))
                .OrderBy(d => Path.GetFileName(d).Length);
            foreach (var folder in folders)
            {
                var file = System.IO.Directory.GetFiles(folder)
                    .FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase));
                if (file != null)
                {
                    return file;
                }
            }

            return null;
        }

        /// <summary>Loads an XML resource file (layout, menu, xml) by id; throws NotFoundException when missing.</summary>
        internal static XElement LoadXml(int id)
        {
            var file = FindFile(id) ?? throw new Content.Res.Resources.NotFoundException($"Resource ID #0x{id:x}");
            return XDocument.Load(file).Root;
        }

        /// <summary>The element that defines a value resource (string, array, dimen, color...) in values/.</summary>
        internal static XElement Value(string type, string name)
        {
            lock (_Lock)
            {
                if (_Values == null)
                {
                    _Values = new Dictionary<(string, string), XElement>();
                    // Only the unqualified values folder is read here; qualified folders such as
                    // values-fr or values-night, which Android would choose by locale or night
                    // mode, are ignored.
                    var folder = Path.Combine(Directory, "values");
                    if (System.IO.Directory.Exists(folder))
                    {
                        foreach (var file in System.IO.Directory.GetFiles(folder, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
                        {
                            foreach (var element in XDocument.Load(file).Root.Elements())
                            {
                                var valueName = (string)element.Attribute("name");
                                if (valueName == null)
                                {
                                    continue;
                                }

                                var valueType = element.Name.LocalName switch
                                {
                                    "string-array" or "integer-array" => "array",
                                    "item" => (string)element.Attribute("type") ?? "item",
                                    var other => other,
                                };
                                _Values[(valueType, valueName)] = element;
                            }
                        }
                    }
                }

                return _Values.TryGetValue((type, name), out var value) ? value : null;
            }
        }

        /// <summary>Gives a string resource another value on this device (the host points api_host at a server).</summary>
        public static void SetString(string name, string text)
        {
            Value("string", name);
            lock (_Lock)
            {
                _Values[("string", name)] = new XElement("string", new XAttribute("name", name), text);
            }
        }

        internal static XElement Value(int id, string type)
        {
            var name = NameOf(id);
            if (name == null || name.Value.Type != type)
            {
                throw new Content.Res.Resources.NotFoundException($"{type} resource ID #0x{id:x}");
            }

            return Value(type, name.Value.Name) ?? throw new Content.Res.Resources.NotFoundException($"{type}/{name.Value.Name}");
        }

        /// <summary>The text of a string resource or of a literal attribute value ("@string/x" is followed).</summary>
        public static string Text(string raw)
        {
            if (raw == null)
            {
                return null;
            }

            if (raw.StartsWith("@string/", StringComparison.Ordinal))
            {
                var element = Value("string", raw.Substring("@string/".Length));
                return element == null ? raw : StringValue(element);
            }

            if (raw.StartsWith("@android:string/", StringComparison.Ordinal))
            {
                // A framework string gives its own resource name here, where Android gives the
                // framework's text for that name.
                return raw.Substring("@android:string/".Length);
            }

            return raw.StartsWith("\\@", StringComparison.Ordinal) ? raw.Substring(1) : raw;
        }

        /// <summary>The text of a string element: markup dropped, Android's quoting and escapes applied.</summary>
        internal static string StringValue(XElement element)
        {
            var raw = element.Value;
            var text = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < raw.Length; i++)
            {
                var c = raw[i];
                if (c == '\\' && i + 1 < raw.Length)
                {
                    var next = raw[++i];
                    text.Append(next switch { 'n' => '\n', 't' => '\t', _ => next });
                }
                else if (c == '"')
                {
                    quoted = !quoted;
                }
                else if (char.IsWhiteSpace(c) && !quoted)
                {
                    if (text.Length == 0 || text[^1] != ' ')
                    {
                        text.Append(' ');
                    }
                }
                else
                {
                    text.Append(c);
                }
            }

            return raw.Contains('"') ? text.ToString() : text.ToString().Trim();
        }

        /// <summary>Converts a dimension ("16dp", "12sp", "3px", "@dimen/x") to pixels.</summary>
        public static float Dimension(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return 0;
            }

            if (raw.StartsWith("@dimen/", StringComparison.Ordinal))
            {
                var element = Value("dimen", raw.Substring("@dimen/".Length)) ?? throw new Content.Res.Resources.NotFoundException(raw);
                return Dimension(element.Value.Trim());
            }

            var end = raw.Length;
            while (end > 0 && char.IsLetter(raw[end - 1]))
            {
                end--;
            }

            var number = float.Parse(raw.Substring(0, end), CultureInfo.InvariantCulture);
            var density = Util.DisplayMetrics.ScreenDensity;
            // Both dp and sp are scaled by density alone here; Android also scales sp by the
            // user's font size setting.
            return raw.Substring(end) switch
            {
                "dp" or "dip" or "sp" => number * density,
                "pt" => number * density * 160f / 72f,
                "in" => number * density * 160f,
                "mm" => number * density * 160f / 25.4f,
                _ => number,
            };
        }

        /// <summary>Converts a colour ("#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB", "@color/x") to ARGB.</summary>
        public static int Color(string raw)
        {
            if (raw.StartsWith("@color/", StringComparison.Ordinal))
            {
                var element = Value("color", raw.Substring("@color/".Length)) ?? throw new Content.Res.Resources.NotFoundException(raw);
                return Color(element.Value.Trim());
            }

            if (raw.StartsWith("@android:color/", StringComparison.Ordinal))
            {
                // Only white and black are known here; any other framework colour gives 0 (fully
                // transparent), whereas Android gives each one its defined value.
                return raw.Substring("@android:color/".Length) switch
                {
                    "white" => unchecked((int)0xFFFFFFFF),
                    "black" => unchecked((int)0xFF000000),
                    _ => 0,
                };
            }

            var hex = raw.TrimStart('#');
            if (hex.Length <= 4)
            {
                hex = string.Concat(hex.Select(c => new string(c, 2)));
            }

            var value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return unchecked((int)(hex.Length == 6 ? 0xFF000000 | value : value));
        }
    }
}
