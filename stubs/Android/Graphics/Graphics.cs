// Stand-in for the Android platform: the Android.Graphics types that views and widgets take (colours,
// typefaces, drawables, bitmaps, insets). Drawing itself is not done.
namespace Android.Graphics
{
    /// <summary>An ARGB colour.</summary>
    public struct Color : IEquatable<Color>
    {
        public static readonly Color Transparent = new(0);
        public static readonly Color Black = new(unchecked((int)0xFF000000));
        public static readonly Color White = new(unchecked((int)0xFFFFFFFF));
        public static readonly Color Red = new(unchecked((int)0xFFFF0000));
        public static readonly Color Lime = new(unchecked((int)0xFF00FF00));
        public static readonly Color Blue = new(unchecked((int)0xFF0000FF));
        public static readonly Color Cyan = new(unchecked((int)0xFF00FFFF));
        public static readonly Color Yellow = new(unchecked((int)0xFFFFFF00));
        public static readonly Color Magenta = new(unchecked((int)0xFFFF00FF));
        public static readonly Color Gray = new(unchecked((int)0xFF808080));
        public static readonly Color Maroon = new(unchecked((int)0xFF800000));
        public static readonly Color Orange = new(unchecked((int)0xFFFFA500));
        public static readonly Color YellowGreen = new(unchecked((int)0xFF9ACD32));

        private readonly int _Argb;

        public Color(int argb)
        {
            _Argb = argb;
        }

        public Color(byte r, byte g, byte b, byte a = 255) : this((a << 24) | (r << 16) | (g << 8) | b)
        {
        }

        public byte A => (byte)(_Argb >> 24);

        public byte R => (byte)(_Argb >> 16);

        public byte G => (byte)(_Argb >> 8);

        public byte B => (byte)_Argb;

        public int ToArgb() => _Argb;

        public static Color Argb(int alpha, int red, int green, int blue) => new((byte)red, (byte)green, (byte)blue, (byte)alpha);

        public static Color Rgb(int red, int green, int blue) => Argb(255, red, green, blue);

        public static implicit operator int(Color color) => color._Argb;

        public static bool operator ==(Color left, Color right) => left._Argb == right._Argb;

        public static bool operator !=(Color left, Color right) => left._Argb != right._Argb;

        public bool Equals(Color other) => _Argb == other._Argb;

        public override bool Equals(object obj) => obj is Color other && Equals(other);

        public override int GetHashCode() => _Argb;

        public override string ToString() => "#" + _Argb.ToString("X8");
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    public class Typeface : Java.Lang.Object
    {
        public static readonly Typeface Default = new(null, TypefaceStyle.Normal);

        private Typeface(string family, TypefaceStyle style)
        {
            Family = family;
            Style = style;
        }

        public string Family { get; }

        public TypefaceStyle Style { get; }

        public bool IsBold => (Style & TypefaceStyle.Bold) != 0;

        public static Typeface Create(Typeface family, TypefaceStyle style) => new(family?.Family, style);

        public static Typeface Create(string familyName, TypefaceStyle style) => new(familyName, style);
    }

    public sealed class Insets : Java.Lang.Object
    {
        private Insets(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; }

        public int Top { get; }

        public int Right { get; }

        public int Bottom { get; }

        public static Insets Of(int left, int top, int right, int bottom) => new(left, top, right, bottom);
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
        public int Alpha { get; private set; } = 255;

        public void SetAlpha(int alpha) => Alpha = alpha;
    }
}

namespace Android.Media
{
    /// <summary>Audio streams (the one the volume keys control, among others).</summary>
    public enum Stream
    {
        VoiceCall = 0,
        System = 1,
        Ring = 2,
        Music = 3,
        Alarm = 4,
        Notification = 5,
        Dtmf = 8,
    }
}

namespace Android.Graphics
{
    /// <summary>A bitmap of a given size; its pixels are not kept.</summary>
    public partial class Bitmap : Java.Lang.Object
    {
        private Bitmap(int width, int height, Config config)
        {
            Width = width;
            Height = height;
            BitmapConfig = config;
        }

        public int Width { get; }

        public int Height { get; }

        internal Config BitmapConfig { get; }

        /// <summary>Frees the bitmap's pixels; this stand-in keeps none.</summary>
        public void Recycle()
        {
        }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("width and height must be > 0");
            }

            return new Bitmap(width, height, config);
        }

        public sealed class Config : Java.Lang.Object
        {
            /// <summary>
            /// Only the ARGB_8888 configuration exists in this stub; Android's Bitmap.Config also
            /// has others, such as ALPHA_8 and RGB_565.
            /// </summary>
            public static readonly Config Argb8888 = new();

            private Config()
            {
            }
        }
    }
}
