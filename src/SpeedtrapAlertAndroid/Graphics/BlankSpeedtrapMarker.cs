/*
 * Builds plain coloured marker backgrounds from a packed ARGB value and two dimension resources.
 * The constructor passes the colour to a static helper that fills the same tapering shape into two
 * bitmaps of different sizes, then stores the results. Small and Normal end up as the same bitmap
 * instance. The parameterless constructor leaves every property at its default, null for the
 * bitmaps and 0 for the colour.
 */
using Android.Content;
using Android.Graphics;
using BraveRia.Helpers;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.Graphics
{
    public class BlankSpeedtrapMarker
    {
        public uint Color { get; set; }
        public Bitmap Normal { get; set; }
        public Bitmap Small { get; set; }
        public Bitmap UltraSmall { get; set; }

        public BlankSpeedtrapMarker() { }

        public BlankSpeedtrapMarker(uint color, Context context)
        {
            (Bitmap blankNormal, Bitmap blankSmall, Bitmap blankUltraSmall) = CreateBlankSpeedtrapMarkers(color, context);
            
            Color = color;
            Normal = blankNormal;
            Small = blankSmall;
            UltraSmall = blankUltraSmall;
        }

        /// <summary>
        /// Each background is half as wide as it is high: a filled square on top, tapering to the
        /// bottom-left corner. The small marker takes the normal background, on which CreateSmall
        /// draws the icon at half size.
        /// </summary>
        private static (Bitmap normal, Bitmap small, Bitmap ultraSmall) CreateBlankSpeedtrapMarkers(uint color, Context context)
        {
            // The packed uint is split into its four channels with ArgbHelper and rebuilt as an
            // Android colour. The default fill style fills the path as if it were closed.
            var paint = new Paint()
            {
                AntiAlias = true,
                Color = Android.Graphics.Color.Argb((int)ArgbHelper.Alpha(color), (int)ArgbHelper.Red(color), (int)ArgbHelper.Green(color), (int)ArgbHelper.Blue(color))
            };

            float sizeInpPixels = context.Resources.GetDimensionPixelSize(Resource.Dimension.speedtrapUltraSmallWidth);
            // The bitmap is half as wide as the dimension and truncated to whole pixels. For
            // example, a 40 px dimension gives a 20 x 40 bitmap whose path runs from (0,0) to
            // (20,0) to (20,20) and then diagonally to (0,40).
            float halfSize = sizeInpPixels / 2;

            Bitmap ultraSmallBlankIcon = Bitmap.CreateBitmap((int)halfSize, (int)sizeInpPixels, Bitmap.Config.Argb8888);
            Canvas ultraSmallIconCanvas = new Canvas(ultraSmallBlankIcon);

            Path path = new Path();
            path.MoveTo(0, 0);
            path.LineTo(halfSize, 0);
            path.LineTo(halfSize, halfSize);
            path.LineTo(0, halfSize * 2);

            ultraSmallIconCanvas.DrawPath(path, paint);

            // The same variables are reused for the larger size, so the ultra-small values are
            // gone after this point.
            sizeInpPixels = context.Resources.GetDimensionPixelSize(Resource.Dimension.speedtrapNormalWidth);
            halfSize = sizeInpPixels / 2;

            Bitmap normalBlankIcon = Bitmap.CreateBitmap((int)halfSize, (int)sizeInpPixels, Bitmap.Config.Argb8888);
            Canvas normalIconCanvas = new Canvas(normalBlankIcon);

            path = new Path();
            path.MoveTo(0, 0);
            path.LineTo(halfSize, 0);
            path.LineTo(halfSize, halfSize);
            path.LineTo(0, halfSize * 2);

            normalIconCanvas.DrawPath(path, paint);

            // Normal and Small share one bitmap, so drawing into one of them changes the other.
            return (normalBlankIcon, normalBlankIcon, ultraSmallBlankIcon);
        }
    }
}
