/*
 * Switches a TextView between a primary and a secondary text, each with its own size, and swaps
 * the content while an alpha animation has faded the view out. Setting SecondaryText to a
 * non-empty value starts an endless back-and-forth fade. The repeat handler counts passes to
 * decide when to swap and how long to pause. Setting PrimaryText or clearing SecondaryText cancels
 * the cycle and shows the primary text at full opacity. Free releases the animation and then the
 * view itself.
 */
using Android.Content;
using Android.Content.Res;
using Android.Util;
using Android.Views;
using Android.Views.Animations;
using Android.Widget;
using _Microsoft.Android.Resource.Designer;
using System;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class DoubleTextView : TextView
    {
        /// <summary>
        /// Counts animation repeats since the last SecondaryText change; whether the count is odd
        /// or even tells the end of a fade-out from the end of a fade-in.
        /// </summary>
        protected int _Counter = 0;
        protected string _PrimaryText;
        protected string? _SecondaryText;
        protected float _PrimaryTextSize;
        protected float _SecondaryTextSize;
        /// <summary>
        /// Which of the two texts is on screen; only the repeat handler flips it, and the
        /// PrimaryText setter resets it.
        /// </summary>
        protected bool displayingPrimary = true;
        protected AlphaAnimation? _AlphaAnimation = null;

        public string PrimaryText
        {
            get
            {
                return _PrimaryText;
            }
            set
            {
                if (_PrimaryText != value)
                {
                    if ((_AlphaAnimation != null) && _AlphaAnimation.HasStarted)
                        _AlphaAnimation.Cancel();

                    // The field is cleared directly rather than through the SecondaryText setter,
                    // so a new primary text stops the switching until a secondary text is set
                    // again.
                    _PrimaryText = value;
                    _SecondaryText = null;
                    SetTextSize(ComplexUnitType.Px, _PrimaryTextSize);
                    Text = _PrimaryText;
                    Alpha = 1.0f;
                    displayingPrimary = true;
                }
            }
        }

        public string? SecondaryText
        {
            get
            {
                return _SecondaryText;
            }
            set
            {
                if (_SecondaryText != value)
                {
                    // Resetting the counter makes the first repeat after this odd, so the first
                    // swap happens at the end of the first fade-out.
                    _Counter = 0;
                    _SecondaryText = value;

                    if (string.IsNullOrEmpty(value))
                    {
                        if ((_AlphaAnimation != null) && _AlphaAnimation.HasStarted)
                            _AlphaAnimation.Cancel();

                        Text = _PrimaryText;
                        SetTextSize(ComplexUnitType.Px, _PrimaryTextSize);
                        Alpha = 1.0f;
                    }
                    else
                    {
                        // Created once and reused: it fades from 1 to 0 over 500 ms after a 1000
                        // ms delay, then plays back and forth without end.
                        if (_AlphaAnimation == null)
                        {
                            _AlphaAnimation = new AlphaAnimation(1.0f, 0.0f);
                            _AlphaAnimation.Duration = 500;
                            _AlphaAnimation.FillAfter = true;
                            _AlphaAnimation.RepeatMode = RepeatMode.Reverse;
                            _AlphaAnimation.RepeatCount = - 1;
                            _AlphaAnimation.StartOffset = 1000;
                            _AlphaAnimation.AnimationRepeat += _AlphaAnimation_AnimationRepeat;
                        }
                        else if (_AlphaAnimation.HasStarted)
                            _AlphaAnimation.Cancel();

                        // Restarting the animation for each new secondary text begins a fresh
                        // cycle from full opacity.
                        StartAnimation(_AlphaAnimation);
                    }
                }
            }
        }

        public DoubleTextView(Context context) : base(context) 
        {
            // Primary text and size come from whatever the base TextView holds after construction;
            // the secondary size defaults to 80% of the primary one.
            _PrimaryText = base.Text;
            _PrimaryTextSize = TextSize;
            _SecondaryTextSize = _PrimaryTextSize * 0.8f;
        }

        public DoubleTextView(Context context, IAttributeSet attrs) : base(context, attrs) 
        {
            _PrimaryText = base.Text;
            _PrimaryTextSize = TextSize;
            _SecondaryTextSize = _PrimaryTextSize * 0.8f;

            if (attrs != null)
            {
                TypedArray a = context.Theme.ObtainStyledAttributes(attrs, ResourceConstant.Styleable.DoubleTextView, 0, 0);

                try
                {
                    // The XML attribute overrides the 80% default only when present, so the
                    // fallback of 18 in GetDimension is not reached here. Any failure while
                    // reading keeps the default, and the TypedArray is recycled in every case.
                    if (a.HasValue((Int32)DoubleTextViewStyleable.SecondaryTextSize))
                    {
                        _SecondaryTextSize = a.GetDimension((Int32)DoubleTextViewStyleable.SecondaryTextSize, 18);
                    }
                }
                catch
                {
                }
                finally
                {
                    a.Recycle();
                }
            }
        }

        public DoubleTextView(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) 
        {
            _PrimaryText = base.Text;
            _PrimaryTextSize = TextSize;
            _SecondaryTextSize = _PrimaryTextSize * 0.8f;

            if (attrs != null)
            {
                TypedArray a = context.Theme.ObtainStyledAttributes(attrs, ResourceConstant.Styleable.DoubleTextView, 0, 0);

                try
                {
                    if (a.HasValue((Int32)DoubleTextViewStyleable.SecondaryTextSize))
                    {
                        _SecondaryTextSize = a.GetDimension((Int32)DoubleTextViewStyleable.SecondaryTextSize, 18);
                    }
                }
                catch
                {
                }
                finally
                {
                    a.Recycle();
                }
            }
        }

        /// <summary>
        /// Cancels and disposes the animation before disposing the view, so the instance must not
        /// be used afterwards.
        /// </summary>
        public void Free()
        {
            if (_AlphaAnimation != null)
            {
                _AlphaAnimation.Cancel();
                _AlphaAnimation.Dispose();
            }

            Dispose();
        }

        private void _AlphaAnimation_AnimationRepeat(object? sender, Animation.AnimationRepeatEventArgs e)
        {
            if (e.Animation != null)
            {
                // Odd repeats mark the end of a fade-out, when the view is invisible: the text is
                // swapped and the next pass fades it back in at once. Even repeats mark the end of
                // a fade-in, and the 2000 ms offset keeps the new text visible before it fades out
                // again.
                if ((++_Counter % 2) != 0)
                {
                    displayingPrimary = !displayingPrimary;

                    if (displayingPrimary)
                    {
                        SetTextSize(ComplexUnitType.Px, _PrimaryTextSize);
                        Text = _PrimaryText;
                    }
                    else
                    {
                        SetTextSize(ComplexUnitType.Px, _SecondaryTextSize);
                        Text = _SecondaryText;
                    }

                    e.Animation.StartOffset = 0;
                }
                else
                {
                    e.Animation.StartOffset = 2000;
                }
            }
        }
    }
}
