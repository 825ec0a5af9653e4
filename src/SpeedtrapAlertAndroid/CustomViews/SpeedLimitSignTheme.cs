/*
 * Holds the colors for a speed limit sign in a normal and an alert state: border, background,
 * digits, plus one tolerance color. Four factory methods return fixed light, dark and
 * semi-transparent palettes. Each call builds a new instance, so changing one does not affect the
 * others.
 */
using Android.Graphics;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class SpeedLimitSignTheme
    {
        public Color BorderNormal
        {
            get;
            set;
        }

        public Color BorderAlert
        {
            get;
            set;
        }

        public Color BackgroundNormal
        {
            get;
            set;
        }

        public Color BackgroundAlert
        {
            get;
            set;
        }

        public Color DigitsNormal
        {
            get;
            set;
        }

        public Color DigitsAlert
        {
            get;
            set;
        }

        public Color Tolerance
        {
            get;
            set;
        }

        public static SpeedLimitSignTheme DefaultLightTheme()
        {
            return new SpeedLimitSignTheme()
            {
                BorderNormal = Color.Argb(255, 213, 0, 0),
                BorderAlert = Color.Argb(255, 213, 0, 0),
                BackgroundNormal = Color.White,
                BackgroundAlert = Color.White,
                DigitsNormal = Color.Black,
                DigitsAlert = Color.Black,
                Tolerance = Color.Argb(255, 56, 142, 60)
            };
        }

        /// <summary>
        /// Unlike the light theme, the dark theme switches to a white background and black digits
        /// in the alert state.
        /// </summary>
        public static SpeedLimitSignTheme DefaultDarkTheme()
        {
            return new SpeedLimitSignTheme()
            {
                BorderNormal = Color.Argb(255, 213, 0, 0),
                BorderAlert = Color.Argb(255, 213, 0, 0),
                BackgroundNormal = Color.Black,  
                BackgroundAlert = Color.White,         
                DigitsNormal = Color.White,
                DigitsAlert = Color.Black,
                Tolerance = Color.Argb(255, 56, 142, 60)
            };
        }

        /// <summary>
        /// The transparent palettes use partial alpha for the normal state and full alpha for the
        /// alert state. They do not set Tolerance, which keeps its default value.
        /// </summary>
        public static SpeedLimitSignTheme DefaultTransparentLightTheme()
        {
            return new SpeedLimitSignTheme()
            {
                BorderNormal = Color.Argb(128, 213, 0, 0),
                BorderAlert = Color.Argb(255, 213, 0, 0),
                BackgroundNormal = Color.Argb(160, 255, 255, 255),
                BackgroundAlert = Color.Argb(255, 255, 235, 238),
                DigitsNormal = Color.Argb(160, 0, 0, 0),
                DigitsAlert = Color.Black
            };
        }

        public static SpeedLimitSignTheme DefaultTransparentDarkTheme()
        {
            return new SpeedLimitSignTheme()
            {
                BorderNormal = Color.Argb(128, 213, 0, 0),
                BorderAlert = Color.Argb(255, 213, 0, 0),
                BackgroundNormal = Color.Argb(160, 0, 0, 0),
                BackgroundAlert = Color.Argb(255, 255, 255, 255),
                DigitsNormal = Color.Argb(128, 255, 255, 255),
                DigitsAlert = Color.Black
            };
        }
    }
}
