/*
 * Composes finished marker images by drawing an icon onto a blank background. CreateNormal and
 * CreateSmall store their results in Normal and Small as well as returning them.
 * CreateModification builds on Normal, so it returns null unless CreateNormal has run first. Each
 * result it builds is stored in Modifications under the enum's integer value.
 */
using Android.Content;
using Android.Graphics;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.Graphics
{
    public class SpeedtrapMarkerBitmaps
    {
        private const int NORMAL_SMALL_RATIO_A = 1;
        private const int NORMAL_SMALL_RATIO_B = 2;

        public Bitmap Normal { get; set; }
        public Bitmap Small { get; set; }
        public Bitmap UltraSmall { get; set; }

        public Dictionary<int, Bitmap> Modifications { get; set; }

        public Bitmap CreateNormal(Bitmap blank, Bitmap icon)
        {
            Bitmap iconWithBackground = Bitmap.CreateBitmap(blank.Width, blank.Height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(iconWithBackground);
            canvas.DrawBitmap(blank, 0, 0, null);

            // The icon is centred horizontally and vertically within the top half of the
            // background. For example, a 40 x 80 background with a 30 x 30 icon gives left 5 and
            // top (40 - 30) / 2 = 5.
            float left = (blank.Width - icon.Width) / 2f;
            float top = (blank.Height / 2f - icon.Height) / 2f;

            canvas.DrawBitmap(icon, left, top, null);

            return Normal = iconWithBackground;
        }

        public Bitmap CreateSmall(Bitmap blank, Bitmap icon)
        {
            Bitmap iconWithBackground = Bitmap.CreateBitmap(blank.Width, blank.Height, Bitmap.Config.Argb8888);
            Canvas canvas = new Canvas(iconWithBackground);
            canvas.DrawBitmap(blank, 0, 0, null);

            // The offsets use integer math and assume the icon is drawn at half size. For example,
            // a 40 x 80 background with a 30 x 30 icon gives left (40 - 15) / 2 = 12 and top (40 -
            // 15) / 2 = 12.
            int left = (blank.Width - icon.Width / 2) / 2;
            int top = ((blank.Height / 2) - (icon.Height / 2)) / 2;

            // An alpha of 224 out of 255 draws the shrunken icon slightly translucent.
            Paint paint = new Paint() { AntiAlias = true, Alpha = 224 };

            canvas.DrawBitmap(icon, new Rect(0, 0, icon.Width, icon.Height), new Rect(left, top, left + icon.Width / 2, top + icon.Height / 2), paint);

            return Small = iconWithBackground;
        }

        public Bitmap CreateModification(SpeedtrapMarkerModification mod, Bitmap modifier)
        {
            if (Normal != null)
            {
                var img = Normal;
                // The canvas grows by half the modifier width in both directions. Normal is drawn
                // that far down, and the modifier sits at the top, overlapping Normal's right
                // edge. For example, with Normal at 40 x 80 and a 21-wide modifier, the canvas is
                // 50 x 90 and the modifier starts at x = 40 - 10 - 1 = 29. The extra pixel for odd
                // widths puts its right edge exactly at 50.
                var bmpNewImg = Bitmap.CreateBitmap(img.Width + modifier.Width / 2, img.Height + modifier.Width / 2, Bitmap.Config.Argb8888);
                var canvasPreview = new Canvas(bmpNewImg);

                canvasPreview.DrawBitmap(img, 0, modifier.Width / 2, null);
                canvasPreview.DrawBitmap(modifier, img.Width - modifier.Width / 2 - (modifier.Width % 2 != 0 ? 1 : 0), 0, null);

                if (Modifications == null)
                {
                    Modifications = new Dictionary<int, Bitmap>();
                }

                // A second call for the same modification replaces the stored bitmap.
                return Modifications[(int)mod] = bmpNewImg;
            }

            return null;
        }
    }
}
