/*
 * Draws a map center marker: a circle with a short cross inside, an optional label above and below
 * it, and an optional dot on the circle showing a direction. The view measures itself twice as
 * tall as it is wide, so the circle fills the middle half and the labels use the free space above
 * and below. Labels and direction are set together and trigger a redraw. Sizes scale with the
 * display density, which is read once and cached.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using System;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class MapCenterCross : View
    {
        #region Constants
        /// <summary>
        /// Stroke widths in density-independent units; they are multiplied by PixelDensity when
        /// drawing.
        /// </summary>
        protected const float SHAPE_THICKNESS = 1.5f;

        protected const float CROSS_THICKNESS = 1.5f;

        /// <summary>
        /// The cross spans this share of the width, centered. The bottom label also reuses it as a
        /// factor of the digit height.
        /// </summary>
        protected const float CROSS_TO_SHAPE = 0.6f;
        #endregion

        #region Fields
        protected bool _DarkMode = false;

        protected Color _Color;

        protected string _LabelTop;

        protected string _LabelBottom;

        protected double _Direction;

        /// <summary>
        /// -1 means the density has not been read yet; PixelDensity fills it on first access.
        /// </summary>
        protected float _PixelDensity = -1;
        #endregion

        #region Properties
        public Typeface LabelFont
        {
            get;
            set;
        }

        protected float PixelDensity
        {
            get
            {
                if (_PixelDensity < 0)
                {
                    SpeedtrapAlertAndroid.Display.Metrics metrics = new SpeedtrapAlertAndroid.Display.Metrics(Context);
                    _PixelDensity = metrics.Density;
                }
                return _PixelDensity;
            }
        }

        /// <summary>
        /// Setting true draws in white, false in black, and forces a redraw.
        /// </summary>
        public bool DarkMode
        {
            get
            {
                return _DarkMode;
            }
            set
            {
                if (value)
                    _Color = Color.White;
                else
                    _Color = Color.Black;
                Invalidate();
            }
        }
        #endregion

        #region Initialization
        public MapCenterCross(Context context)
            : base(context)
        {
        }

        public MapCenterCross(Context context, IAttributeSet attrs) 
            : base(context, attrs)
        {
        }

        public MapCenterCross(Context context, IAttributeSet attrs, int defStyle) 
            : base(context, attrs, defStyle)
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// The labels may be null or empty to hide them. direction is in radians: 0 puts the dot at
        /// the top of the circle and it moves clockwise as the angle grows. NaN hides the dot.
        /// </summary>
        public void SetLabelsAndDirection(string labelTop, string labelBottom, double direction)
        {
            _LabelTop = labelTop;
            _LabelBottom = labelBottom;
            _Direction = direction;
            Invalidate();
        }

        /// <summary>
        /// Forces a 1:2 width-to-height shape from the offered sizes. 100x300 becomes 100x200 and
        /// 300x100 becomes 50x100. When width &lt;= height the height is doubled even if that
        /// exceeds the offered height, so 100x150 becomes 100x200.
        /// </summary>
        protected override void OnMeasure(int widthMeasureSpec, int heightMeasureSpec)
        {
            int width = MeasureSpec.GetSize(widthMeasureSpec);
            int height = MeasureSpec.GetSize(heightMeasureSpec);
            if (width <= height)
                height = width * 2;
            else
                width = height / 2;
            SetMeasuredDimension(width, height);
        }

        protected override void OnDraw(Canvas canvas)
        {
            Paint painter = new Paint() { StrokeWidth = SHAPE_THICKNESS * PixelDensity, Color = _Color, AntiAlias = true };
            painter.SetStyle(Paint.Style.Stroke);

            float xMid = Width / 2.0f;
            float yMid = Height / 2.0f;

            // The circle is inset by twice the stroke width so its outline is not clipped at the
            // left and right edges.
            canvas.DrawCircle(xMid, yMid, Width / 2.0f - 2.0f * SHAPE_THICKNESS * PixelDensity, painter);

            painter.StrokeWidth = CROSS_THICKNESS * PixelDensity;
            // With Width 100, CROSS_TO_SHAPE 0.6 leaves a margin of 20 on each side, so the
            // horizontal bar runs from 20 to 80. The vertical bar starts at Height/4, where the
            // circle begins, plus the same 20. With Height 200 it runs from 70 to 130.
            canvas.DrawLine(Width * (1 - CROSS_TO_SHAPE) / 2.0f, yMid, Width - Width * (1 - CROSS_TO_SHAPE) / 2.0f, yMid, painter);
            canvas.DrawLine(xMid, Height / 4.0f + Width * (1 - CROSS_TO_SHAPE) / 2.0f, xMid, Height * 3.0f / 4.0f - Width * (1 - CROSS_TO_SHAPE) / 2.0f, painter);

            Rect textBounds = null;

            // A label is split at its first space: the part before it is drawn at Height/9 and the
            // rest, including the space, at Height/12. "120 km/h" draws "120" large and " km/h"
            // small. The two parts are centered together as one run.
            if (!string.IsNullOrEmpty(_LabelTop))
            {
                if (LabelFont != null)
                    painter.SetTypeface(LabelFont);
                painter.SetStyle(Paint.Style.Fill);
                float fontSize = Height / 9.0f;
                painter.TextSize = fontSize;
                int charCount = _LabelTop.Length;
                int lastSpace = _LabelTop.IndexOf(' ');
                if (lastSpace < 0)
                    lastSpace = charCount;
                textBounds = new Rect();
                // The height of the digit "0" at the large size sets the vertical placement. The
                // top baseline sits 1.6 digit heights below the top edge.
                painter.GetTextBounds("0", 0, 1, textBounds);
                float yTextPos = textBounds.Height() * 1.6f;
                float textWidth1 = painter.MeasureText(_LabelTop, 0, lastSpace);
                float textWidth2;
                if (lastSpace < charCount)
                {
                    painter.TextSize = Height / 12.0f;
                    textWidth2 = painter.MeasureText(_LabelTop, lastSpace, charCount);
                    // The large size is restored so the first part is drawn at the size it was
                    // measured with.
                    painter.TextSize = Height / 9.0f;
                }
                else
                    textWidth2 = 0;
                float xTextPos = Width / 2.0f - (textWidth1 + textWidth2) / 2.0f;
                canvas.DrawText(_LabelTop, 0, lastSpace, xTextPos, yTextPos, painter);
                if (lastSpace < charCount)
                {
                    painter.TextSize = Height / 12.0f;
                    canvas.DrawText(_LabelTop, lastSpace, charCount, xTextPos + textWidth1, yTextPos, painter);
                }
            }

            if (!string.IsNullOrEmpty(_LabelBottom))
            {
                // The digit bounds are measured here only if the top label was skipped. Otherwise
                // the size is reset to Height/9, because drawing the top label may have left it at
                // Height/12.
                if (textBounds == null)
                {
                    if (LabelFont != null)
                        painter.SetTypeface(LabelFont);
                    painter.SetStyle(Paint.Style.Fill);
                    float fontSize = Height / 9.0f;
                    painter.TextSize = fontSize;
                    textBounds = new Rect();
                    painter.GetTextBounds("0", 0, 1, textBounds);
                }
                else
                    painter.TextSize = Height / 9.0f;
                int charCount = _LabelBottom.Length;
                int lastSpace = _LabelBottom.IndexOf(' ');
                if (lastSpace < 0)
                    lastSpace = charCount;
                // The baseline sits 0.6 digit heights above the bottom edge, leaving room for
                // descenders.
                float yTextPos = Height - textBounds.Height() * CROSS_TO_SHAPE;
                float textWidth1 = painter.MeasureText(_LabelBottom, 0, lastSpace);
                float textWidth2;
                if (lastSpace < charCount)
                {
                    painter.TextSize = Height / 12.0f;
                    textWidth2 = painter.MeasureText(_LabelBottom, lastSpace, charCount);
                    painter.TextSize = Height / 9.0f;
                }
                else
                    textWidth2 = 0;
                float xTextPos = Width / 2.0f - (textWidth1 + textWidth2) / 2.0f;
                canvas.DrawText(_LabelBottom, 0, lastSpace, xTextPos, yTextPos, painter);
                if (lastSpace < charCount)
                {
                    painter.TextSize = Height / 12.0f;
                    canvas.DrawText(_LabelBottom, lastSpace, charCount, xTextPos + textWidth1, yTextPos, painter);
                }
            }

            if (!double.IsNaN(_Direction))
            {
                // The dot sits 9 density units inside the circle's edge. The y offset is
                // subtracted because canvas y grows downward, so direction 0 is at the top and
                // PI/2 is on the right.
                float r = Width / 2.0f - 9.0f * PixelDensity;
                float x = r * (float)Math.Sin(_Direction);
                float y = r * (float)Math.Cos(_Direction);
                painter.Color = Color.Argb(255, 66, 133, 244);
                canvas.DrawCircle(xMid + x, yMid - y, 4.5f * PixelDensity, painter);
            }
        }
        #endregion
    }
}
