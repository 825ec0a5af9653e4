/*
 * Draws a round dashboard gauge with two values on top of the GaugeWithScale base: a curved
 * divider line at 45% of the height, the average speed with its label and trend triangle above it
 * in smaller text, and the current speed below it in large text. AveragePrimary decides whether
 * the average uses the primary or the secondary theme colours. SetTrackingValues normalises the
 * incoming strings, records alert levels and scale values, and invalidates only when something
 * changed. OnDraw then lays everything out from Width, Height and the ring margin. Measured text
 * sizes are cached in fields holding -1 or null; OnMeasure and Reset clear them all, and the
 * ShowScale setter clears the digit caches.
 */
using Android.Views;
using Android.Util;
using Android.Content;
using Android.Graphics;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.CustomViews;

public class DashboardGauge : GaugeWithScale
{
    protected const float INNER_DIVIDER_INDENT_A = 0.55f;
    protected const float INNER_DIVIDER_INDENT = 0.55f;
    protected const float INNER_DIVIDER_WIDTH = 0.75f;

    public bool ShowScale
    {
        get { return _ShowScale; }
        set
        {
            if (_ShowScale == value)
                return;
            _ShowScale = value;
            // Both digit caches are measured at text sizes derived from scaleSpace, which changes
            // with ShowScale.
            _LargeDigitsHeight = -1;
            _SmallDigitsHeight = -1;
            _LargeNoValueWidth = -1;
            _SmallNoValueWidth = -1;
            Invalidate();
        }
    }

    public string Speed { get; set; }

    public string Average { get; set; }

    public string AverageLabel
    {
        get => _AverageLabel;
        set
        {
            if (_AverageLabel == value)
                return;
            _AverageLabel = value;
            Invalidate();
        }
    }

    /// <summary>
    /// When true, the average uses the primary alert colours (accent at normal level); when false,
    /// it uses the secondary set.
    /// </summary>
    public bool AveragePrimary
    {
        get => _AveragePrimary;
        set
        {
            if (_AveragePrimary == value)
                return;
            _AveragePrimary = value;
            Invalidate();
        }
    }

    public AlertLevel AverageAlertLevel
    {
        get => _AverageAlertLevel;
        set
        {
            if (_AverageAlertLevel == value)
                return;
            _AverageAlertLevel = value;
            Invalidate();
        }
    }

    /// <summary>
    /// -1 means not measured yet; the Large pair belongs to the speed text and the Small pair to
    /// the average text.
    /// </summary>
    protected float _LargeDigitsHeight = -1, _SmallDigitsHeight = -1, _LargeNoValueWidth = -1, _SmallNoValueWidth = -1;
    protected string _AverageLabel = "avg.";
    protected bool _AveragePrimary = false;
    /// <summary>
    /// The sign selects the trend triangle; it is drawn only when Average is non-empty.
    /// </summary>
    protected int _AverageGrowth = 0;
    protected AlertLevel _AverageAlertLevel;
    protected GaugeLabelSizes _AverageLabelSizes;

    public DashboardGauge(Context context) : base(context)
    {
    }

