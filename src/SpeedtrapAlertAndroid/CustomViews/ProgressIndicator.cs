/*
 * Draws a pill-shaped progress bar: an optional rounded outline and a rounded fill whose width
 * follows Progress. The fill grows from the right edge toward the left. The display density is
 * read on every draw to scale the outline width. Each setter redraws only when the value changes.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class ProgressIndicator : View
    {
        #region Fields
        protected float _Progress;

        protected Color _Forecolor = Color.White;

        /// <summary>
        /// Outline width in density-independent units; 0 or less draws no outline.
        /// </summary>
        protected float _StrokeThickness = 1;

        protected bool _Transparency = false;

        protected float _PixelDensity = 1;
        #endregion

        #region Properties
        /// <summary>
        /// Values are clamped into 0..1 before the redraw. A value that differs from the stored one
        /// only before clamping, such as 1.5 when 1 is stored, still triggers a redraw.
        /// </summary>
        public float Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                if (value != _Progress)
                {
                    _Progress = value;
                    if (_Progress > 1)
                        _Progress = 1;
                    else if (_Progress < 0)
                        _Progress = 0;
                    Invalidate();
                }
            }
        }

        public Color Forecolor
        {
            get
            {
                return _Forecolor;
            }
            set
            {
                if (value != _Forecolor)
                {
                    _Forecolor = value;
                    Invalidate();
                }
            }
        }

        public float StrokeThickness
        {
            get
            {
                return _StrokeThickness;
            }
            set
            {
                if (value != _StrokeThickness)
                {
                    _StrokeThickness = value;
                    Invalidate();
                }
            }

        }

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
                    Invalidate();
                }
            }
        }
        #endregion

        #region Initialization
        public ProgressIndicator(Context context)
            : base(context)
        {
        }

        public ProgressIndicator(Context context, IAttributeSet attrs) 
            : base(context, attrs)
        {
        }

        public ProgressIndicator(Context context, IAttributeSet attrs, int defStyle) 
            : base(context, attrs, defStyle)
        {
        }
        #endregion

        #region Methods
        protected override void OnDraw(Canvas canvas)
        {
            SpeedtrapAlertAndroid.Display.Metrics metrics = new SpeedtrapAlertAndroid.Display.Metrics(Context);
            _PixelDensity = metrics.Density;

            Paint painter = new Paint() { AntiAlias = true, Color = _Forecolor };
            RectF rectangle = new RectF();

            if (_StrokeThickness > 0)
            {
                painter.SetStyle(Paint.Style.Stroke);
                painter.StrokeWidth = _StrokeThickness * _PixelDensity;

                // The outline is inset by half its stroke width so the whole stroke stays inside
                // the view. The corner radius of half the height gives round ends.
                float halfLineWidth = painter.StrokeWidth / 2.0f;
                rectangle.Left = halfLineWidth;
                rectangle.Top = halfLineWidth;
                rectangle.Right = Width - halfLineWidth;
                rectangle.Bottom = Height - halfLineWidth;
                canvas.DrawRoundRect(rectangle, Height / 2.0f, Height / 2.0f, painter);
            }

            painter.SetStyle(Paint.Style.Fill);
            // An opaque foreground is drawn with alpha 192 in transparency mode. A color that
            // already has its own alpha is left unchanged.
            if (_Transparency && _Forecolor.A == 255)
                painter.Color = Color.Argb(192, _Forecolor.R, _Forecolor.G, _Forecolor.B);
            // The fill spans from Width * (1 - Progress) to the right edge. If that width is
            // smaller than the corner radius (Height / 2), Left is set to Width and nothing is
            // drawn, because a pill narrower than its radius cannot be drawn. With Width 200 and
            // Height 20, a Progress of 0.04 gives 8 < 10 and draws nothing, while 0.5 fills from
            // 100 to 200.
            rectangle.Left = Width * _Progress < Height / 2.0f ? Width : Width * (1.0f - _Progress);
            rectangle.Top = 0;
            rectangle.Right = Width;
            rectangle.Bottom = Height;
            canvas.DrawRoundRect(rectangle, Height / 2.0f, Height / 2.0f, painter);
        }
        #endregion
    }
}
