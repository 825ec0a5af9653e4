// Stand-in for the Android platform: drawing in Android.Graphics (canvas, paint, paths, rectangles) and the
// bitmaps read from the app's drawables. Bitmaps have their real size and blank pixels; a canvas keeps
// no pixels, so drawing on it changes nothing but the list of texts drawn. Text is measured by an average glyph width.
using System.IO.Compression;
using System.Xml.Linq;
using Android.Content.Res;
using Android.Graphics.Drawables;
using Android.StandIn;

namespace Android.Graphics
{
    public enum Format
    {
        Translucent = -3,
        Transparent = -2,
        Opaque = -1,
        Rgba8888 = 1,
    }

    public partial class Bitmap
    {
        /// <summary>Writes the bitmap as a PNG of its size (transparent pixels); other formats are not made here.</summary>
        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            // Android also encodes JPEG and WEBP, and it throws on a null stream or on a quality
            // outside 0 to 100. Here any format other than PNG, or a null stream, gives false, and
            // quality is neither checked nor used.
            if (format != CompressFormat.Png || stream == null)
            {
                return false;
            }

            // The PNG has the bitmap's size but every pixel is transparent, where Android encodes
            // the bitmap's actual pixels.
            Png.Write(stream, Width, Height);
            return true;
        }

        /// <summary>A bitmap of the given size, as the decoder makes it.</summary>
        internal static Bitmap Decoded(int width, int height) => new Bitmap(width, height, Config.Argb8888);

        public sealed class CompressFormat : Java.Lang.Object
        {
            public static readonly CompressFormat Png = new();

