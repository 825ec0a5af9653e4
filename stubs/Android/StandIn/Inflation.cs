// Stand-in for the Android platform: building views and menus from the app's layout and menu XML.
// Tags name framework views by short name, library views by Java name (androidx..., com.google...),
// the app's views by C# full name; each is made through its (Context, IAttributeSet) constructor.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;

namespace Android.StandIn
{
    /// <summary>The attributes of one XML element.</summary>
    internal sealed class XmlAttributeSet : Java.Lang.Object, IAttributeSet
    {
        private readonly XAttribute[] _Attributes;

        public XmlAttributeSet(XElement element)
        {
            Element = element;
            _Attributes = element.Attributes().Where(a => !a.IsNamespaceDeclaration).ToArray();
        }

        public XElement Element { get; }

        public int AttributeCount => _Attributes.Length;

        public string GetAttributeName(int index) => _Attributes[index].Name.LocalName;

        public string GetAttributeValue(int index) => _Attributes[index].Value;

        public string GetAttributeValue(string namespaceUri, string name)
        {
            foreach (var attribute in _Attributes)
            {
                if (attribute.Name.LocalName != name)
                {
                    continue;
                }

                var ns = attribute.Name.NamespaceName;
                // A null namespace here matches any attribute that has a namespace other than
                // android, such as the app: ones; on Android null picks only attributes with no
                // namespace.
                if (namespaceUri == null ? ns != ResourceTable.AndroidNamespace && ns != "" : ns == namespaceUri)
                {
                    return attribute.Value;
                }
            }

            return null;
        }
    }

    /// <summary>Reads typed android: attributes (and the app's own ones) from an attribute set.</summary>
    internal sealed class AttributeReader
    {
        private readonly IAttributeSet _Set;

        public AttributeReader(IAttributeSet set)
        {
            _Set = set;
        }

        public string String(string name) => _Set?.GetAttributeValue(ResourceTable.AndroidNamespace, name);

        public string AppString(string name) => _Set?.GetAttributeValue(null, name);

        public string Text(string name) => ResourceTable.Text(String(name));

        public int? Id(string name)
        {
            var raw = String(name);
            return raw == null ? null : ResourceTable.IdOfReference(raw);
        }

        public bool? Bool(string name) => String(name) is string raw ? bool.Parse(raw) : null;

        public int? Int(string name)
        {
            var raw = String(name);
            if (raw == null)
            {
                return null;
            }

            return raw.StartsWith("@integer/", StringComparison.Ordinal)
                ? int.Parse(ResourceTable.Value("integer", raw.Substring(9)).Value.Trim(), CultureInfo.InvariantCulture)
                : int.Parse(raw, CultureInfo.InvariantCulture);
        }

        public float? Float(string name) => String(name) is string raw ? float.Parse(raw, CultureInfo.InvariantCulture) : null;

        public float? Dimension(string name) => String(name) is string raw ? ResourceTable.Dimension(raw) : null;

        /// <summary>
        /// Theme attributes (?attr/...) give null, as no theme is resolved; Android looks them up
        /// in the theme.
        /// </summary>
        public int? Color(string name) => String(name) is string raw && !raw.StartsWith("?", StringComparison.Ordinal) ? ResourceTable.Color(raw) : null;

        /// <summary>A layout size: match_parent, wrap_content or a dimension; wrap_content when missing.</summary>
        public int Size(string name) => String(name) switch
        {
            null or "wrap_content" => ViewGroup.LayoutParams.WrapContent,
            "match_parent" or "fill_parent" => ViewGroup.LayoutParams.MatchParent,
            var raw => (int)ResourceTable.Dimension(raw),
        };

        public GravityFlags Gravity(string name)
        {
            GravityFlags gravity = 0;
            foreach (var part in (String(name) ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
            {
                gravity |= part switch
                {
                    "top" => GravityFlags.Top,
                    "bottom" => GravityFlags.Bottom,
                    "left" => GravityFlags.Left,
                    "right" => GravityFlags.Right,
                    "start" => GravityFlags.Start,
                    "end" => GravityFlags.End,
                    "center" => GravityFlags.Center,
                    "center_horizontal" => GravityFlags.CenterHorizontal,
                    "center_vertical" => GravityFlags.CenterVertical,
                    _ => 0,
                };
            }

            return gravity;
        }

        public Drawable Drawable(string name) => String(name) is string raw ? Platform.LoadDrawable(raw) : null;
    }

    public static partial class Platform
    {
        /// <summary>Makes the drawable a layout attribute names ("@drawable/x", "#colour"); a blank one here.</summary>
        public static Func<string, Drawable> DrawableLoader { get; set; } = raw => (Drawable)ShapeOf(raw) ?? new BlankDrawable();

        internal static Drawable LoadDrawable(string raw) => DrawableLoader(raw);
    }

    internal sealed class BlankDrawable : Drawable
    {
    }

    internal static class LayoutReader
    {
        private static readonly Dictionary<string, Type> _ViewTypes = new();

        public static View Inflate(Context context, int layoutId, ViewGroup root, bool attachToRoot)
        {
            var element = ResourceTable.LoadXml(layoutId);
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                {
                    throw new Android.Views.InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                }

                AddChildren(context, element, root);
                return root;
            }

            var view = Create(context, element, root);
            if (view is ViewGroup group)
            {
                AddChildren(context, element, group);
            }

            if (root != null && attachToRoot)
            {
                root.AddView(view);
                return root;
            }

            return view;
        }

        private static void AddChildren(Context context, XElement element, ViewGroup parent)
        {
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "include":
                        // Only the include tag's id is applied, not its layout_width and
                        // layout_height as on Android. An included layout with a <merge> root
                        // throws here, since attachToRoot is false, whereas Android adds its
                        // children to the parent.
                        var layout = ResourceTable.IdOfReference((string)child.Attribute("layout"));
                        var included = Inflate(context, layout, parent, false);
                        var id = new AttributeReader(new XmlAttributeSet(child)).Id("id");
                        if (id.HasValue && id.Value != 0)
                        {
                            included.Id = id.Value;
                        }

                        if (included != parent)
                        {
                            parent.AddView(included);
                        }

                        break;
                    // These tags are skipped; Android gives focus to the parent view or sets a
                    // keyed tag on it.
                    case "requestFocus":
                    case "tag":
                        break;
                    default:
                        var view = Create(context, child, parent);
                        if (view is ViewGroup group)
                        {
                            AddChildren(context, child, group);
                        }

                        parent.AddView(view);
                        break;
                }
            }
        }

