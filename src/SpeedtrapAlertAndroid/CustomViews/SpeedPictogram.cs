/*
 * Draws a square speed tile: a rounded rectangle in the chosen background (dark red while
 * AlertState is set), a small label in the top-left corner, the speed right-aligned and vertically
 * centred, the units in the bottom-right corner, and optionally an L-shaped shadow along the
 * bottom and right edges. The property setters and SetValues store state and invalidate; the
 * setters, except DigitsFont, do nothing when the value is unchanged. OnDraw derives every size
 * from Height, so the layout scales with the tile, and OnMeasure keeps the view square.
 */
using Android.Views;
using Android.Util;
using Android.Graphics;
using Android.Content;

namespace SpeedtrapAlertAndroid.CustomViews;

public class SpeedPictogram : View
{
    /// <summary>
    /// When Shadow is on, the tile is shrunk by this many dp on the right and bottom to leave room
    /// for the shadow stroke.
    /// </summary>
    protected const int PICTOGRAM_OFFSET = 4; // in dp
    /// <summary>
    /// Fractions of the tile height; e.g. a 128 px tile gives a 19 px label, 61.44 px digits (69.12
    /// px for up to two characters) and 12.8 px units.
    /// </summary>
    protected const float DIGITS_TO_HEIGHT = 0.48f;
    protected const float LABEL_TO_HEIGHT = 0.1484375f;
    protected const float UNITS_TO_HEIGHT = 0.1f;

    public Color SpeedPictogramBackground
    {
        get { return _SpeedPictogramBackground; }
        set
        {
            if (_SpeedPictogramBackground == value)
                return;
            _SpeedPictogramBackground = value;
            Invalidate();
        }
    }

    public string Speed
    {
        get { return _Speed; }
        set
        {
            if (_Speed == value)
                return;
            _Speed = value;
            Invalidate();
        }
    }

    public bool AlertState
    {
        get { return _AlertState; }
        set
        {
            if (_AlertState == value)
                return;
            _AlertState = value;
            Invalidate();
        }
    }

    public string Label
    {
        get { return _Label; }
        set
        {
            if (_Label == value)
                return;
            _Label = value;
            Invalidate();
        }
    }

    public string Units
    {
        get { return _Units; }
        set
        {
            if (_Units == value)
                return;
            _Units = value;
            Invalidate();
        }
    }

    public Color ShadowColor
    {
        get { return _ShadowColor; }
        set
        {
            if (_ShadowColor == value)
                return;
            _ShadowColor = value;
            Invalidate();
        }
    }

    public bool Transparency
    {
        get { return _Transparency; }
        set
        {
            if (_Transparency == value)
                return;
            _Transparency = value;
            Invalidate();
        }
    }

    public bool Shadow
    {
        get { return _Shadow; }
        set
        {
            if (_Shadow == value)
                return;
            _Shadow = value;
            Invalidate();
        }
    }

    public Typeface DigitsFont
    {
        get { return _DigitsFont; }

        set
        {
            _DigitsFont = value;
            Invalidate();
        }
    }

    protected Color _SpeedPictogramBackground = Color.Maroon;
    protected string _Speed;
    protected bool _AlertState;
    protected string _Label;
    protected string _Units;
    protected Color _ShadowColor = Color.Black;
    protected bool _Transparency;
    protected bool _Shadow;
    /// <summary>
    /// -1 until the first OnDraw reads the display density; the value is cached after that.
    /// </summary>
    protected float _PixelDensity = -1;
    protected Typeface _DigitsFont;

    public SpeedPictogram(Context context) : base(context)
    {
    }

    public SpeedPictogram(Context context, IAttributeSet attrs) : base(context, attrs)
    {
    }

    public SpeedPictogram(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle)
    {
    }

    /// <summary>
    /// invalidate compares the incoming values with the old fields before they are replaced.
    /// </summary>
    public void SetValues(Color background, string speed, bool alertState, bool shadow)
    {
        shadow = false;
        bool invalidate = _SpeedPictogramBackground != background || _Speed != speed || _AlertState != alertState || _Shadow != shadow;
        _SpeedPictogramBackground = background;
        _Speed = speed;
        _AlertState = alertState;
        _Shadow = shadow;
        if (invalidate)
            Invalidate();
    }

