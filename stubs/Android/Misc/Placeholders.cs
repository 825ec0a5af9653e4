// Stand-in for the Android platform: namespaces the app names in using directives but takes nothing from,
// and the classes it imports with "using static" and takes nothing from. Each holds one type no app file uses.
namespace Android.Webkit
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Android.Preferences
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Android.Hardware
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Android.Hardware.Lights
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Android.Text.Format
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Google.Android.Material.Progressindicator
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace Android.Icu.Text
{
    public sealed class ListFormatter : Java.Lang.Object
    {
        private ListFormatter()
        {
        }
    }
}

namespace Java.Util.Jar
{
    public class Attributes : Java.Lang.Object
    {
        private Attributes()
        {
        }
    }
}
