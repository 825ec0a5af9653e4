/*
 * Extends the scale gauge to draw the current speed as large centred text on top of the base
 * drawing, or the no-value dashes when Speed is empty. SetTrackingValues is the batched update: it
 * sets the scale value, unsafe value, speed text and alert level in one call and invalidates at
 * most once. The measured height of "0" and width of the dashes are cached in fields set to -1
 * when stale, and they are reset on measure, on a ShowScale change and on Reset.
 */
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;
using Android.Hardware;

using Metrics = SpeedtrapAlertAndroid.Display.Metrics;
using Android.Util;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class Speedometer : GaugeWithScale
    {
        /// <summary>
        /// The text size follows the free radius, which depends on whether the scale ring is shown,
        /// so the cached digit sizes are dropped.
        /// </summary>
        public bool ShowScale
        {
            get
            {
                return _ShowScale;
            }
            set
            {
                if (_ShowScale != value)
                {
                    _ShowScale = value;
                    _LargeDigitsHeight = -1.0f;
                    _LargeNoValueWidth = -1.0f;
                    Invalidate();
                }
            }
        }
        public string Speed { get; set;  }

        protected float _LargeDigitsHeight = -1.0f;
        protected float _LargeNoValueWidth = -1.0f;

        public Speedometer(Context context) : base(context)
        {
        }
        public Speedometer(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
        public Speedometer(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);

            Paint paint = new Paint
            {
                AntiAlias = true,
                StrokeWidth = 0,
                Color = PrimaryColor(_PrimaryAlertLevel)
            };
            paint.SetStyle(Paint.Style.Fill);

            if (GaugeFont != null)
            {
                paint.SetTypeface(GaugeFont);
            }

            Rect speedBounds = new Rect();
            // Free radius inside the inner arc and, when shown, the scale; it is used directly as
            // the text size.
            float radius = ((Width / 2.0f) - (InnerCircleThickness + InnerCircleIndent + (ShowScale ? ScaleIndent + ScaleThickness : 0)) * PixelDensity);
            if (string.IsNullOrEmpty(Speed))
            {
                // The dashes are centred vertically on the height of "0", so they sit where digits
                // would.
                paint.TextSize = radius;
                if (_LargeDigitsHeight < 0)
                {
                    paint.GetTextBounds("0", 0, "0".Length, speedBounds);
                    _LargeDigitsHeight = speedBounds.Height();
                    _LargeNoValueWidth = paint.MeasureText(NO_VALUE_TEXT);
                }
                canvas.DrawText(NO_VALUE_TEXT, (Width - _LargeNoValueWidth) / 2.0f, (Height + _LargeDigitsHeight) / 2.0f, paint);
                return;
            }
            // Three-character speeds use the radius as text size, and shorter ones are 10 percent
            // larger.
            paint.TextSize = ((Speed.Length > 2) ? radius : radius * 1.1f);
            paint.GetTextBounds(Speed, 0, Speed.Length, speedBounds);
            canvas.DrawText(Speed, (Width - paint.MeasureText(Speed)) / 2.0f, (Height + speedBounds.Height()) / 2.0f, paint);
        }
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            _LargeDigitsHeight = -1.0f;
            _LargeNoValueWidth = -1.0f;
            base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
        }

        public void SetTrackingValues(double scaleValue, double unsafeValue, string speed, BraveRia.SpeedtrapAlert.AlertLevel speedAlert)
        {
            // A redraw is needed when the alert level changes or either value moves to another
            // scale division.
            bool invalidate = ((speedAlert != PrimaryAlertLevel) || (ScaleChanged(_ScaleValue, scaleValue)) || (ScaleChanged(_ScaleUnsafeValue, unsafeValue)));
            if (speed != Speed)
            {
                invalidate = true;
                // Text longer than three characters is shown as "999", and null is treated as
                // empty.
                Speed = ((speed ?? string.Empty).Length > 3) ? "999" : speed;
            }
            // With no speed, the alert level is forced to Zero and the scale is hidden.
            if (string.IsNullOrEmpty(speed))
            {
                speedAlert = BraveRia.SpeedtrapAlert.AlertLevel.Zero;
                _HideScale = true;
            }
            else
            {
                _HideScale = false;
            }
            // The fields are written directly rather than through the setters, so Invalidate runs
            // at most once per call.
            _ScaleValue = scaleValue;
            _ScaleUnsafeValue = unsafeValue;
            _PrimaryAlertLevel = speedAlert;
            if (invalidate)
            {
                Invalidate();
            }
        }
        /// <summary>
        /// Clears every cache, so the next draw rebuilds the theme, background, label size and
        /// digit sizes.
        /// </summary>
        public void Reset()
        {
            _BackgroundShape = null;
            _UnitsLabelSizes = null;
            _Theme = null;
            _LargeDigitsHeight = -1.0f;
            _LargeNoValueWidth = -1.0f;
            Invalidate();
        }
    }
}