            private CompressFormat()
            {
            }
        }
    }

    public class BitmapFactory : Java.Lang.Object
    {
        /// <summary>
        /// The bitmap of a drawable: a PNG's size, scaled from its folder's density to the screen's as Android
        /// does. Null when the id names no image file (unknown id, XML drawable).
        /// </summary>
        public static Bitmap DecodeResource(Resources res, int id)
        {
            var file = ResourceTable.FindFile(id);
            if (file == null || !Png.TryReadSize(file, out var width, out var height))
            {
                return null;
            }

            var scale = (res?.DisplayMetrics.Density ?? Util.DisplayMetrics.ScreenDensity) / FolderDensity(System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(file)));
            return Bitmap.Decoded(Math.Max(1, (int)(width * scale + 0.5f)), Math.Max(1, (int)(height * scale + 0.5f)));
        }

        private static float FolderDensity(string folder)
        {
            foreach (var qualifier in folder.Split('-').Skip(1))
            {
                switch (qualifier)
                {
                    case "ldpi": return 0.75f;
                    case "mdpi": return 1f;
                    case "hdpi": return 1.5f;
                    case "xhdpi": return 2f;
                    case "xxhdpi": return 3f;
                    case "xxxhdpi": return 4f;
                    case "nodpi": return Util.DisplayMetrics.ScreenDensity;
                }
            }

            return 1f;
        }
    }

    /// <summary>Reads a PNG's size from its header and writes a blank PNG.</summary>
    internal static class Png
    {
        private static readonly byte[] _Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public static bool TryReadSize(string file, out int width, out int height)
        {
            width = height = 0;
            var header = new byte[24];
            using (var stream = File.OpenRead(file))
            {
                if (stream.Read(header, 0, header.Length) != header.Length)
                {
                    return false;
                }
            }

            if (!header.AsSpan(0, 8).SequenceEqual(_Signature))
            {
                return false;
            }

            width = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16));
            height = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20));
            return width > 0 && height > 0;
        }

        public static void Write(Stream stream, int width, int height)
        {
            stream.Write(_Signature);
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, width);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), height);
            ihdr[8] = 8;
            ihdr[9] = 6;
            WriteChunk(stream, "IHDR", ihdr);

            using var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Fastest, true))
            {
                var row = new byte[1 + width * 4];
                for (var y = 0; y < height; y++)
                {
                    zlib.Write(row);
                }
            }

            WriteChunk(stream, "IDAT", pixels.ToArray());
            WriteChunk(stream, "IEND", Array.Empty<byte>());
        }

        private static void WriteChunk(Stream stream, string type, byte[] data)
        {
            var length = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            stream.Write(length);
            var body = System.Text.Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            stream.Write(body);
            var crc = new byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(crc, Crc(body));
            stream.Write(crc);
        }

        private static uint Crc(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= b;
                for (var k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
                }
            }

            return ~crc;
        }
    }

    public class Canvas : Java.Lang.Object
    {
        public Canvas()
        {
        }

        public Canvas(Bitmap bitmap)
        {
            // No mutability check is made; Android throws IllegalStateException for an immutable
            // bitmap, which is what BitmapFactory.DecodeResource gives by default.
            Bitmap = bitmap;
        }

        /// <summary>The bitmap drawn into, if any.</summary>
        public Bitmap Bitmap { get; }

        /// <summary>The texts drawn, in order: what a host reads off a view that draws its own text.</summary>
        public List<string> Texts { get; } = new();

        public void DrawText(string text, float x, float y, Paint paint) => Texts.Add(text);

        public void DrawText(string text, int start, int end, float x, float y, Paint paint) => Texts.Add(text.Substring(start, end - start));

        /// <summary>
        /// This draw call and every other draw call except DrawText has an empty body, so nothing
        /// reaches the bitmap, and the paint, path and rectangles are ignored.
        /// </summary>
        public void DrawBitmap(Bitmap bitmap, float left, float top, Paint paint)
        {
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
        }

        public void DrawPath(Path path, Paint paint)
        {
        }

        public void DrawArc(float left, float top, float right, float bottom, float startAngle, float sweepAngle, bool useCenter, Paint paint)
        {
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
        }

        public void DrawRect(RectF rect, Paint paint)
        {
        }

        public void DrawRect(Rect r, Paint paint)
        {
        }

        public void DrawRoundRect(float left, float top, float right, float bottom, float rx, float ry, Paint paint)
        {
        }

        public void DrawRoundRect(RectF rect, float rx, float ry, Paint paint)
        {
        }

        public void DrawLine(float startX, float startY, float stopX, float stopY, Paint paint)
        {
        }
    }

    public class Paint : Java.Lang.Object
    {
        // Average advance of a glyph and height of a capital, as parts of the text size.
        private const float GlyphWidth = 0.55f;
        private const float CapHeight = 0.72f;

        public Paint()
        {
        }

        public Color Color { get; set; } = Color.Black;

        public int Alpha
        {
            get => Color.A;
            set => Color = Color.Argb(value & 0xFF, Color.R, Color.G, Color.B);
        }

        public float TextSize { get; set; } = 12f;

        public float StrokeWidth { get; set; }

        public bool AntiAlias { get; set; }

        public Typeface Typeface { get; set; }

        public Style PaintStyle { get; private set; } = Style.Fill;

        public PathEffect PathEffect { get; private set; }

        public void SetStyle(Style style) => PaintStyle = style;

        public Typeface SetTypeface(Typeface typeface)
        {
            Typeface = typeface;
            return typeface;
        }

        public PathEffect SetPathEffect(PathEffect effect)
        {
            PathEffect = effect;
            return effect;
        }

        public float MeasureText(string text) => text == null ? 0 : MeasureText(text, 0, text.Length);

        /// <summary>
        /// A bold typeface widens the estimate by a tenth, so 4 characters at size 12 measure 26.4
        /// plain and 29.04 bold; Android measures each glyph's advance from the font instead.
        /// </summary>
        public float MeasureText(string text, int start, int end) => Math.Max(0, end - start) * TextSize * GlyphWidth * (Typeface?.IsBold == true ? 1.1f : 1f);

        /// <summary>The box of the text drawn at (0, 0) on its baseline: above it the capital height, below it nothing.</summary>
        public void GetTextBounds(string text, int start, int end, Rect bounds)
        {
            if (end <= start)
            {
                bounds.Set(0, 0, 0, 0);
                return;
            }

            bounds.Set(0, -(int)Math.Ceiling(TextSize * CapHeight), (int)Math.Ceiling(MeasureText(text, start, end)), 0);
        }

        public sealed class Style : Java.Lang.Object
        {
            public static readonly Style Fill = new();
            public static readonly Style Stroke = new();

            private Style()
            {
            }
        }
    }

    public class PathEffect : Java.Lang.Object
    {
    }

    public class DashPathEffect : PathEffect
    {
        public DashPathEffect(float[] intervals, float phase)
        {
            Intervals = intervals;
            Phase = phase;
        }

        public float[] Intervals { get; }

        public float Phase { get; }
    }

    /// <summary>A path as its points: each move starts a figure, lines and curves add their end point.</summary>
    public class Path : Java.Lang.Object
    {
        private readonly List<PointF> _Points = new();
        private PointF _Last;

        public IReadOnlyList<PointF> Points => _Points;

        public void MoveTo(float x, float y) => Add(x, y);

        public void LineTo(float x, float y) => Add(x, y);

        public void RLineTo(float dx, float dy) => Add(_Last.X + dx, _Last.Y + dy);

        /// <summary>
        /// Only the end point is kept, so the control point (x1, y1) is lost and the curve appears
        /// in Points as a straight segment.
        /// </summary>
        public void QuadTo(float x1, float y1, float x2, float y2) => Add(x2, y2);

        /// <summary>
        /// Close adds no point and leaves the current point where it is; on Android it adds a line
        /// back to the figure's start, and that start becomes the point a following RLineTo is
        /// relative to.
        /// </summary>
        public void Close()
        {
        }

        public void Reset()
        {
            _Points.Clear();
            _Last = default;
        }

        private void Add(float x, float y)
        {
            _Last = new PointF(x, y);
            _Points.Add(_Last);
        }

        public readonly record struct PointF(float X, float Y);
    }

    public class Point : Java.Lang.Object
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }

        public int Y { get; set; }

        public override string ToString() => $"Point({X}, {Y})";
    }

    public sealed class Rect : Java.Lang.Object
    {
        public Rect()
        {
        }

        public Rect(int left, int top, int right, int bottom)
        {
            Set(left, top, right, bottom);
        }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Right { get; set; }

        public int Bottom { get; set; }

        public int Width() => Right - Left;

        public int Height() => Bottom - Top;

        public bool Contains(int x, int y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;

        public void Set(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public override string ToString() => $"Rect({Left}, {Top} - {Right}, {Bottom})";
    }

    public class RectF : Java.Lang.Object
    {
        public RectF()
        {
        }

        public float Left { get; set; }

        public float Top { get; set; }

        public float Right { get; set; }

        public float Bottom { get; set; }
    }
}

namespace Android.Graphics.Drawables
{
    /// <summary>A shape drawable (an XML &lt;shape&gt; or one made in code): its fill colour, stroke and corners.</summary>
    public class GradientDrawable : Drawable
    {
        public Color Color { get; private set; }

        public int StrokeWidth { get; private set; }

        public Color StrokeColor { get; private set; }

        public float CornerRadius { get; private set; }

        public void SetColor(Color argb) => Color = argb;

        public void SetStroke(int width, Color color)
        {
            StrokeWidth = width;
            StrokeColor = color;
        }

        public void SetCornerRadius(float radius) => CornerRadius = radius;
    }

    public class ShapeDrawable : Drawable
    {
        public ShapeDrawable(Shapes.Shape shape)
        {
            Shape = shape;
        }

        public Shapes.Shape Shape { get; }

        public Paint Paint { get; } = new Paint();
    }
}

namespace Android.Graphics.Drawables.Shapes
{
    public abstract class Shape : Java.Lang.Object
    {
        public float Width { get; private set; }

        public float Height { get; private set; }

        public void Resize(float width, float height)
        {
            Width = Math.Max(0, width);
            Height = Math.Max(0, height);
        }
    }

    public class RectShape : Shape
    {
    }

    public class OvalShape : RectShape
    {
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        /// <summary>The drawable of an XML &lt;shape&gt; resource ("@drawable/x"): its fill, stroke and corners; null for anything else.</summary>
        internal static GradientDrawable ShapeOf(string reference)
        {
            var file = ResourceTable.FindFile(ResourceTable.IdOfReference(reference));
            if (file == null || !file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            var shape = XDocument.Load(file).Root;
            if (shape?.Name.LocalName != "shape")
            {
                return null;
            }

            XNamespace android = ResourceTable.AndroidNamespace;
            // Only the <solid> colour, the <stroke> width and colour, and the <corners> radius are
            // read. Android's inflater also applies android:shape, <gradient>, <size>, <padding>
            // and dashed strokes, which are ignored here.
            var drawable = new GradientDrawable();
            if (shape.Element("solid")?.Attribute(android + "color") is XAttribute fill)
            {
                drawable.SetColor(new Graphics.Color(ResourceTable.Color(fill.Value)));
            }

            if (shape.Element("stroke") is XElement stroke)
            {
                drawable.SetStroke((int)ResourceTable.Dimension((string)stroke.Attribute(android + "width") ?? "0px"), new Graphics.Color(ResourceTable.Color((string)stroke.Attribute(android + "color") ?? "#00000000")));
            }

            if (shape.Element("corners")?.Attribute(android + "radius") is XAttribute radius)
            {
                drawable.SetCornerRadius(ResourceTable.Dimension(radius.Value));
            }

            return drawable;
        }
    }
}
