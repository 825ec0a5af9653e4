// Stand-in for the Android platform: AndroidX.Preference. A preference screen is read from the app's
// xml resource; a preference shows its stored value and a change writes it to the default shared
// preferences (a switch or checkbox as a bool, a list or text field as a string); a nested screen opens
// through the activity's callback; a preference with an <intent> starts that activity.
using System.Xml.Linq;
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace AndroidX.Preference
{
    public static class PreferenceManager
    {
        public static ISharedPreferences GetDefaultSharedPreferences(Context context) =>
            SharedPreferencesFile.Get((context?.PackageName ?? Platform.PackageName) + "_preferences");
    }

    public class Preference : Java.Lang.Object
    {
        internal Preference(Context context, XElement element)
        {
            Context = context;
            var a = new AttributeReader(new XmlAttributeSet(element));
            Kind = element.Name.LocalName.Substring(element.Name.LocalName.LastIndexOf('.') + 1);
            Key = a.String("key");
            Title = a.Text("title");
            Summary = a.Text("summary");
            Enabled = a.Bool("enabled") ?? true;
            DefaultValue = a.String("defaultValue");
            var entries = a.Id("entries");
            var values = a.Id("entryValues");
            Entries = entries > 0 ? context.Resources.GetTextArray(entries.Value) : null;
            EntryValues = values > 0 ? context.Resources.GetTextArray(values.Value) : null;
            var intent = element.Element("intent");
            if (intent != null)
            {
                // Only the action is read; AndroidX also takes targetPackage, targetClass and data
                // from the intent element.
                Intent = new Intent(new AttributeReader(new XmlAttributeSet(intent)).String("action"));
            }
        }

        public Context Context { get; }

        public string Key { get; set; }

        public string Title { get; set; }

        public string Summary { get; set; }

        public bool Enabled { get; set; }

        public Intent Intent { get; set; }

        public ISharedPreferences SharedPreferences => PreferenceManager.GetDefaultSharedPreferences(Context);

        /// <summary>The XML tag: SwitchPreferenceCompat, CheckBoxPreference, ListPreference, EditTextPreference...</summary>
        internal string Kind { get; }

        internal string DefaultValue { get; }

        internal string[] Entries { get; }

        internal string[] EntryValues { get; }

        internal PreferenceFragmentCompat Fragment { get; set; }

        internal bool IsTwoState => Kind.Contains("Switch", StringComparison.Ordinal) || Kind.StartsWith("CheckBox", StringComparison.Ordinal);

        /// <summary>The value as stored, or the XML default.</summary>
        internal object Value => IsTwoState
            ? SharedPreferences.GetBoolean(Key, DefaultValue == "true")
            : SharedPreferences.GetString(Key, DefaultValue);

        /// <summary>A tap: toggles a two-state preference, opens a nested screen or starts the preference's intent.</summary>
        internal void PerformClick()
        {
            if (!Enabled)
            {
                return;
            }

            if (IsTwoState)
            {
                SharedPreferences.Edit().PutBoolean(Key, !(bool)Value).Apply();
            }
            else if (this is PreferenceScreen screen)
            {
                (Fragment?.Activity as PreferenceFragmentCompat.IOnPreferenceStartScreenCallback)?.OnPreferenceStartScreen(Fragment, screen);
            }
            else if (Intent != null)
            {
                Context.StartActivity(Intent);
            }
        }

        /// <summary>The user enters a text or picks a list entry (by its value or its shown text).</summary>
        internal void Choose(string value)
        {
            if (EntryValues != null && Entries != null && !EntryValues.Contains(value))
            {
                var index = Array.IndexOf(Entries, value);
                value = index >= 0 ? EntryValues[index] : throw new ArgumentException($"{value} is not an entry of {Key}");
            }

            SharedPreferences.Edit().PutString(Key, value).Apply();
        }
    }

    public class PreferenceGroup : Preference
    {
        private readonly List<Preference> _Children = new();

        internal PreferenceGroup(Context context, XElement element) : base(context, element)
        {
            foreach (var child in element.Elements().Where(e => e.Name.LocalName != "intent"))
            {
                var kind = child.Name.LocalName;
                _Children.Add(kind.EndsWith("PreferenceScreen", StringComparison.Ordinal)
                    ? new PreferenceScreen(context, child)
                    : kind.EndsWith("PreferenceCategory", StringComparison.Ordinal) ? new PreferenceGroup(context, child) : new Preference(context, child));
            }
        }

        public int PreferenceCount => _Children.Count;

        public Preference GetPreference(int index) => _Children[index];

        /// <summary>
        /// A group never matches its own key here; AndroidX returns the group itself when the key
        /// is its own, and throws on a null key.
        /// </summary>
        public Preference FindPreference(string key)
        {
            foreach (var child in _Children)
            {
                if (child.Key == key)
                {
                    return child;
                }

                if (child is PreferenceGroup group && group.FindPreference(key) is Preference found)
                {
                    return found;
                }
            }

            return null;
        }

        internal IEnumerable<Preference> All() => _Children.SelectMany(c => c is PreferenceGroup g ? g.All().Prepend(c) : new[] { c });
    }

    public sealed class PreferenceScreen : PreferenceGroup
    {
        internal PreferenceScreen(Context context, XElement element) : base(context, element)
        {
        }
    }

    public abstract class PreferenceFragmentCompat : Fragment.App.Fragment
    {
        public const string ArgPreferenceRoot = "androidx.preference.PreferenceFragmentCompat.PREFERENCE_ROOT";

        public PreferenceScreen PreferenceScreen { get; set; }

        public abstract void OnCreatePreferences(Bundle savedInstanceState, string rootKey);

        public override void OnCreate(Bundle savedInstanceState)
        {
            base.OnCreate(savedInstanceState);
            OnCreatePreferences(savedInstanceState, Arguments?.GetString(ArgPreferenceRoot));
        }

        /// <summary>
        /// An empty frame, so nothing lists the preferences, unlike AndroidX, which shows them in a
        /// RecyclerView.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => new global::Android.Widget.FrameLayout(Context);

        public void SetPreferencesFromResource(int preferencesResId, string key)
        {
            var root = new PreferenceScreen(Context, ResourceTable.LoadXml(preferencesResId));
            var screen = key == null ? root : root.FindPreference(key) as PreferenceScreen
                ?? throw new ArgumentException($"Preference object with key {key} is not a PreferenceScreen");
            foreach (var preference in screen.All().Prepend(screen))
            {
                preference.Fragment = this;
            }

            PreferenceScreen = screen;
        }

        public Preference FindPreference(string key) => PreferenceScreen?.FindPreference(key);

        public interface IOnPreferenceStartScreenCallback : global::Android.Runtime.IJavaObject
        {
            bool OnPreferenceStartScreen(PreferenceFragmentCompat caller, PreferenceScreen pref);
        }
    }
}
