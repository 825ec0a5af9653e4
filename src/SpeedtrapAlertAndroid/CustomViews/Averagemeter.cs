/*
 * Draws a round average-speed gauge on top of what the GaugeWithScale base draws: a small label
 * near the top, the average value large in the centre, and an up or down triangle for its trend.
 * SetTrackingValues, SetSettings and the property setters only store state and call Invalidate, so
 * all drawing happens later in OnDraw. Text sizes depend on the view size and on whether the scale
 * is shown, so measured label and digit sizes are cached in fields. OnMeasure and Reset clear
 * these caches, the ShowScale setter clears the digit caches, and any cleared cache is measured
 * again on the next draw.
 */
using Android.Views;
using Android.Util;
using Android.Content;
using Android.Graphics;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.CustomViews;

public class Averagemeter : GaugeWithScale
{
    public bool ShowScale
    {
        get { return _ShowScale; }
        set
        {
            if (_ShowScale == value)
                return;
            _ShowScale = value;
            // The placeholder size comes from scaleSpace, which includes the scale band only when
            // it is shown, so the cached sizes must be measured again.
            _LargeDigitsHeight = -1;
            _LargeNoValueWidth = -1;
            Invalidate();
        }
    }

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
    /// -1 means "not measured yet"; OnDraw fills both fields together from the current value text
    /// size.
    /// </summary>
    protected float _LargeDigitsHeight = -1, _LargeNoValueWidth = -1;
    protected AlertLevel _AverageAlertLevel;
    protected string _AverageLabel = "avg.";
    /// <summary>
    /// Trend of the average: a positive value draws an up triangle on the right, a negative one a
    /// down triangle on the left, and zero draws nothing.
    /// </summary>
    protected int _AverageGrowth = 0;
    /// <summary>
    /// Measured width and height of the label text, null until OnDraw measures it; OnMeasure,
    /// SetSettings and Reset set it back to null.
    /// </summary>
    protected GaugeLabelSizes _AverageLabelSizes;

    public Averagemeter(Context context) : base(context)
    {
    }

    public Averagemeter(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public Averagemeter(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
    {
    }

    Color AverageColor(AlertLevel alertLevel)
    {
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

    protected override void OnDraw(Canvas canvas)
    {
        base.OnDraw(canvas);

        Paint paint = new Paint
        {
            AntiAlias = true,
            StrokeWidth = 0,
            Color = PrimaryColor(_AverageAlertLevel),
        };
        paint.SetStyle(Paint.Style.Fill);
        if (GaugeFont is not null)
            paint.SetTypeface(GaugeFont);

        // Pixels taken by the inner ring and, when shown, the scale band, scaled by PixelDensity;
        // the label and the value are kept inside this margin.
        float scaleSpace = (InnerCircleThickness + InnerCircleIndent + (ShowScale ? ScaleIndent + ScaleThickness : 0)) * PixelDensity;

        Rect rect = new Rect();

        // Label text size is 15% of the view height, e.g. 60 px for a 400 px tall view.
        paint.TextSize = Height * 0.1f * 1.5f;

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

        // Distance from the top at which a circle as wide as the view is exactly as wide as the
        // label, so the label fits inside the round face; e.g. Width 400 and label width 240 give
        // 0.5 × (400 − 320) = 40.
        float top = 0.5f * (Width - (float)System.Math.Sqrt(Width * Width - _AverageLabelSizes.Width * _AverageLabelSizes.Width));
        // When the scale is hidden, scaleSpace is smaller, so it is added twice to move the label
        // further down.
        canvas.DrawText(_AverageLabel,
                        (Width - _AverageLabelSizes.Width) / 2,
                        _AverageLabelSizes.Height + top + scaleSpace + (ShowScale ? 0 : scaleSpace),
                        paint);

        // Largest value text size: the radius minus the ring margin.
        float maxAvgSize = Width / 2f - scaleSpace;

        // draw average value
        if (string.IsNullOrEmpty(Average))
        {
            paint.TextSize = maxAvgSize;

            // The height of "0" stands in for any digit, so the placeholder baseline (Height +
            // digit height) / 2 centres a digit-high line vertically.
            if (_LargeDigitsHeight < 0)
            {
                paint.GetTextBounds("0", 0, "0".Length, rect);
                _LargeDigitsHeight = rect.Height();
                _LargeNoValueWidth = paint.MeasureText(NO_VALUE_TEXT);
            }
            canvas.DrawText(NO_VALUE_TEXT,
                            (Width - _LargeNoValueWidth) / 2,
                            (Height + _LargeDigitsHeight) / 2,
                            paint);
        }
        else
        {
            // Three-character values, the longest that SetTrackingValues keeps, are drawn 10%
            // smaller so they fit across the face.
            paint.TextSize = Average.Length > 2 ? maxAvgSize * 0.9f : maxAvgSize;

            paint.GetTextBounds(Average, 0, Average.Length, rect);
            canvas.DrawText(Average,
                            (Width - paint.MeasureText(Average)) / 2,
                            (Height + rect.Height()) / 2f,
                            paint);
        }

        // draw growth pictogram
        if (_AverageGrowth != 0)
        {
            // Triangle size is one twelfth of the height; the positive case puts the base half a
            // triangle below centre at the right margin with the apex up, and the negative case
            // mirrors it at the left margin with the apex down.
            float height = Height / 12f;
            Path path = new Path();
            if (_AverageGrowth > 0)
            {
                path.MoveTo(Width - scaleSpace - height / 2, (Height + height) / 2);
                path.RLineTo(-height, 0);
                path.RLineTo(height / 2, -height);
            }
            else
            {
                path.MoveTo(scaleSpace + height / 2, (Height - height) / 2);
                path.RLineTo(height, 0);
                path.RLineTo(-height / 2, height);
            }

            path.Close();

            canvas.DrawPath(path, paint);
        }
    }

    protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
    {
        // Every cached size depends on Width and Height, so a new measure pass clears them.
        _LargeDigitsHeight = -1;
        _LargeNoValueWidth = -1;
        _AverageLabelSizes = null;
        base.OnMeasure(widthMeasureSpec, heightMeasureSpec);
    }

    /// <summary>
    /// invalidate is computed before any field is overwritten, so it compares against the old
    /// values. An average longer than three characters becomes "999", e.g. "1234" shows "999"; null
    /// stays null and is drawn as the placeholder. noGPS forces the primary alert level to Zero and
    /// sets _HideScale.
    /// </summary>
    public void SetTrackingValues(double scaleValue, string average, AlertLevel avgAlert, AlertLevel speedAlert, int avgGrowth, bool noGPS)
    {
        bool invalidate = avgAlert != _AverageAlertLevel || speedAlert != _PrimaryAlertLevel ||
            avgGrowth != _AverageGrowth || noGPS != _HideScale || ScaleChanged(_ScaleValue, scaleValue);

        if (average != Average)
        {
            invalidate = true;
            Average = (average ?? string.Empty).Length > 3 ? "999" : average;
        }

        _ScaleValue = scaleValue;
        _AverageGrowth = avgGrowth;
        _PrimaryAlertLevel = noGPS ? AlertLevel.Zero : speedAlert;
        _AverageAlertLevel = avgAlert;
        _HideScale = noGPS;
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
    /// Clears the same caches as SetSettings plus the digit caches, without changing any setting.
    /// </summary>
    public void Reset()
    {
        _BackgroundShape = null;
        _UnitsLabelSizes = null;
        _AverageLabelSizes = null;
        _Theme = null;
        _LargeDigitsHeight = -1;
        _LargeNoValueWidth = -1;
        Invalidate();
    }
}
