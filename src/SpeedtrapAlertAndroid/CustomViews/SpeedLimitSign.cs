/*
 * Draws a round speed limit sign: an oval background, a thick ring, the limit text centred inside
 * and, when a tolerance is set, a small tag with that text in the bottom-right corner. Colours
 * come from the theme for the current DarkMode. The normal or alert variant of each colour is
 * chosen by whether AlertLevel is Zero. The background drawable and theme are cached in fields
 * that are rebuilt in OnDraw when null, and OnMeasure keeps the view square.
 */
using System;
using System.Linq;

using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Util;

using Metrics = SpeedtrapAlertAndroid.Display.Metrics;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class SpeedLimitSign : Android.Views.View
    {
        /// <summary>
        /// Ring stroke width as a share of the view height, which equals the width once the view is
        /// square.
        /// </summary>
        protected const float STROKE_THICKNESS_TO_WIDTH = 0.1f;
        /// <summary>
        /// Text size for limits of up to two characters; SMALL_DIGITS_TO_WIDTH applies from three
        /// characters.
        /// </summary>
        protected const float LARGE_DIGITS_TO_WIDTH = 0.5625f;
        protected const float SMALL_DIGITS_TO_WIDTH = 0.46875f;
        /// <summary>
        /// Frame width in density-independent units, taken off the ring radius only in light mode.
        /// </summary>
        protected const float OUTER_FRAME_WIDTH = 1.5f;

        protected bool _DarkMode;
        protected string _Tolerance;
        protected BraveRia.SpeedtrapAlert.AlertLevel _AlertLevel;
        protected ShapeDrawable _BackgroundShape;
        protected SpeedLimitSignTheme _Theme;
        /// <summary>
        /// Starts as "50", so the sign shows a number before any limit is set.
        /// </summary>
        protected string _SpeedLimit = "50";
        protected float _PixelDensity = -1.0f;
        protected Typeface _DigitsFont;
        protected Typeface _DigitsBoldFont;
        protected int _Progress;

        public SpeedLimitSignTheme LightTheme { get; set; }
        public SpeedLimitSignTheme DarkTheme { get; set; }

        public string SpeedLimit
        {
            get
            {
                return _SpeedLimit;
            }
            set
            {
                if (value != _SpeedLimit)
                {
                    _SpeedLimit = value;
                    // Null or empty becomes "var", so OnDraw always has text to measure and draw.
                    if (string.IsNullOrEmpty(_SpeedLimit))
                    {
                        _SpeedLimit = "var";
                    }
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Null or empty hides the tolerance tag.
        /// </summary>
        public string Tolerance
        {
            get
            {
                return _Tolerance;
            }
            set
            {
                if (value != _Tolerance)
                {
                    _Tolerance = value;
                    Invalidate();
                }
            }
        }
        public bool DarkMode
        {
            get
            {
                return _DarkMode;
            }
            set
            {
                if (_DarkMode != value)
                {
                    _DarkMode = value;
                    _BackgroundShape = null;
                    // The theme is resolved at once, and the background is rebuilt on the next
                    // draw with that theme's fill.
                    _Theme = GetTheme(_DarkMode);
                    Invalidate();
                }
            }
        }
        public BraveRia.SpeedtrapAlert.AlertLevel AlertLevel
        {
            get
            {
                return _AlertLevel;
            }
            set
            {
                if (_AlertLevel != value)
                {
                    _AlertLevel = value;
                    // The background fill depends on whether the level is Zero, so the drawable is
                    // rebuilt.
                    _BackgroundShape = null;
                    Invalidate();
                }
            }
        }
        public Typeface DigitsFont
        {
            get => _DigitsFont;
            set
            {
                _DigitsFont = value;
                // OnDraw paints with the bold variant, which is derived here every time a font is
                // set.
                _DigitsBoldFont = Typeface.Create(_DigitsFont, TypefaceStyle.Bold);
                Invalidate();
            }
        }

        public SpeedLimitSign(Context context)
            : base(context)
        {
        }
        public SpeedLimitSign(Context context, IAttributeSet attrs)
            : base(context, attrs)
        {
        }
        public SpeedLimitSign(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// Returns the largest absolute channel difference, over A, R, G and B, across two colour
        /// transitions. It ranges from 0 to 255; for example, R going from 255 to 0 with the other
        /// channels equal gives 255.
        /// </summary>
        protected int CalculateProgress(Color color1From, Color color1To, Color color2From, Color color2To)
        {
            int[] values = new int[] {
                color1From.A - color1To.A,
                color1From.R - color1To.R,
                color1From.G - color1To.G,
                color1From.B - color1To.B,
                color2From.A - color2To.A,
                color2From.R - color2To.R,
                color2From.G - color2To.G,
                color2From.B - color2To.B };
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i] < 0)
                {
                    values[i] = -values[i];
                }
            }
            return values.Max();
        }
        /// <summary>
        /// When the property for the requested mode is unset, a default theme is created and stored
        /// in it, so later calls return the same instance.
        /// </summary>
        protected SpeedLimitSignTheme GetTheme(bool dark)
        {
            SpeedLimitSignTheme theme;
            if (dark)
            {
                if (DarkTheme == null)
                {
                    DarkTheme = SpeedLimitSignTheme.DefaultDarkTheme();
                }
                theme = DarkTheme;
            }
            else
            {
                if (LightTheme == null)
                {
                    LightTheme = SpeedLimitSignTheme.DefaultLightTheme();
                }
                theme = LightTheme;
            }
            return theme;
        }
        protected void MakeBackground(bool dark)
        {
            if (_Theme == null)
            {
                _Theme = GetTheme(dark);
            }

            OvalShape shape = new OvalShape();
            shape.Resize(Width, Height);
            _BackgroundShape = new ShapeDrawable(shape);
            // A Zero level uses the normal fill, and any other level uses the alert fill.
            _BackgroundShape.Paint.Color = (_AlertLevel == BraveRia.SpeedtrapAlert.AlertLevel.Zero) ? _Theme.BackgroundNormal : _Theme.BackgroundAlert;
            Background = _BackgroundShape;
        }
        protected override void OnDraw(Canvas canvas)
        {
            // MakeBackground resolves the theme itself; the else branch covers a theme that was
            // cleared while the background was kept.
            if (_BackgroundShape == null)
            {
                MakeBackground(_DarkMode);
            }
            else if (_Theme == null)
            {
                _Theme = GetTheme(_DarkMode);
            }

            if (_PixelDensity < 0.0)
            {
                Metrics metrics = new Metrics(Context);
                _PixelDensity = metrics.Density;
            }

            Paint paint = new Paint
            {
                AntiAlias = true
            };
            // Without a set font, the bold variant of the paint's default typeface is used.
            if (_DigitsBoldFont == null)
            {
                _DigitsBoldFont = Typeface.Create(paint.Typeface, TypefaceStyle.Bold);
            }
            paint.SetTypeface(_DigitsBoldFont);
            float borderWidth = _DarkMode ? 0.0f : _PixelDensity * OUTER_FRAME_WIDTH;
            // The ring's centre line sits at 45 percent of the height, rounded, minus the
            // light-mode frame. With Height 200 and density 2, light mode gives 90 - 3 = 87, and
            // its 20 px stroke then ends at 97.
            float radius = (float)(Math.Round(Height * 0.9f / 2.0f)) - borderWidth;
            float x = Width / 2.0f;
            float y = Height / 2.0f;

            paint.SetStyle(Paint.Style.Stroke);
            paint.StrokeWidth = Height * STROKE_THICKNESS_TO_WIDTH;
            paint.Color = (AlertLevel == BraveRia.SpeedtrapAlert.AlertLevel.Zero) ? _Theme.BorderNormal : _Theme.BorderAlert;
            canvas.DrawCircle(x, y, radius, paint);

            paint.StrokeWidth = 0;
            paint.Color = (AlertLevel == BraveRia.SpeedtrapAlert.AlertLevel.Zero) ? _Theme.DigitsNormal : _Theme.DigitsAlert;
            // With Height 200, a three-character limit such as "100" gets 93.75 px text, while
            // "50" gets 112.5 px.
            paint.TextSize = (_SpeedLimit.Length > 2) ? Height * SMALL_DIGITS_TO_WIDTH : Height * LARGE_DIGITS_TO_WIDTH;
            paint.SetStyle(Paint.Style.Fill);

            Rect speedBounds = new Rect();
            paint.GetTextBounds(_SpeedLimit, 0, _SpeedLimit.Length, speedBounds);
            float speedWidth = paint.MeasureText(_SpeedLimit);
            // The baseline sits at (Height + glyph height) / 2, which vertically centres glyphs
            // that rest on the baseline, such as digits.
            canvas.DrawText(_SpeedLimit, (Width - speedWidth) / 2.0f, (Height + speedBounds.Height()) / 2.0f, paint);

            if (!string.IsNullOrEmpty(_Tolerance))
            {
                // The tolerance text is 0.225 of the height. The tag runs from x to the right edge
                // and from y to the bottom, and it is 1.2 times the text width and 1.4 times the
                // text height. speedBounds is reused to hold the tolerance bounds.
                paint.TextSize = Height * LARGE_DIGITS_TO_WIDTH / 2.5f;
                paint.GetTextBounds(_Tolerance, 0, _Tolerance.Length, speedBounds);
                float toleranceWidth = paint.MeasureText(_Tolerance);
                y = Height - speedBounds.Height() * 1.4f;
                x = Width - toleranceWidth * 1.2f;
                paint.Color = _Theme.Tolerance;
                canvas.DrawRoundRect(x, y, Width, Height, 4.0f, 4.0f, paint);
                paint.Color = Color.White;
                // With text height h, the tag is 1.4h tall and the baseline sits 0.2h above the
                // bottom, so the text is centred vertically in the tag.
                canvas.DrawText(_Tolerance, x + (Width - x - toleranceWidth) / 2.0f, Height - (Height - y - speedBounds.Height()) / 2.0f, paint);
            }
        }
        /// <summary>
        /// Both sides take the smaller of the spec sizes, whatever the spec mode, so the sign stays
        /// circular.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);

            if (width < height)
            {
                height = width;
            }
            else
            {
                width = height;
            }

            SetMeasuredDimension(width, height);
        }
    }
}
