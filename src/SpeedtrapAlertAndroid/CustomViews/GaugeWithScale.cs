/*
 * Draws a square, round gauge: an oval background, a dashed arc scale whose dashes mark 5-unit
 * divisions, a thin inner arc and a units label in the gap at the bottom. The scale is painted in
 * layers. The whole arc goes down first in the unsafe colour. The start is then overpainted in the
 * scale background colour up to the unsafe division, and finally in the primary colour up to the
 * current value's division. Setters store values and call Invalidate only when something visible
 * changes, and the two value setters pass through ScaleChanged. Theme, background drawable and
 * label size are cached in fields, and setting one to null makes OnDraw rebuild it. Subclasses
 * draw on top after calling base.OnDraw.
 */
using System;

using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Graphics.Drawables.Shapes;

using Metrics = SpeedtrapAlertAndroid.Display.Metrics;
using Android.Util;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class GaugeWithScale : Android.Views.View
    {
        /// <summary>
        /// Share of each division's dash length left blank as the gap between dashes: 10 percent.
        /// </summary>
        protected const float SCALE_DIVISION_GAP = 0.1f;
        /// <summary>
        /// Value span of one scale division; values are rounded up to a multiple of this before
        /// they are drawn.
        /// </summary>
        protected const double SCALE_DIVISION_STEP = 5.0;
        /// <summary>
        /// Arc length in degrees. Starting at 125 degrees (clockwise from the positive x axis), the
        /// arc ends at 55 degrees, leaving a 70-degree gap centred on the bottom.
        /// </summary>
        protected const float SCALE_SWEEP_ANGLE = 290.0f;
        protected const float SCALE_DEFAULT_START_ANGLE = 125.0f;
        /// <summary>
        /// Used as the units label's text size relative to the view height.
        /// </summary>
        protected const float UNITS_LABEL_INDENT = 0.1f;
        /// <summary>
        /// Shown by Speedometer in place of digits when it has no speed.
        /// </summary>
        protected const string NO_VALUE_TEXT = "--";

        protected bool _DarkMode;
        protected bool _Transparency;
        /// <summary>
        /// Picks the colours of the lit scale, label, digits and inner arc through PrimaryColor and
        /// InnerLinesColor.
        /// </summary>
        protected BraveRia.SpeedtrapAlert.AlertLevel _PrimaryAlertLevel;
        protected double _ScaleValue;
        protected double _ScaleValueMin;
        /// <summary>
        /// Null means OnDraw must build the oval background again, because its colour or alpha
        /// changed.
        /// </summary>
        protected ShapeDrawable _BackgroundShape;
        /// <summary>
        /// Null means the label must be measured again; this is cleared on measure, whenever the
        /// settings change and when the label's text changes.
        /// </summary>
        protected GaugeLabelSizes _UnitsLabelSizes;
        /// <summary>
        /// When true, the whole arc is drawn in the scale background colour and no lit part is
        /// drawn.
        /// </summary>
        protected bool _HideScale;
        /// <summary>
        /// Null until the first draw, a DarkMode change or a SetSettings call resolves it.
        /// </summary>
        protected GaugeTheme _Theme;

        public Typeface GaugeFont { get; set; }
        public GaugeTheme LightTheme { get; set; }
        public GaugeTheme DarkTheme { get; set; }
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
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Switching mode swaps the active theme at once and drops the background drawable so it is
        /// rebuilt in the new background colour.
        /// </summary>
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
                    if (_DarkMode)
                    {
                        if (DarkTheme == null)
                        {
                            DarkTheme = GaugeTheme.DefaultDarkTheme();
                        }
                        _Theme = DarkTheme;
                    }
                    else
                    {
                        if (LightTheme == null)
                        {
                            LightTheme = GaugeTheme.DefaultLightTheme();
                        }
                        _Theme = LightTheme;
                    }
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// The background's alpha depends on this flag, so the cached drawable is dropped.
        /// </summary>
        public bool Transparency
        {
            get
            {
                return _Transparency;
            }
            set
            {
                if (_Transparency != value)
                {
                    _Transparency = value;
                    _BackgroundShape = null;
                    Invalidate();
                }
            }
        }
        public BraveRia.SpeedtrapAlert.AlertLevel PrimaryAlertLevel
        {
            get
            {
                return _PrimaryAlertLevel;
            }
            set
            {
                if (_PrimaryAlertLevel != value)
                {
                    _PrimaryAlertLevel = value;
                    Invalidate();
                }
            }
        }
        public bool MetricUnits
        {
            get
            {
                return _MetricUnits;
            }
            set
            {
                if (_MetricUnits != value)
                {
                    _MetricUnits = value;
                    Invalidate();
                }
            }
        }
        public string UnitsLabel
        {
            get
            {
                return _UnitsLabel;
            }
            set
            {
                // The cached label size is dropped because the text's width depends on the text
                // itself.
                if (_UnitsLabel != value)
                {
                    _UnitsLabel = value;
                    _UnitsLabelSizes = null;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Start angle, in degrees, shared by every arc this view draws.
        /// </summary>
        public float ScaleAngle
        {
            get
            {
                return _ScaleAngle;
            }
            set
            {
                if (_ScaleAngle != value)
                {
                    _ScaleAngle = value;
                    Invalidate();
                }
            }
        }
        public double ScaleValue
        {
            get
            {
                return _ScaleValue;
            }
            set
            {
                // Redraw only when the value moves to another scale division
                double scaleValue = value;
                double oldScaleValue = _ScaleValue;
                // The new value is always stored, even when the division is unchanged and no
                // redraw follows.
                _ScaleValue = scaleValue;
                if (ScaleChanged(oldScaleValue, scaleValue))
                {
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Both the dash length and the sweep angles divide by ScaleValueMax - ScaleValueMin, so
        /// this is expected to exceed ScaleValueMin.
        /// </summary>
        public double ScaleValueMax
        {
            get
            {
                return _ScaleValueMax;
            }
            set
            {
                if (_ScaleValueMax != value)
                {
                    _ScaleValueMax = value;
                    Invalidate();
                }
            }
        }
        public double ScaleValueMin
        {
            get
            {
                return _ScaleValueMin;
            }
            set
            {
                if (_ScaleValueMin != value)
                {
                    _ScaleValueMin = value;
                    Invalidate();
                }
            }
        }
        /// <summary>
        /// Thickness and indent are multiplied by PixelDensity before use, so they are in
        /// density-independent units.
        /// </summary>
        public float ScaleThickness { get; set; } = 4.0f;
        public float ScaleIndent { get; set; } = 1.0f;
        public double ScaleUnsafeValue
        {
            get
            {
                return _ScaleUnsafeValue;
            }
            set
            {
                // Redraw only when the value moves to another scale division
                double scaleValue = value;
                double oldScaleValue = _ScaleUnsafeValue;
                _ScaleUnsafeValue = scaleValue;
                if (ScaleChanged(oldScaleValue, scaleValue))
                {
                    Invalidate();
                }
            }
        }
        public float InnerCircleThickness { get; set; } = 1.0f;
        public float InnerCircleIndent { get; set; } = 1.0f;

        protected bool _ShowScale = true;
        protected bool _MetricUnits = true;
        protected string _UnitsLabel = "km/h";
        protected float _ScaleAngle = SCALE_DEFAULT_START_ANGLE;
        protected double _ScaleValueMax = 260;
        /// <summary>
        /// The default lies below ScaleValueMin + 0.5 for the default minimum of 0, so no unsafe
        /// zone is drawn until a real value is set.
        /// </summary>
        protected double _ScaleUnsafeValue = -1.0;
        /// <summary>
        /// A negative value marks the density as not yet read.
        /// </summary>
        protected float _PixelDensity = -1.0f;

        /// <summary>
        /// Reads the display density from Metrics on first use and keeps it for the life of the
        /// view.
        /// </summary>
        protected float PixelDensity
        {
            get
            {
                if (_PixelDensity < 0)
                {
                    Metrics metrics = new Metrics(Context);
                    _PixelDensity = metrics.Density;
                }
                return _PixelDensity;
            }
        }

        public GaugeWithScale(Context context) : base(context)
        {
        }
        public GaugeWithScale(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }
        public GaugeWithScale(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
        {
        }

        /// <summary>
        /// When the property for the requested mode is unset, a default theme is created and stored
        /// in it, so later calls return the same instance.
        /// </summary>
        protected GaugeTheme GetTheme(bool dark)
        {
            GaugeTheme theme;
            if (dark)
            {
                if (DarkTheme == null)
                {
                    DarkTheme = GaugeTheme.DefaultDarkTheme();
                }
                theme = DarkTheme;
            }
            else
            {
                if (LightTheme == null)
                {
                    LightTheme = GaugeTheme.DefaultLightTheme();
                }
                theme = LightTheme;
            }
            return theme;
        }
        /// <summary>
        /// Builds an oval sized to the current Width and Height and installs it as the view
        /// background. _Theme must already be set, which OnDraw ensures before calling this. With
        /// Transparency on, the alpha becomes 224 in dark mode or 240 in light mode, and the RGB is
        /// kept.
        /// </summary>
        protected void MakeBackground(bool dark)
        {
            OvalShape shape = new OvalShape();
            shape.Resize(Width, Height);
            _BackgroundShape = new ShapeDrawable(shape);
            Color backColor = _Theme.Background;
            if (_Transparency)
            {
                _BackgroundShape.Paint.Color = Color.Argb((byte)((dark) ? 224 : 240), backColor.R, backColor.G, backColor.B);
            }
            else
            {
                _BackgroundShape.Paint.Color = backColor;
            }
            Background = _BackgroundShape;
        }
        /// <summary>
        /// Decides whether moving from oldValue to newValue changes what the scale shows. Crossing
        /// ScaleValueMin + 0.5 always counts. Otherwise the division indices are compared:
        /// ceiling(v / 5), or round(min / 5) below the threshold. With min 0, 42 to 44 gives 9 and
        /// 9, so no redraw, while 44 to 46 gives 9 and 10. When both values are at or above
        /// ScaleValueMax - 5, only the threshold test applies.
        /// </summary>
        protected bool ScaleChanged(double oldValue, double newValue)
        {
            bool scaleChanged = ((newValue < _ScaleValueMin + 0.5) && (oldValue >= _ScaleValueMin + 0.5)) || ((newValue >= _ScaleValueMin + 0.5) && (oldValue < _ScaleValueMin + 0.5));
            if (!scaleChanged)
            {
                if ((newValue < _ScaleValueMax - SCALE_DIVISION_STEP) || (oldValue < _ScaleValueMax - SCALE_DIVISION_STEP))
                {
                    int oldStep = (oldValue < _ScaleValueMin + 0.5) ? (int)Math.Round(_ScaleValueMin / SCALE_DIVISION_STEP) : (int)Math.Ceiling(oldValue / SCALE_DIVISION_STEP);
                    int newStep = (newValue < _ScaleValueMin + 0.5) ? (int)Math.Round(_ScaleValueMin / SCALE_DIVISION_STEP) : (int)Math.Ceiling(newValue / SCALE_DIVISION_STEP);
                    scaleChanged = (oldStep != newStep);
                }
            }
            return scaleChanged;
        }
        /// <summary>
        /// Medium and High map to their alert colours; every other level, Zero included, gets the
        /// normal colour.
        /// </summary>
        protected Color PrimaryColor(BraveRia.SpeedtrapAlert.AlertLevel alertLevel)
        {
            switch (alertLevel)
            {
                case BraveRia.SpeedtrapAlert.AlertLevel.Medium:
                    return _Theme.PrimaryValueMediumAlert;
                case BraveRia.SpeedtrapAlert.AlertLevel.High:
                    return _Theme.PrimaryValueHighAlert;
                default:
                    return _Theme.PrimaryValueNormal;
            }
        }
        /// <summary>
        /// At Medium and High the inner arc takes the primary alert colours, so it matches the lit
        /// scale; otherwise it uses InnerLines.
        /// </summary>
        protected Color InnerLinesColor(BraveRia.SpeedtrapAlert.AlertLevel alertLevel)
        {
            switch (alertLevel)
            {
                case BraveRia.SpeedtrapAlert.AlertLevel.Medium:
                    return _Theme.PrimaryValueMediumAlert;
                case BraveRia.SpeedtrapAlert.AlertLevel.High:
                    return _Theme.PrimaryValueHighAlert;
                default:
                    return _Theme.InnerLines;
            }
        }

        /// <summary>
        /// Takes the spec sizes whatever their mode and keeps the smaller side for both, so 600 by
        /// 400 becomes 400 by 400. The label size is dropped because its text size follows the
        /// height.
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

            _UnitsLabelSizes = null;
            SetMeasuredDimension(width, height);
        }
        protected override void OnDraw(Canvas canvas)
        {
            if (_Theme == null)
            {
                _Theme = GetTheme(_DarkMode);
            }
            if (_BackgroundShape == null)
            {
                MakeBackground(_DarkMode);
            }

            Paint paint = new Paint
            {
                AntiAlias = true
            };
            paint.SetStyle(Paint.Style.Stroke);
            Color primaryColor = PrimaryColor(_PrimaryAlertLevel);

            if (GaugeFont != null)
            {
                paint.SetTypeface(GaugeFont);
            }

            if (_ShowScale)
            {
                // Distance from the view edge to the centre of the scale stroke, which is where
                // DrawArc places the line.
                float lineIndent = (ScaleIndent + ScaleThickness / 2.0f) * PixelDensity;
                float radius = ((Width - (ScaleIndent + ScaleThickness + 1.0f) * PixelDensity) / 2.0f);
                // Arc length of one 5-unit division, used as the dash period. For example, Width
                // 400, density 2 and the default thickness and indent give radius 194. The arc is
                // then about 981.9 px long, which gives about 18.9 px per division on a 0 to 260
                // scale, split 17.0 on and 1.9 off.
                float stepLength = (float)(2.0 * Math.PI * radius * (SCALE_SWEEP_ANGLE / 360.0) * SCALE_DIVISION_STEP / (_ScaleValueMax - _ScaleValueMin));
                float[] dashEffect = new float[] { stepLength * (1.0f - SCALE_DIVISION_GAP), stepLength * SCALE_DIVISION_GAP };
                paint.StrokeWidth = ScaleThickness * PixelDensity;
                paint.SetPathEffect(new DashPathEffect(dashEffect, 0.0f));
                // There is no unsafe zone when the scale is hidden or the unsafe value lies
                // outside the range (min + 0.5, max), so the whole arc gets the background colour.
                if (_HideScale || ((_ScaleUnsafeValue <= _ScaleValueMin + 0.5) || (_ScaleUnsafeValue >= _ScaleValueMax)))
                {
                    paint.Color = _Theme.ScaleBackground;
                    canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, SCALE_SWEEP_ANGLE, false, paint);
                }
                else
                {
                    // The full arc is first painted in the unsafe colour, and the section before
                    // the unsafe division is then overpainted below.
                    if (_PrimaryAlertLevel != BraveRia.SpeedtrapAlert.AlertLevel.High)
                    {
                        paint.Color = _Theme.ScaleUnsafe;
                    }
                    else
                    {
                        paint.Color = Color.Argb((byte)(_Theme.ScaleUnsafe.A / 2), _Theme.ScaleUnsafe.R, _Theme.ScaleUnsafe.G, _Theme.ScaleUnsafe.B);
                    }
                    canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, SCALE_SWEEP_ANGLE, false, paint);

                    // The unsafe value is rounded up to its division, so 52 becomes 55, which on a
                    // 0 to 260 scale sweeps 290 × 55 / 260, about 61.3 degrees.
                    double unsafeStepValue = (_ScaleUnsafeValue >= _ScaleValueMin + 0.5) ? (Math.Ceiling(_ScaleUnsafeValue / SCALE_DIVISION_STEP) * SCALE_DIVISION_STEP) : (Math.Round(_ScaleValueMin / SCALE_DIVISION_STEP) * SCALE_DIVISION_STEP);
                    double unsafeScaleSweepAngle = SCALE_SWEEP_ANGLE * (unsafeStepValue - _ScaleValueMin) / (_ScaleValueMax - _ScaleValueMin);
                    if (unsafeScaleSweepAngle > SCALE_SWEEP_ANGLE)
                    {
                        unsafeScaleSweepAngle = SCALE_SWEEP_ANGLE;
                    }
                    paint.Color = _Theme.ScaleBackground;
                    canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, (float)unsafeScaleSweepAngle, false, paint);
                }
                if (!_HideScale)
                {
                    // The lit part is drawn last, so it covers both earlier layers up to the
                    // current division.
                    double stepValue = (_ScaleValue >= _ScaleValueMin + 0.5) ? (Math.Ceiling(_ScaleValue / SCALE_DIVISION_STEP) * SCALE_DIVISION_STEP) : (Math.Round(_ScaleValueMin / SCALE_DIVISION_STEP) * SCALE_DIVISION_STEP);
                    // Math.Max keeps the sweep at zero or above when rounding the minimum goes
                    // below it; for example, min 2 rounds to 0, giving -2.
                    double scaleSweepAngle = SCALE_SWEEP_ANGLE * Math.Max(0.0, stepValue - _ScaleValueMin) / (_ScaleValueMax - _ScaleValueMin);
                    if (scaleSweepAngle > SCALE_SWEEP_ANGLE)
                    {
                        scaleSweepAngle = SCALE_SWEEP_ANGLE;
                    }
                    paint.Color = primaryColor;
                    canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, (float)scaleSweepAngle, false, paint);
                }

                paint.Color = InnerLinesColor(_PrimaryAlertLevel);
                paint.StrokeWidth = InnerCircleThickness * PixelDensity;
                paint.SetPathEffect(null);
                // The inner arc moves inward by half of each stroke plus InnerCircleIndent, so the
                // thin solid line sits just inside the dashed scale without overlapping it.
                lineIndent += ((ScaleThickness + InnerCircleThickness) / 2.0f + InnerCircleIndent) * PixelDensity;
                canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, SCALE_SWEEP_ANGLE, false, paint);

                paint.StrokeWidth = 0;
                paint.Color = primaryColor;
                // Text height is 10 percent of the view height, and the label fills in the primary
                // colour.
                paint.TextSize = Height * UNITS_LABEL_INDENT;
                paint.SetStyle(Paint.Style.Fill);
                // The label is measured only once per cache reset, because its size stays fixed
                // until text or height change.
                if (_UnitsLabelSizes == null)
                {
                    Rect unitsBounds = new Rect();
                    paint.GetTextBounds(_UnitsLabel, 0, _UnitsLabel.Length, unitsBounds);
                    float unitsWidth = paint.MeasureText(_UnitsLabel);
                    _UnitsLabelSizes = new GaugeLabelSizes { Width = unitsWidth, Height = unitsBounds.Height() };
                }
                // Centred horizontally, with the baseline half a label height above the bottom
                // edge, inside the arc's bottom gap.
                canvas.DrawText(_UnitsLabel, (Width / 2.0f) - (_UnitsLabelSizes.Width / 2.0f), Height - (_UnitsLabelSizes.Height * 0.5f), paint);
            }
            else
            {
                // Without a scale, only the inner arc is drawn, at the outer edge, always in
                // InnerLines whatever the alert level.
                paint.Color = _Theme.InnerLines;
                paint.StrokeWidth = InnerCircleThickness * PixelDensity;
                float lineIndent = (InnerCircleIndent + InnerCircleThickness / 2.0f) * PixelDensity;
                canvas.DrawArc(lineIndent, lineIndent, Width - lineIndent, Height - lineIndent, _ScaleAngle, SCALE_SWEEP_ANGLE, false, paint);

                paint.StrokeWidth = 0;
                paint.Color = primaryColor;
                paint.TextSize = Height * UNITS_LABEL_INDENT;
                paint.SetStyle(Paint.Style.Fill);
                if (_UnitsLabelSizes == null)
                {
                    Rect unitsBounds = new Rect();
                    paint.GetTextBounds(_UnitsLabel, 0, _UnitsLabel.Length, unitsBounds);
                    float unitsWidth = paint.MeasureText(_UnitsLabel);
                    _UnitsLabelSizes = new GaugeLabelSizes { Width = unitsWidth, Height = unitsBounds.Height() };
                }
                // The baseline sits slightly lower than in the scale branch: 0.45 of the label
                // height above the bottom.
                canvas.DrawText(_UnitsLabel, (Width / 2.0f) - (_UnitsLabelSizes.Width / 2.0f), Height - (_UnitsLabelSizes.Height * 0.9f * 0.5f), paint);
            }
        }

        /// <summary>
        /// Writes the fields directly, skipping the setters' change checks, and clears all three
        /// caches. The next OnDraw therefore resolves the theme from the new flag and rebuilds the
        /// background and label size. It always invalidates.
        /// </summary>
        public void SetSettings(bool dark, string unitsLabel)
        {
            _DarkMode = dark;
            _UnitsLabel = unitsLabel;
            _Theme = null;
            _BackgroundShape = null;
            _UnitsLabelSizes = null;
            Invalidate();
        }
    }
}
