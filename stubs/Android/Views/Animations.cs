// Stand-in for the Android platform: property animators (Android.Animation) and view animations
// (Android.Views.Animations). A value animator runs in real time on the UI thread: after its start delay
// it reports its first value, after its duration its last one, then it ends; an endless one stays running
// at its first value until cancelled. View animations only keep their settings and started state.
using Android.StandIn;

namespace Android.Animation
{
    public enum ValueAnimatorRepeatMode
    {
        Restart = 1,
        Reverse = 2,
    }

    public abstract class Animator : Java.Lang.Object
    {
        public event EventHandler AnimationEnd;

        public long StartDelay { get; set; }

        public abstract bool IsRunning { get; }

        public abstract void Start();

        public abstract void Cancel();

        protected void RaiseEnd() => AnimationEnd?.Invoke(this, EventArgs.Empty);
    }

    public class ValueAnimator : Animator
    {
        public const int Infinite = -1;

        private readonly List<IAnimatorUpdateListener> _Listeners = new();
        private float[] _Values;
        private int _Run;
        private bool _Running;

        private ValueAnimator(float[] values)
        {
            SetFloatValues(values);
        }

        public event EventHandler<AnimatorUpdateEventArgs> Update;

        public long Duration { get; private set; } = 300;

        public int RepeatCount { get; set; }

        public ValueAnimatorRepeatMode RepeatMode { get; set; } = ValueAnimatorRepeatMode.Restart;

        public Java.Lang.Object AnimatedValue { get; private set; }

        public override bool IsRunning => _Running;

        public static ValueAnimator OfFloat(params float[] values) => new(values);

        public void SetFloatValues(params float[] values)
        {
            _Values = values?.Length > 0 ? values : new[] { 0f };
            AnimatedValue = _Values[0];
        }

        public ValueAnimator SetDuration(long duration)
        {
            Duration = duration;
            return this;
        }

        public void AddUpdateListener(IAnimatorUpdateListener listener) => _Listeners.Add(listener);

        public override void Start()
        {
            var run = Interlocked.Increment(ref _Run);
            _Running = true;
            // Unlike Android, which reports a value on every frame, this stub reports only the
            // first value after the start delay and the final value after Duration × (RepeatCount
            // + 1). With RepeatCount = Infinite the value stays at the first one, and no end is
            // raised until Cancel.
            After(StartDelay, run, () =>
            {
                Report(_Values[0]);
                if (RepeatCount == Infinite)
                {
                    return;
                }

                After(Duration * (RepeatCount + 1), run, () =>
                {
                    var last = RepeatMode == ValueAnimatorRepeatMode.Reverse && RepeatCount % 2 == 1 ? _Values[0] : _Values[^1];
                    Report(last);
                    _Running = false;
                    RaiseEnd();
                });
            });
        }

        public override void Cancel()
        {
            Interlocked.Increment(ref _Run);
            if (_Running)
            {
                _Running = false;
                RaiseEnd();
            }
        }

        /// <summary>Runs the step on the UI thread after a delay, unless the animator was restarted or cancelled meanwhile.</summary>
        private void After(long delayMs, int run, Action step)
        {
            void RunStep()
            {
                if (run == Volatile.Read(ref _Run))
                {
                    step();
                }
            }

            if (delayMs <= 0)
            {
                Platform.Post(RunStep);
            }
            else
            {
                Task.Delay(TimeSpan.FromMilliseconds(delayMs)).ContinueWith(_ => Platform.Post(RunStep));
            }
        }

        private void Report(float value)
        {
            AnimatedValue = value;
            foreach (var listener in _Listeners.ToArray())
            {
                listener.OnAnimationUpdate(this);
            }

            Update?.Invoke(this, new AnimatorUpdateEventArgs(this));
        }

        public interface IAnimatorUpdateListener : Runtime.IJavaObject
        {
            void OnAnimationUpdate(ValueAnimator animation);
        }

        public class AnimatorUpdateEventArgs : EventArgs
        {
            public AnimatorUpdateEventArgs(ValueAnimator animation)
            {
                Animation = animation;
            }

            public ValueAnimator Animation { get; }
        }
    }
}

namespace Android.Views.Animations
{
    public enum RepeatMode
    {
        Restart = 1,
        Reverse = 2,
    }

    public abstract class Animation : Java.Lang.Object
    {
        /// <summary>
        /// This stub never raises it, since nothing here repeats a view animation; Android raises
        /// it at each repeat.
        /// </summary>
        public event EventHandler<AnimationRepeatEventArgs> AnimationRepeat;

        public long Duration { get; set; }

        public long StartOffset { get; set; }

        public bool FillAfter { get; set; }

        public RepeatMode RepeatMode { get; set; } = RepeatMode.Restart;

        public int RepeatCount { get; set; }

        public bool HasStarted { get; private set; }

        public bool HasEnded { get; private set; }

        public void Cancel()
        {
            if (HasStarted && !HasEnded)
            {
                HasEnded = true;
            }
        }

        internal void Begin()
        {
            HasStarted = true;
            HasEnded = false;
        }

        public class AnimationRepeatEventArgs : EventArgs
        {
            public AnimationRepeatEventArgs(Animation animation)
            {
                Animation = animation;
            }

            public Animation Animation { get; }
        }
    }

    public class AlphaAnimation : Animation
    {
        public AlphaAnimation(float fromAlpha, float toAlpha)
        {
            FromAlpha = fromAlpha;
            ToAlpha = toAlpha;
        }

        public float FromAlpha { get; }

        public float ToAlpha { get; }
    }
}