    protected override void OnDraw(Canvas canvas)
    {
        if (_PixelDensity < 0)
        {
            SpeedtrapAlertAndroid.Display.Metrics display = new(Context);
            _PixelDensity = display.Density;
        }

        float offset = PICTOGRAM_OFFSET * _PixelDensity,
              shadowOffset = _Shadow ? offset : 0;

        Paint paint = new Paint
        {
            AntiAlias = true,
        };
        paint.SetStyle(Paint.Style.Fill);
        paint.SetTypeface(_DigitsFont);

        // The alert state overrides the configured background with a fixed dark red.
        paint.Color = _AlertState ? Color.Argb(255, 128, 0, 0) : SpeedPictogramBackground;
        Rect rect = new Rect
        {
            Left = 0,
            Top = 0,
            Right = Width - (int)shadowOffset,
            Bottom = Height - (int)shadowOffset
        };

        // Corner radii are one twelfth of the width and of the height.
        canvas.DrawRoundRect(rect.Left, rect.Top, rect.Right, rect.Bottom, Width / 12f, Height / 12f, paint);

        paint.StrokeWidth = 0;
        paint.Color = Color.White;

        paint.TextSize = Height * LABEL_TO_HEIGHT;
        // The label baseline sits one label size down and half a label size in from the left; that
        // half is reused below as the right margin.
        float alertLabelHeight = Height * LABEL_TO_HEIGHT;
        float alertLabelLeft = Height * LABEL_TO_HEIGHT / 2;
        canvas.DrawText(_Label, alertLabelLeft, alertLabelHeight, paint);

        // OnDraw reads _Speed.Length, so Speed must be set before the first draw; speeds of three
        // or more characters use 0.48 of the height, and shorter ones 0.54.
        paint.TextSize = Height * (_Speed.Length > 2 ? DIGITS_TO_HEIGHT : DIGITS_TO_HEIGHT * 1.125f);
        // This call overwrites rect with the text bounds, so the shadow code below restores the
        // tile bounds before reading rect.
        paint.GetTextBounds(_Speed, 0, _Speed.Length, rect);

        float textWidth = paint.MeasureText(_Speed);
        // Right-aligned with a margin of 1.5 × alertLabelLeft (14.25 px for a 128 px tile) and
        // centred vertically on the measured text bounds.
        canvas.DrawText(_Speed,
                        Width - textWidth - alertLabelLeft * 1.5f,
                        (Height + rect.Height()) / 2f,
                        paint);

        paint.TextSize = Height * UNITS_TO_HEIGHT;
        paint.GetTextBounds(_Speed, 0, _Speed.Length, rect);

        textWidth = paint.MeasureText(_Units);
        // Units share the speed's right margin, with the baseline raised from the bottom by the
        // label size / 1.5, e.g. 128 − 12.67 px.
        canvas.DrawText(_Units,
                        Width - textWidth - alertLabelLeft * 1.5f,
                        Height - alertLabelHeight / 1.5f,
                        paint);

        if (_Shadow)
        {
            paint.SetStyle(Paint.Style.Stroke);
            // Black at an alpha of 64 out of 255, about 25% opacity.
            paint.Color = Color.Argb(64, 0, 0, 0);
            paint.StrokeWidth = shadowOffset / 2;

            rect.Set(0, 0, Width - (int)shadowOffset, Height - (int)shadowOffset);
            // The stroke runs a quarter offset outside the tile's bottom and right edges.
            float shift = shadowOffset / 4;
            Path path = new();
            // Open path: along the bottom edge to the corner, then up the right edge, forming an
            // L.
            path.MoveTo(shadowOffset / 2, rect.Bottom + shift);
            path.LineTo(rect.Right + shift, rect.Bottom + shift);
            path.LineTo(rect.Right + shift, shadowOffset / 2);

            canvas.DrawPath(path, paint);
        }
    }

    protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
    {
        // Both sides take the smaller requested size, e.g. 300 × 200 gives 200 × 200.
        int width = MeasureSpec.GetSize(widthMeasureSpec);
        int height = MeasureSpec.GetSize(heightMeasureSpec);
        if (width < height)
            height = width;
        else
            width = height;
        SetMeasuredDimension(width, height);
    }
}