    public DashboardGauge(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public DashboardGauge(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
    {
    }

    /// <summary>
    /// Medium and High have their own colours, and any other level, including Zero, falls back to
    /// the normal colour; avgPrimary picks the secondary set. OnDraw always passes false, so the
    /// speed uses the primary set.
    /// </summary>
    Color SpeedColor(AlertLevel alertLevel, bool avgPrimary)
    {
        if (avgPrimary)
            switch (alertLevel)
            {
                case AlertLevel.Medium:
                    return _Theme.SecondaryValueMediumAlert;
                case AlertLevel.High:
                    return _Theme.SecondaryValueHighAlert;
                default:
                    return _Theme.SecondaryValueNormal;
            }
        else
            switch (alertLevel)
            {
                case AlertLevel.Medium:
                    return _Theme.PrimaryValueMediumAlert;
                case AlertLevel.High:
                    return _Theme.PrimaryValueHighAlert;
                default:
                    return _Theme.PrimaryValueNormal;
            }
    }

    /// <summary>
    /// With avgPrimary, the average takes the primary alert colours but AccentValueNormal at normal
    /// level; without it, every level uses the secondary set.
    /// </summary>
    Color AverageColor(AlertLevel alertLevel, bool avgPrimary)
    {
        if (avgPrimary)
            switch (alertLevel)
            {
                case AlertLevel.Medium:
                    return _Theme.PrimaryValueMediumAlert;
                case AlertLevel.High:
                    return _Theme.PrimaryValueHighAlert;
                default:
                    return _Theme.AccentValueNormal;
            }
        else
            switch (alertLevel)
            {
                case AlertLevel.Medium:
                    return _Theme.SecondaryValueMediumAlert;
                case AlertLevel.High:
                    return _Theme.SecondaryValueHighAlert;
                default:
                    return _Theme.SecondaryValueNormal;
            }
    }

    protected override void OnDraw(Canvas canvas)
    {
        base.OnDraw(canvas);

        // draw average values

        float scaleSpace = (InnerCircleThickness + InnerCircleIndent + (ShowScale ? ScaleIndent + ScaleThickness : 0)) * PixelDensity;
        // Divider geometry, e.g. Width 400, Height 400, scaleSpace 20: width 360 × 0.75 = 270,
        // cone size (400 − 270) / 2 = 65, dividerY 180 and raised ends at 180 − 32.5 = 147.5.
        float dividerWidth = (Width - 2 * scaleSpace) * INNER_DIVIDER_WIDTH;
        float dividerConeSize = (Width - dividerWidth) / 2;
        float dividerY = Height * 0.45f, dividerBottom = dividerY - dividerConeSize / 2;

        Paint paint = new Paint
        {
            AntiAlias = true,
        };
        if (GaugeFont is not null)
            paint.SetTypeface(GaugeFont);
        Rect rect = new Rect();
        // The divider is stroked as thick as the inner ring.
        paint.StrokeWidth = InnerCircleThickness * PixelDensity;
        paint.Color = _Theme.InnerLines;
        paint.SetStyle(Paint.Style.Stroke);

        Path path = new Path();
        path.MoveTo(dividerConeSize, dividerBottom);
        // The curve bends from the raised left end down to the flat middle at dividerY, which runs
        // a quarter of the divider width (e.g. 166.25 to 233.75 px), and rises again symmetrically
        // on the right.
        path.QuadTo(dividerConeSize * 1.125f, dividerY, Width / 2f - dividerWidth / 8, dividerY);
        path.LineTo(Width / 2f + dividerWidth / 8, dividerY);
        path.QuadTo(Width - dividerConeSize * 1.125f, dividerY, Width - dividerConeSize, dividerBottom);
        canvas.DrawPath(path, paint);

        paint.StrokeWidth = 0;
        paint.Color = AverageColor(_AverageAlertLevel, _AveragePrimary);
        // Label text size is 10% of the view height.
        paint.TextSize = Height * 0.1f;
        paint.SetStyle(Paint.Style.Fill);

        if (_AverageLabelSizes == null)
        {
            // draw avg. lebel
            paint.GetTextBounds(_AverageLabel, 0, _AverageLabel.Length, rect);
            _AverageLabelSizes = new GaugeLabelSizes()
            {
                Width = paint.MeasureText(_AverageLabel),
                Height = rect.Height()
            };
        }

        // The label baseline sits one label height plus 1.2 ring margins below the top.
        canvas.DrawText(_AverageLabel,
                        (Width - _AverageLabelSizes.Width) / 2,
                        _AverageLabelSizes.Height + scaleSpace * 1.2f,
                        paint);

        // Average text is half the speed size, e.g. Height 400 and scaleSpace 20 give 90 px
        // against 180 px.
        paint.TextSize = (Height / 2f - scaleSpace) * 0.5f;

        // The digit height is measured at the unshrunk size, so the baseline stays put when a
        // longer value is drawn 10% smaller.
        if (_SmallDigitsHeight < 0)
        {
            paint.GetTextBounds("0", 0, 1, rect);
            _SmallDigitsHeight = rect.Height();
            _SmallNoValueWidth = paint.MeasureText(NO_VALUE_TEXT);
        }

        // draw average value
        if (string.IsNullOrEmpty(Average))
        {
            // Baseline half a digit height above the divider (0.25 × 1 / 0.5 = 0.5).
            canvas.DrawText(NO_VALUE_TEXT,
                            (Width - _SmallNoValueWidth) / 2,
                            dividerY - _SmallDigitsHeight * 0.25f * 1f / 0.5f,
                            paint);
        }
        else
        {
            // Average can hold up to four characters, such as "12.5", after SetTrackingValues.
            if (Average.Length > 2)
                paint.TextSize *= 0.9f;

            paint.GetTextBounds(Average, 0, Average.Length, rect);
            canvas.DrawText(Average,
                            (Width - paint.MeasureText(Average)) / 2,
                            dividerY - _SmallDigitsHeight * 0.25f * 1f / 0.5f,
                            paint);

            // draw growth pictogram
            if (_AverageGrowth != 0)
            {
                // Triangles are half the cone width and fill the band 1.5 to 2.5 triangle heights
                // above the divider: positive points up inside the right cone, negative points
                // down inside the left one.
                float height = dividerConeSize / 2;
                // Reset clears the divider path so the same Path can hold the triangle.
                path.Reset();
                if (_AverageGrowth > 0)
                {
                    path.MoveTo(Width - dividerConeSize - height / 2, dividerY - 1.5f * height);
                    path.RLineTo(-height, 0);
                    path.RLineTo(height / 2, -height);
                }
                else
                {
                    path.MoveTo(dividerConeSize + height / 2, dividerY - 2.5f * height);
                    path.RLineTo(height, 0);
                    path.RLineTo(-height / 2, height);
                }

                path.Close();

                canvas.DrawPath(path, paint);
            }
        }

        // Speed text uses the full radius minus the margin.
        paint.TextSize = Height / 2f - scaleSpace;

        paint.Color = SpeedColor(_PrimaryAlertLevel, false);

        if (_LargeDigitsHeight < 0)
        {
            paint.GetTextBounds("0", 0, "0".Length, rect);
            _LargeDigitsHeight = rect.Height();
            _LargeNoValueWidth = paint.MeasureText(NO_VALUE_TEXT);
        }

        // draw speed value
        if (string.IsNullOrEmpty(Speed))
        {
            // The baseline is 1.125 digit heights below the divider, so a digit's top sits an
            // eighth of its height under the line.
            canvas.DrawText(NO_VALUE_TEXT,
                            Width / 2f - _LargeNoValueWidth / 2,
                            dividerY + _LargeDigitsHeight * 1.125f,
                            paint);
        }
        else
        {
            if (Speed.Length > 2)
                paint.TextSize *= 0.9f;

            paint.GetTextBounds(Speed, 0, Speed.Length, rect);
            canvas.DrawText(Speed,
                            (Width - paint.MeasureText(Speed)) / 2,
                            dividerY + _LargeDigitsHeight * 1.125f,
                            paint);
        }
    }

    protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
    {
        _LargeDigitsHeight = -1;
        _SmallDigitsHeight = -1;
        _LargeNoValueWidth = -1;
        _SmallNoValueWidth = -1;
        _AverageLabelSizes = null;
        base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
    }

    /// <summary>
    /// invalidate is computed against the old field values before anything is overwritten. A speed
    /// longer than three characters becomes "999".
    /// </summary>
    public void SetTrackingValues(double scaleValue, double unsafeValue, string speed, string average, AlertLevel speedAlert, AlertLevel avgAlert, bool avgPrimary, int avgGrowth)
    {
        bool invalidate = avgAlert != _AverageAlertLevel ||
                          speedAlert != _PrimaryAlertLevel ||
                          avgGrowth != _AverageGrowth ||
                          avgPrimary != _AveragePrimary ||
                          ScaleChanged(_ScaleValue, scaleValue) ||
                          ScaleChanged(_ScaleUnsafeValue, unsafeValue);

        if (speed != Speed)
        {
            invalidate = true;
            Speed = (speed ?? string.Empty).Length > 3 ? "999" : speed;
        }

        if (average != Average)
        {
            // Average keeps up to four characters unless it starts with more than three digits:
            // "12.5" stays, "12.55" becomes "12.5", "1234" or "1234.5" becomes "999", and null
            // becomes an empty string.
            string avgText = average ?? string.Empty;
            int firstNondigit = avgText.Length;
            for (int i = 0; i < avgText.Length; i++)
                if (!char.IsDigit(avgText[i]))
                {
                    firstNondigit = i;
                    break;
                }

            invalidate = true;
            if (firstNondigit > 3)
                Average = "999";
            else if (avgText.Length > 4)
                Average = avgText.Substring(0, 4);
            else
                Average = avgText;
        }

        // Without a speed, both alert levels are forced to Zero and the scale is hidden;
        // invalidate was already decided from the levels passed in.
        if (string.IsNullOrEmpty(speed))
        {
            speedAlert = avgAlert = AlertLevel.Zero;
            _HideScale = true;
        }
        else
        {
            _HideScale = false;
        }

        _ScaleValue = scaleValue;
        _ScaleUnsafeValue = unsafeValue;
        _PrimaryAlertLevel = speedAlert;
        _AverageAlertLevel = avgAlert;
        _AveragePrimary = avgPrimary;
        _AverageGrowth = avgGrowth;
        if (invalidate)
            Invalidate();
    }

    /// <summary>
    /// Replaces the dark mode flag and both labels and drops the cached background, label sizes and
    /// theme; the digit caches are kept.
    /// </summary>
    public void SetSettings(bool dark, string unitsLabel, string avgLabel)
    {
        _DarkMode = dark;
        _UnitsLabel = unitsLabel;
        _AverageLabel = avgLabel;
        _BackgroundShape = null;
        _UnitsLabelSizes = null;
        _AverageLabelSizes = null;
        _Theme = null;
        Invalidate();
    }

    /// <summary>
    /// Clears the same caches as SetSettings plus all four digit caches, without changing any
    /// setting.
    /// </summary>
    public void Reset()
    {
        _BackgroundShape = null;
        _UnitsLabelSizes = null;
        _AverageLabelSizes = null;
        _Theme = null;
        _LargeDigitsHeight = -1;
        _LargeNoValueWidth = -1;
        _SmallDigitsHeight = -1;
        _SmallNoValueWidth = -1;
        Invalidate();
    }
}
