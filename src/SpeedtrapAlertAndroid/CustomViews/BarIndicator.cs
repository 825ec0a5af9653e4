/*
 * Draws a horizontal row of equal-width bars across the whole view. A share of the bars set by
 * Progress is painted at full opacity, and the rest use alpha 64 in the same Forecolor. Each
 * property setter clamps its value and calls Invalidate, so OnDraw works out the layout again from
 * Width and Height on every redraw. BarsCountFromMetricDistance maps a distance to a bar count
 * that callers can assign to BarsCount. With Inversed set, the dim bars come first and the lit
 * bars sit at the right end.
 */
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using _Microsoft.Android.Resource.Designer;
using System;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class BarIndicator : View
    {
        /// <summary>
        /// Fill fraction, kept within 0..1 by the setter.
        /// </summary>
        protected float _Progress;
        protected Color _Forecolor = Color.White;
        protected int _BarsCount = 10;
        protected bool _Inversed = false;

        public float Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                // The comparison uses the unclamped value, so assigning 1.5 while the stored value
                // is 1 still reassigns and redraws; the stored value always ends up between 0 and
                // 1.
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
        
        public int BarsCount
        {
            get
            {
                return _BarsCount;
            }
            set
            {
                if (value != _BarsCount)
                {
                    _BarsCount = value;

                    // Bar count is kept within 4..20, so OnDraw never divides by zero.
                    if (_BarsCount < 4)
                        _BarsCount = 4;
                    else if (_BarsCount > 20)
                        _BarsCount = 20;

                    Invalidate();
                }
            }
        }
        
        public bool Inversed
        {
            get
            {
                return _Inversed;
            }
            set
            {
                if (value != _Inversed)
                {
                    _Inversed = value;
                    Invalidate();
                }
            }
        }

        public BarIndicator(Context context) : base(context) { }

        public BarIndicator(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public BarIndicator(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        /// <summary>
        /// Thresholds are checked in ascending order: 300 gives 4 bars, 1500 gives 10, and 2000 or
        /// more gives 20. All results lie inside the 4..20 range that BarsCount accepts.
        /// </summary>
        public static int BarsCountFromMetricDistance(double distance)
        {
            if (distance < 500)
                return 4;
            if (distance < 1000)
                return 6;
            if (distance < 2000)
                return 10;
            
            return 20;
        }

        protected override void OnDraw(Canvas canvas)
        {
            // Gap between bars: a third of the height above 10 bars, half of it otherwise. With
            // Width 300, Height 20 and 10 bars, the gap is 10, so each bar is (300 - 9*10)/10 = 21
            // wide and bars start 31 apart.
            float dp15 = ((_BarsCount > 10) ? ((float)Height / 3) : ((float)Height / 2));
            float barWidth = (Width - ((_BarsCount - 1) * dp15)) / _BarsCount;
            float barTotalWidth = barWidth + dp15;

            // Progress becomes a whole percentage scaled to the bar count: 0.5 with 10 bars gives
            // 49*10/100+1 = 5 lit bars, 1.0 gives 10, 0.01 gives 1, and exactly 0 gives none.
            int ActiveBars = (int)(_Progress * 100) - 1;
            if (ActiveBars < 0)
                ActiveBars = 0;
            else
                ActiveBars = ActiveBars * _BarsCount / 100 + 1;

            // Both branches draw each bar once, shifting one rectangle right by barTotalWidth
            // after each draw. The dim and lit loops must run in this order for the lit bars to
            // land on the intended side.
            if (_Inversed)
            {
                Paint paintActive = new Paint
                {
                    AntiAlias = true,
                    Color = _Forecolor,
                    Alpha = 64
                };
                paintActive.SetStyle(Paint.Style.Fill);

                var RectF = new RectF
                {
                    Left = 0,
                    Top = 0,
                    Bottom = Height,
                    Right = barWidth
                };

                for (int i = ActiveBars; i < _BarsCount; i++)
                {
                    canvas.DrawRect(RectF, paintActive);
                    RectF.Left += barTotalWidth;
                    RectF.Right += barTotalWidth;
                }

                // The same Paint is reused at full opacity for the lit bars that follow the dim
                // ones.
                paintActive.Alpha = 255;

                for (int i = 0; i < ActiveBars; i++)
                {
                    canvas.DrawRect(RectF, paintActive);
                    RectF.Left += barTotalWidth;
                    RectF.Right += barTotalWidth;
                }
            }
            else
            {
                Paint paintActive = new Paint
                {
                    AntiAlias = true,
                    Color = _Forecolor
                };
                paintActive.SetStyle(Paint.Style.Fill);

                var RectF = new RectF
                {
                    Left = 0,
                    Top = 0,
                    Bottom = Height,
                    Right = barWidth
                };

                for (int i = 0; i < ActiveBars; i++)
                {
                    canvas.DrawRect(RectF, paintActive);
                    RectF.Left += barTotalWidth;
                    RectF.Right += barTotalWidth;
                }

                // The remaining bars reuse the paint with alpha 64, keeping Forecolor's RGB.
                paintActive.Alpha = 64;

                for (int i = ActiveBars; i < _BarsCount; i++)
                {
                    canvas.DrawRect(RectF, paintActive);
                    RectF.Left += barTotalWidth;
                    RectF.Right += barTotalWidth;
                }
            }
        }
    }
}
