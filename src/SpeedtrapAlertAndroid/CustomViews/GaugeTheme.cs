/*
 * Groups the colours a round gauge paints with and builds preset palettes for light, dark, very
 * dark and single-colour looks. GaugeWithScale keeps one instance as its active theme, chosen by
 * its DarkMode flag. It reads the background, inner-line, scale and primary-value colours
 * according to the current alert level. Each factory call returns a new instance, so a caller can
 * change one theme's colours without touching another's.
 */
using Android.Graphics;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class GaugeTheme
    {
        /// <summary>
        /// Fill of the gauge's oval background; GaugeWithScale keeps its RGB but swaps the alpha
        /// when Transparency is on.
        /// </summary>
        public Color Background { get; set; }
        /// <summary>
        /// Colour of the thin inner arc at normal alert level; Medium and High levels take the
        /// primary alert colours instead.
        /// </summary>
        public Color InnerLines { get; set; }
        /// <summary>
        /// Dashed scale colour from the start of the arc up to the unsafe division, or along the
        /// whole arc when no unsafe zone is shown.
        /// </summary>
        public Color ScaleBackground { get; set; }
        public Color ScaleNormal { get; set; }
        /// <summary>
        /// Dashed scale colour from the unsafe division to the end of the arc; its alpha is halved
        /// while the alert level is High.
        /// </summary>
        public Color ScaleUnsafe { get; set; }
        public Color ScaleMediumAlert { get; set; }
        public Color ScaleHighAlert { get; set; }
        public Color AccentValueNormal { get; set; }
        /// <summary>
        /// The three Primary colours paint the lit part of the scale, the units label and the speed
        /// digits, picked by alert level.
        /// </summary>
        public Color PrimaryValueNormal { get; set; }
        public Color PrimaryValueMediumAlert { get; set; }
        public Color PrimaryValueHighAlert { get; set; }
        public Color SecondaryValueNormal { get; set; }
        public Color SecondaryValueMediumAlert { get; set; }
        public Color SecondaryValueHighAlert { get; set; }

        /// <summary>
        /// Every colour here is fully opaque, and ScaleUnsafe has the same value as ScaleHighAlert
        /// and PrimaryValueHighAlert.
        /// </summary>
        public static GaugeTheme DefaultLightTheme()
        {
            return new GaugeTheme
            {
                Background = Color.Argb(255, 63, 81, 181),
                InnerLines = Color.Argb(255, 121, 134, 203),
                ScaleBackground = Color.Argb(255, 121, 134, 203),
                ScaleNormal = Color.Argb(255, 255, 255, 255),
                ScaleUnsafe = Color.Argb(255, 255, 125, 0),
                ScaleMediumAlert = Color.Argb(255, 255, 255, 0),
                ScaleHighAlert = Color.Argb(255, 255, 125, 0),
                AccentValueNormal = Color.Argb(255, 0, 255, 255),
                PrimaryValueNormal = Color.Argb(255, 255, 255, 255),
                PrimaryValueMediumAlert = Color.Argb(255, 255, 255, 0),
                PrimaryValueHighAlert = Color.Argb(255, 255, 125, 0),
                SecondaryValueNormal = Color.Argb(255, 159, 168, 218),
                SecondaryValueMediumAlert = Color.Argb(255, 255, 255, 0),
                SecondaryValueHighAlert = Color.Argb(255, 255, 125, 0)
            };
        }
        /// <summary>
        /// Uses a black background, with the Medium and High alert colours taken from the named
        /// Yellow and Red constants.
        /// </summary>
        public static GaugeTheme DefaultDarkTheme()
        {
            return new GaugeTheme
            {
                Background = Color.Black,
                InnerLines = Color.Argb(255, 0, 137, 123),
                ScaleBackground = Color.Argb(255, 0, 77, 64),
                ScaleNormal = Color.Lime,
                ScaleUnsafe = Color.Argb(255, 160, 0, 0),
                ScaleMediumAlert = Color.Yellow,
                ScaleHighAlert = Color.Red,
                AccentValueNormal = Color.White,
                PrimaryValueNormal = Color.Lime,
                PrimaryValueMediumAlert = Color.Yellow,
                PrimaryValueHighAlert = Color.Red,
                SecondaryValueNormal = Color.Argb(255, 0, 150, 136),
                SecondaryValueMediumAlert = Color.Yellow,
                SecondaryValueHighAlert = Color.Red
            };
        }
        /// <summary>
        /// Of the three presets, this is the only one with partly transparent colours: ScaleUnsafe
        /// and AccentValueNormal have alpha 192.
        /// </summary>
        public static GaugeTheme DefaultVeryDarkTheme()
        {
            return new GaugeTheme
            {
                Background = Color.Black,
                InnerLines = Color.Argb(255, 0, 68, 61),
                ScaleBackground = Color.Argb(255, 0, 38, 32),
                ScaleNormal = Color.Argb(255, 0, 128, 0),
                ScaleUnsafe = Color.Argb(192, 255, 0, 0),
                ScaleMediumAlert = Color.Argb(255, 230, 230, 0),
                ScaleHighAlert = Color.Red,
                AccentValueNormal = Color.Argb(192, 224, 224, 224),
                PrimaryValueNormal = Color.Argb(255, 0, 128, 0),
                PrimaryValueMediumAlert = Color.Argb(255, 230, 230, 0),
                PrimaryValueHighAlert = Color.Red,
                SecondaryValueNormal = Color.Argb(255, 0, 75, 68),
                SecondaryValueMediumAlert = Color.Argb(255, 230, 230, 0),
                SecondaryValueHighAlert = Color.Red
            };
        }
        /// <summary>
        /// Takes every colour except Background from foreColor. InnerLines gets two thirds of its
        /// alpha and ScaleBackground gets half. With alpha 255 this gives 170 and 127, because
        /// integer division truncates.
        /// </summary>
        public static GaugeTheme Monochrome(Color foreColor, Color backColor)
        {
            // AccentValueNormal uses the fore colour like the other value colours.
            return new GaugeTheme
            {
                Background = backColor,
                InnerLines = Color.Argb((byte)(foreColor.A * 2 / 3), foreColor.R, foreColor.G, foreColor.B),
                ScaleBackground = Color.Argb((byte)(foreColor.A / 2), foreColor.R, foreColor.G, foreColor.B),
                ScaleNormal = foreColor,
                ScaleUnsafe = foreColor,
                ScaleMediumAlert = foreColor,
                ScaleHighAlert = foreColor,
                AccentValueNormal = foreColor,
                PrimaryValueNormal = foreColor,
                PrimaryValueMediumAlert = foreColor,
                PrimaryValueHighAlert = foreColor,
                SecondaryValueNormal = foreColor,
                SecondaryValueMediumAlert = foreColor,
                SecondaryValueHighAlert = foreColor
            };
        }
    }
}
