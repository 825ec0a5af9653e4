/*
 * Animates an expanding circle, drawn as a filled disc with a ring around it, that grows and fades
 * once per second and repeats while running. A ValueAnimator drives Progress from 0 to 1. Each
 * update sets Progress, which invalidates the view, and OnDraw derives the radius, stroke width
 * and alphas from it. Alert mode swaps the color theme, and both themes are created on demand if
 * not set beforehand.
 */
using Android.Animation;
using Android.Content;
using Android.Graphics;
using Android.Util;
using Android.Views;
using System;

namespace SpeedtrapAlertAndroid.CustomViews
{
    /// <summary>
    /// Color pair used by RadioWaves: a stroke color for the ring and a fill color for the disc
    /// behind it. The preset themes use one color for both; only the alphas applied at draw time
    /// differ.
    /// </summary>
    public class RadioWavesTheme
    {
        public Color WaveColor
        {
            get;
            set;
        }

        public Color Background
        {
            get;
            set;
        }

        public static RadioWavesTheme DefaultTheme()
        {
            return new RadioWavesTheme()
            {
                WaveColor = Color.Cyan,
                Background = Color.Cyan
            };
        }

        public static RadioWavesTheme AlertTheme()
        {
            return new RadioWavesTheme()
            {
                WaveColor = Color.Red,
                Background = Color.Red
            };
        }
    }

    public class RadioWaves : View, ValueAnimator.IAnimatorUpdateListener
    {
        #region Constants
        protected const float START_STROKE_WIDTH = 0.01f;

        protected const float END_STROKE_WIDTH = 0.1f;

        protected const float START_STROKE_TRANSPARENCY = 1.0f;

        protected const float END_STROKE_TRANSPARENCY = 0.0f;

        protected const float START_BK_TRANSPARENCY = 0.5f;

        protected const float END_BK_TRANSPARENCY = 0.0f;
        #endregion

        #region Fields
        protected bool _AlertMode = false;

        protected float _Progress = 0;

        protected RadioWavesTheme _Theme = null;

        protected ValueAnimator _Animation;
        #endregion

        #region Properties
        public RadioWavesTheme DefaultTheme
        {
            get;
            set;
        }

        public RadioWavesTheme AlertTheme
        {
            get;
            set;
        }

        /// <summary>
        /// There is no redraw here; the new theme appears on the next draw, such as the next
        /// animation frame.
        /// </summary>
        public bool AlertMode
        {
            get
            {
                return _AlertMode;
            }
            set
            {
                if (_AlertMode != value)
                    _AlertMode = value;
            }
        }

        public float Progress
        {
            get
            {
                return _Progress;
            }
            set
            {
                _Progress = value;
                Invalidate();
            }
        }
        #endregion

        #region Initialization
        public RadioWaves(Context context) : base(context) 
        {
        }

        public RadioWaves(Context context, IAttributeSet attrs) : base(context, attrs) 
        {
        }

        public RadioWaves(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) 
        {
        }
        #endregion

        #region Methods
        /// <summary>
        /// Creates the default or alert preset the first time it is needed, unless one was assigned
        /// through the property.
        /// </summary>
        protected RadioWavesTheme GetTheme(bool alert)
        {
            RadioWavesTheme theme;
            if (alert)
            {
                if (AlertTheme == null)
                    AlertTheme = RadioWavesTheme.AlertTheme();
                theme = AlertTheme;
            }
            else
            {
                if (DefaultTheme == null)
                    DefaultTheme = RadioWavesTheme.DefaultTheme();
                theme = DefaultTheme;
            }
            return theme;
        }

        protected override void OnDraw(Canvas canvas)
        {
            _Theme = GetTheme(_AlertMode);

            Paint painter = new Paint() { AntiAlias = true };

            // The circle grows to 45% of the height, so the ring never reaches the edge. The
            // radius grows linearly with Progress, the stroke width with its square, so the ring
            // thickens mostly near the end. With Height 200 and Progress 0.5, the radius is about
            // 45 and the stroke is 2 + 18 * 0.25 = 6.5.
            float freeRadius = Height * 0.9f / 2.0f;
            float minPhaseRadius = 0.005f;
            float animationRadius = minPhaseRadius + (freeRadius - minPhaseRadius) * _Progress;
            float targetStrokeWidth = Height * END_STROKE_WIDTH;
            float minStrokeWidth = Height * START_STROKE_WIDTH;
            float animationStrokeWidth = minStrokeWidth + (targetStrokeWidth - minStrokeWidth) * _Progress * _Progress;

            // The ring fades from 255 to 0 and the disc from 127 to 0 as Progress goes from 0 to
            // 1. At 0.5 these are 127 and 63 after truncation.
            int targetAlpha = (int)(255.0f * (START_STROKE_TRANSPARENCY + (END_STROKE_TRANSPARENCY - START_STROKE_TRANSPARENCY) * _Progress));
            int bkAlpha = (int)(255.0f * (START_BK_TRANSPARENCY + (END_BK_TRANSPARENCY - START_BK_TRANSPARENCY) * _Progress));

            painter.SetStyle(Paint.Style.Fill);
            painter.Color = _Theme.Background;
            // Alpha is set after Color, because setting the color replaces the paint's alpha.
            painter.Alpha = bkAlpha;
            canvas.DrawCircle(Width / 2.0f, Height / 2.0f, animationRadius, painter);

            painter.SetStyle(Paint.Style.Stroke);
            painter.StrokeWidth = animationStrokeWidth;
            painter.Color = _Theme.WaveColor;
            painter.Alpha = targetAlpha;
            canvas.DrawCircle(Width / 2.0f, Height / 2.0f, animationRadius, painter);
        }

        public void OnAnimationUpdate(ValueAnimator animation)
        {
            Progress = (float)animation.AnimatedValue;
        }

        /// <summary>
        /// The animator is created on the first call and reused afterwards. Calling Start while it
        /// runs cancels and restarts it, so the wave begins again from Progress 0.
        /// </summary>
        public void Start()
        {
            if (_Animation == null)
            {
                _Animation = ValueAnimator.OfFloat(new float[] { 0.0f, 1.0f });
                _Animation.SetDuration(1000);
                _Animation.RepeatMode = ValueAnimatorRepeatMode.Restart;
                _Animation.RepeatCount = ValueAnimator.Infinite;
                _Animation.AddUpdateListener(this);
                _Animation.Start();
            }
            else
            {
                if (_Animation.IsRunning)
                {
                    _Animation.Cancel();
                    _Animation.Start();
                }
                else
                    _Animation.Start();
            }
        }

        /// <summary>
        /// Does nothing unless the animation is running. Otherwise it resets Progress to 0, which
        /// redraws the smallest circle, and disposes the animator so the next Start builds a new
        /// one.
        /// </summary>
        public void Stop()
        {
            if (_Animation != null && _Animation.IsRunning)
            {
                _Animation.Cancel();
                Progress = 0;
                _Animation.Dispose();
                _Animation = null;
            }
        }
        #endregion
    }
}
