// Stand-in for the Android platform: Android.Content.Res (resources read from the app's Resources/ folder,
// configuration of the fixed screen, styled attributes of custom views).
using System.Globalization;
using Android.Content.PM;
using Android.StandIn;
using Android.Util;

namespace Android.Content.Res
{
    public class Resources : Java.Lang.Object
    {
        private static readonly Lazy<Resources> _Instance = new(() => new Resources());
        private static readonly Lazy<Theme> _AppTheme = new(() => new Theme());

        internal static Resources System => _Instance.Value;

        internal static Theme AppTheme => _AppTheme.Value;

        public Configuration Configuration { get; } = new Configuration();

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public string GetString(int id) => ResourceTable.StringValue(ResourceTable.Value(id, "string"));

        public string GetString(int id, params Java.Lang.Object[] formatArgs) =>
            string.Format(CultureInfo.CurrentCulture, GetString(id), formatArgs.Select(a => a?._Value ?? (object)a).ToArray());

        public string GetText(int id) => GetString(id);

        public string[] GetStringArray(int id) =>
            ResourceTable.Value(id, "array").Elements("item").Select(item => ResourceTable.Text(ResourceTable.StringValue(item))).ToArray();

        public string[] GetTextArray(int id) => GetStringArray(id);

        public int[] GetIntArray(int id) =>
            GetStringArray(id).Select(s => int.Parse(s, CultureInfo.InvariantCulture)).ToArray();

        public float GetDimension(int id) => ResourceTable.Dimension(ResourceTable.Value(id, "dimen").Value.Trim());

        public int GetDimensionPixelSize(int id)
        {
            var size = GetDimension(id);
            var pixels = (int)(size + 0.5f);
            // Rounds negatives toward zero here, so -2.7 gives (int)(-2.2) = -2, where Android
            // rounds away from zero to -3; positive sizes match, with 0.2 giving 1.
            return pixels == 0 && size > 0 ? 1 : pixels;
        }

        public int GetColor(int id, Theme theme) => ResourceTable.Color(ResourceTable.Value(id, "color").Value.Trim());

        public int GetInteger(int id) => int.Parse(ResourceTable.Value(id, "integer").Value.Trim(), CultureInfo.InvariantCulture);

        public bool GetBoolean(int id) => bool.Parse(ResourceTable.Value(id, "bool").Value.Trim());

        public Stream OpenRawResource(int id)
        {
            var file = ResourceTable.FindFile(id) ?? throw new NotFoundException($"Resource ID #0x{id:x}");
            return File.OpenRead(file);
        }

        public class NotFoundException : Java.Lang.RuntimeException
        {
            public NotFoundException(string message) : base(message)
            {
            }
        }

        public sealed class Theme : Java.Lang.Object
        {
            /// <summary>Reads the attributes a custom view declares (its styleable) from the layout's attribute set.</summary>
            public TypedArray ObtainStyledAttributes(IAttributeSet set, int[] attrs, int defStyleAttr, int defStyleRes) => new TypedArray(set, attrs);
        }
    }

    public class TypedArray : Java.Lang.Object
    {
        private readonly string[] _Values;

        internal TypedArray(IAttributeSet set, int[] attrs)
        {
            _Values = attrs.Select(attr =>
            {
                var name = ResourceTable.NameOf(attr)?.Name;
                if (name == null || set == null)
                {
                    return null;
                }

                return name.StartsWith("android:", StringComparison.Ordinal)
                    ? set.GetAttributeValue(ResourceTable.AndroidNamespace, name.Substring("android:".Length))
                    : set.GetAttributeValue(null, name);
            }).ToArray();
        }

        public int Length() => _Values.Length;

        public bool HasValue(int index) => index >= 0 && index < _Values.Length && _Values[index] != null;

        public float GetDimension(int index, float defValue) => HasValue(index) ? ResourceTable.Dimension(_Values[index]) : defValue;

        /// <summary>
        /// Has no minimum of 1 here, so 0.3 gives 0 while Resources.GetDimensionPixelSize gives 1;
        /// Android's TypedArray applies the same rounding rule as Resources.
        /// </summary>
        public int GetDimensionPixelSize(int index, int defValue) => HasValue(index) ? (int)(ResourceTable.Dimension(_Values[index]) + 0.5f) : defValue;

        public Graphics.Color GetColor(int index, Graphics.Color defValue) => HasValue(index) ? new Graphics.Color(ResourceTable.Color(_Values[index])) : defValue;

        public int GetColor(int index, int defValue) => HasValue(index) ? ResourceTable.Color(_Values[index]) : defValue;

        public string GetString(int index) => HasValue(index) ? ResourceTable.Text(_Values[index]) : null;

        public bool GetBoolean(int index, bool defValue) => HasValue(index) ? bool.Parse(_Values[index]) : defValue;

        public int GetInt(int index, int defValue) => HasValue(index) ? int.Parse(_Values[index], CultureInfo.InvariantCulture) : defValue;

