/*
 * Draws a square pictogram: a rounded background in one color with a centered icon and up to two
 * small modifier bitmaps in the right corners. An optional shadow shrinks the background toward
 * the top-left and draws a translucent band along its bottom and right edges. Each property setter
 * redraws only when its value changes, and SetValues replaces several values with a single redraw.
 * The view measures itself as a square using the smaller offered side.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class Pictogram : View
    {
        #region Constants
        /// <summary>
        /// Inset in density-independent units for the modifiers. It is also the shadow width when
        /// the shadow is on.
        /// </summary>
        protected const int PICTOGRAM_OFFSET = 4;
        #endregion

        #region Fields
        protected Color _PictogramBackground = Color.Maroon;

        protected Color _ShadowColor = Color.Black;

        protected Bitmap _Icon;

        protected Bitmap _Modifier;

        protected Bitmap _Modifier2;

        protected bool _Transparency;

        protected bool _Shadow;

        protected float _PixelDensity = -1;
        #endregion

        #region Properties
        public Color PictogramBackground
        {
            get
            {
                return _PictogramBackground;
            }
            set
            {
                if (_PictogramBackground != value)
                {
                    _PictogramBackground = value;
                    Invalidate();
                }
            }
        }

        public Color ShadowColor
        {
            get
            {
                return _ShadowColor;
            }
            set
            {
                if (_ShadowColor != value)
                {
                    _ShadowColor = value;
                    Invalidate();
                }
            }
        }

        public Bitmap Icon
        {
            get
            {
                return _Icon;
            }
            set
            {
                if (_Icon != value)
                {
                    _Icon = value;
                    Invalidate();
                }
            }
        }

        public Bitmap Modifier
        {
            get
            {
                return _Modifier;
            }
            set
            {
                if (_Modifier != value)
                {
                    _Modifier = value;
                    Invalidate();
                }
                
            }
        }

        public Bitmap Modifier2
        {
            get
            {
                return _Modifier2;
            }
            set
            {
                if (_Modifier2 != value)
                {
                    _Modifier2 = value;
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

        public bool Shadow
        {
            get
            {
                return _Shadow;
            }
            set
            {
                if (_Shadow != value)
                {
                    _Shadow = value;
                    Invalidate();
                }
            }
        }
        #endregion

        #region Initialization
        public Pictogram(Context context)
            : base(context)
        {
        }

        public Pictogram(Context context, IAttributeSet attrs) 
            : base(context, attrs)
        {
        }

        public Pictogram(Context context, IAttributeSet attrs, int defStyle) 
            : base(context, attrs, defStyle)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// The shadow argument is replaced with false before the comparison, so this call always
        /// leaves the shadow off. It redraws once if any value differs, compared by reference for
        /// the bitmaps.
        /// </summary>
        public void SetValues(Color pictogramBackground, Bitmap icon, Bitmap modifier, Bitmap modifier2, bool shadow)
        {
            shadow = false;
            if (_PictogramBackground != pictogramBackground || _Icon != icon || _Modifier != modifier || _Modifier2 != modifier2 || _Shadow != shadow)
            {
                _PictogramBackground = pictogramBackground;
                _Icon = icon;
                _Modifier = modifier;
                _Modifier2 = modifier2;
                _Shadow = shadow;
                Invalidate();
            }
        }

        protected override void OnDraw(Canvas canvas)
        {
            // The density is read on the first draw and reused after that.
            if (_PixelDensity < 0)
            {
                SpeedtrapAlertAndroid.Display.Metrics metrics = new SpeedtrapAlertAndroid.Display.Metrics(Context);
                _PixelDensity = metrics.Density;
            }

            float offset = PICTOGRAM_OFFSET * _PixelDensity;
            float shadowOffset = _Shadow ? offset : 0;

            // The same paint draws the background and the bitmaps, so the background color's alpha
            // also makes the bitmaps translucent.
            Paint painter = new Paint()
            {
                AntiAlias = true
            };
            painter.SetStyle(Paint.Style.Fill);

            painter.Color = PictogramBackground;
            // The background stops shadowOffset short of the right and bottom edges, leaving that
            // strip for the shadow. The corner radii are one twelfth of the size.
            Rect backgroundRect = new Rect() { Left = 0, Top = 0, Right = Width - (int)shadowOffset, Bottom = Height - (int)shadowOffset };
            canvas.DrawRoundRect(backgroundRect.Left, backgroundRect.Top, backgroundRect.Right, backgroundRect.Bottom, Width / 12.0f, Height / 12.0f, painter);

            // The icon is centered on the shrunk background. At density 2 with shadow on, offset
            // is 8. With Width 96 and a 48 px icon, x = (96 - 24 - 48) / 2 + 8 = 20, so the icon's
            // center is at 44, the middle of the 0..88 background.
            if (_Icon != null)
                canvas.DrawBitmap(_Icon, (Width - 3 * shadowOffset - _Icon.Width) / 2.0f + shadowOffset, (Height - 3 * shadowOffset - _Icon.Height) / 2.0f + shadowOffset, painter);
            // The first modifier goes in the top-right corner and the second in the bottom-right
            // corner. Each is inset by offset from the edges of the background.
            if (_Modifier != null)
                canvas.DrawBitmap(_Modifier, Width - _Modifier.Width - shadowOffset - offset, offset, painter);
            if (_Modifier2 != null)
                canvas.DrawBitmap(_Modifier2, Width - _Modifier2.Width - shadowOffset - offset, Height - _Modifier2.Height - shadowOffset - offset, painter);

            // Shadow
            if (_Shadow)
            {
                painter.SetStyle(Paint.Style.Stroke);
                painter.Color = Color.Argb(64, 0, 0, 0);
                painter.StrokeWidth = shadowOffset / 2.0f;
                float halfOffset = shadowOffset / 4.0f;
                Path path = new Path();
                // The stroke is half the shadow offset wide. Its center line sits a quarter offset
                // outside the background, so it touches the background and fills the reserved
                // strip under and to the right of it.
                path.MoveTo(shadowOffset / 2.0f, backgroundRect.Bottom + halfOffset);
                path.LineTo(backgroundRect.Right + halfOffset, backgroundRect.Bottom + halfOffset);
                path.LineTo(backgroundRect.Right + halfOffset, shadowOffset / 2.0f);
                canvas.DrawPath(path, painter);
            }
        }

        /// <summary>
        /// Shrinks the larger side to match the smaller one, so the view is always square.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            if (width < height)
                height = width;
            else
                width = height;
            SetMeasuredDimension(width, height);
        }
        #endregion
    }
}