        private static View Create(Context context, XElement element, ViewGroup parent)
        {
            var attrs = new XmlAttributeSet(element);
            var name = element.Name.LocalName == "view" ? (string)element.Attribute("class") : element.Name.LocalName;
            var type = ViewType(name);
            View view;
            try
            {
                var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                // A view with only a (Context) constructor is still made, without its attributes;
                // Android requires the (Context, IAttributeSet) constructor and fails otherwise.
                view = ctor != null
                    ? (View)ctor.Invoke(new object[] { context, attrs })
                    : (View)Activator.CreateInstance(type, context);
            }
            catch (TargetInvocationException ex)
            {
                throw new Android.Views.InflateException($"Error inflating class {name}", ex.InnerException);
            }

            // A root view inflated with no parent gets margin layout params here; Android leaves
            // its layout params unset in that case.
            view.LayoutParameters = parent != null ? parent.GenerateLayoutParams(attrs) : new ViewGroup.MarginLayoutParams(context, attrs);
            return view;
        }

        /// <summary>The class of a layout tag.</summary>
        internal static Type ViewType(string name)
        {
            lock (_ViewTypes)
            {
                if (_ViewTypes.TryGetValue(name, out var known))
                {
                    return known;
                }

                Type type;
                var dot = name.LastIndexOf('.');
                if (dot < 0)
                {
                    // Short names are looked up in Android.Widget and Android.Views only; Android
                    // also tries android.webkit and android.app.
                    type = new[] { "Android.Widget.", "Android.Views." }.Select(ns => typeof(View).Assembly.GetType(ns + name)).FirstOrDefault(t => t != null);
                }
                else
                {
                    // The app's own views by C# name; library views by Java package, e.g.
                    // androidx.appcompat.widget.Toolbar is AndroidX.AppCompat.Widget.Toolbar.
                    type = Platform.FindAppType(name);
                    if (type == null)
                    {
                        var package = Flatten(name.Substring(0, dot).Replace("com.google.", "google."));
                        var simple = name.Substring(dot + 1);
                        type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == simple && t.Namespace != null && Flatten(t.Namespace) == package);
                    }
                }

                if (type == null || !typeof(View).IsAssignableFrom(type))
                {
                    throw new Android.Views.InflateException($"Binary XML file: Error inflating class {name}");
                }

                _ViewTypes[name] = type;
                return type;
            }
        }

        private static string Flatten(string ns) => ns.Replace(".", "").ToLowerInvariant();
    }

    internal static class MenuReader
    {
        public static void Inflate(Context context, int menuRes, IMenu menu)
        {
            var root = ResourceTable.LoadXml(menuRes);
            AddItems(context, root, (Menu)menu, true, true);
        }

        private static void AddItems(Context context, XElement parent, Menu menu, bool groupEnabled, bool groupVisible)
        {
            foreach (var element in parent.Elements())
            {
                var a = new AttributeReader(new XmlAttributeSet(element));
                if (element.Name.LocalName == "group")
                {
                    AddItems(context, element, menu, a.Bool("enabled") ?? groupEnabled, a.Bool("visible") ?? groupVisible);
                    continue;
                }

                if (element.Name.LocalName != "item")
                {
                    continue;
                }

                var item = new MenuItem(a.Id("id") ?? 0, a.Text("title"))
                {
                    Enabled = a.Bool("enabled") ?? groupEnabled,
                    Visible = a.Bool("visible") ?? groupVisible,
                    Checkable = a.Bool("checkable") ?? false,
                    Checked = a.Bool("checked") ?? false,
                    Icon = a.Drawable("icon"),
                };
                var actionViewClass = a.AppString("actionViewClass");
                if (actionViewClass != null)
                {
                    item.ActionView = (View)Activator.CreateInstance(LayoutReader.ViewType(actionViewClass), context);
                }

                // When both are given, the action layout wins here; Android keeps actionViewClass
                // and ignores the layout.
                var actionLayout = a.AppString("actionLayout");
                if (actionLayout != null)
                {
                    item.ActionView = LayoutReader.Inflate(context, ResourceTable.IdOfReference(actionLayout), null, false);
                }

                var subMenu = element.Element("menu");
                if (subMenu != null)
                {
                    item.SubMenu = new Menu(context);
                    AddItems(context, subMenu, item.SubMenu, true, true);
                }

                menu.Add(item);
            }
        }
    }
}