        public float GetFloat(int index, float defValue) => HasValue(index) ? float.Parse(_Values[index], CultureInfo.InvariantCulture) : defValue;

        /// <summary>
        /// Does nothing in this stub, so the array stays readable afterwards; Android returns it to
        /// a pool and throws on later reads.
        /// </summary>
        public void Recycle()
        {
        }
    }

    public enum Orientation
    {
        Undefined = 0,
        Portrait = 1,
        Landscape = 2,
        Square = 3,
    }

    [Flags]
    public enum ScreenLayout
    {
        SizeSmall = 1,
        SizeNormal = 2,
        SizeLarge = 3,
        SizeXlarge = 4,
        SizeMask = 15,
    }

    /// <summary>The device configuration: a phone screen in portrait, in the current culture.</summary>
    public sealed class Configuration : Java.Lang.Object
    {
        public Configuration()
        {
            var metrics = new DisplayMetrics();
            DensityDpi = metrics.DensityDpi;
            ScreenWidthDp = (int)(metrics.WidthPixels / metrics.Density);
            ScreenHeightDp = (int)(metrics.HeightPixels / metrics.Density);
            Orientation = Orientation.Portrait;
            ScreenLayout = ScreenLayout.SizeNormal;
            LocaleName = CultureInfo.CurrentCulture.Name;
        }

        public Orientation Orientation { get; set; }

        public int ScreenHeightDp { get; set; }

        public int ScreenWidthDp { get; set; }

        public int DensityDpi { get; set; }

        public ScreenLayout ScreenLayout { get; set; }

        internal string LocaleName { get; set; }

        public void SetTo(Configuration other)
        {
            Orientation = other.Orientation;
            ScreenHeightDp = other.ScreenHeightDp;
            ScreenWidthDp = other.ScreenWidthDp;
            DensityDpi = other.DensityDpi;
            ScreenLayout = other.ScreenLayout;
            LocaleName = other.LocaleName;
        }

        public ConfigChanges Diff(Configuration other)
        {
            ConfigChanges changes = 0;
            if (other.Orientation != Orientation)
            {
                changes |= ConfigChanges.Orientation;
            }

            if (other.ScreenHeightDp != ScreenHeightDp || other.ScreenWidthDp != ScreenWidthDp)
            {
                changes |= ConfigChanges.ScreenSize;
            }

            if (other.ScreenLayout != ScreenLayout)
            {
                changes |= ConfigChanges.ScreenLayout;
            }

            if (other.DensityDpi != DensityDpi)
            {
                changes |= ConfigChanges.Density;
            }

            if (other.LocaleName != LocaleName)
            {
                changes |= ConfigChanges.Locale;
            }

            return changes;
        }
    }
}

namespace Android.Util
{
    /// <summary>The attributes of one element of a layout file.</summary>
    public interface IAttributeSet : Runtime.IJavaObject
    {
        int AttributeCount { get; }

        string GetAttributeName(int index);

        string GetAttributeValue(int index);

        /// <summary>The raw value of an attribute; a null namespace matches any namespace but Android's.</summary>
        string GetAttributeValue(string namespaceUri, string name);
    }

    public enum ComplexUnitType
    {
        Px = 0,
        Dip = 1,
        Sp = 2,
    }

    /// <summary>Metrics of the stand-in's fixed screen: 1080 x 1920 pixels at 480 dpi.</summary>
    public class DisplayMetrics : Java.Lang.Object
    {
        public const int DensityDefault = 160;

        internal const float ScreenDensity = 3.0f;

        public DisplayMetrics()
        {
            WidthPixels = 1080;
            HeightPixels = 1920;
            Density = ScreenDensity;
            ScaledDensity = ScreenDensity;
            DensityDpi = (int)(ScreenDensity * DensityDefault);
        }

        public int WidthPixels { get; set; }

        public int HeightPixels { get; set; }

        public float Density { get; set; }

        public float ScaledDensity { get; set; }

        public int DensityDpi { get; set; }
    }

    public static class TypedValue
    {
        /// <summary>
        /// Multiplies every unit but Px by Density in this stub, so Sp ignores ScaledDensity;
        /// Android scales Sp by the scaled density.
        /// </summary>
        public static float ApplyDimension(ComplexUnitType unit, float value, DisplayMetrics metrics) =>
            unit == ComplexUnitType.Px ? value : value * metrics.Density;
    }
}

namespace Android
{
    /// <summary>Framework resource ids.</summary>
    public sealed class Resource
    {
        public sealed class Id
        {
            public const int Home = 0x0102002c;
            public const int Content = 0x01020002;
            public const int Text1 = 0x01020014;
            public const int Button1 = 0x01020019;
            public const int Button2 = 0x0102001a;
            public const int Button3 = 0x0102001b;
        }

        public sealed class Layout
        {
            public const int SimpleSpinnerItem = 0x01090008;
            public const int SimpleSpinnerDropDownItem = 0x01090009;
            public const int SimpleListItem1 = 0x01090003;
        }
    }
}
