/*
 * Shows a small overlay window that cannot take focus, asks the user to rate a speed trap and
 * shrinks a bar indicator as time passes, reporting Like, Dislike or NoVoting through the Voting
 * event. Create adds the inflated layout to the window manager, wires the three buttons and starts
 * the countdown through SetSpeedtrap. SetSpeedtrap picks the countdown length from the speedtrap
 * type, replaces the shared cancellation source and awaits a delay, raising NoVoting if the delay
 * runs out uncancelled. A one-second timer shrinks the indicator on the layout's thread, and
 * RemoveWindow cancels the delay, stops the timer, unhooks the buttons and removes the view.
 */
using System;
using System.Threading;
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.CustomViews;
using SpeedtrapAlertAndroid.Display;


namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class VoteWindow
    {
        protected Context Context;
        public IWindowManager WindowManager { get; set; }
        public View Layout { get; set; }
        protected Speedtrap _Speedtrap;
        protected Bitmap _Icon;
        public Bitmap Icon 
        { 
            get => _Icon; 
            set
            {
                // Only a different bitmap reference changes anything; the pictogram is hidden
                // while there is no icon.
                if (!ReferenceEquals(_Icon, value))
                {
                    _Icon = value;
                    if (Pictogram != null && _Icon != null)
                    {
                        Pictogram.SetImageBitmap(_Icon);
                    }
                    Pictogram.Visibility = _Icon == null ? ViewStates.Invisible : ViewStates.Visible;
                }
            }
        }
        protected ImageView Pictogram;
        protected ImageButton CloseButton, LikeButton, DislikeButton;
        /// <summary>
        /// Amount removed from the indicator each timer tick; SetSpeedtrap overwrites it to match
        /// the countdown length.
        /// </summary>
        protected float _ProgressDecrement = 1.0f / 7;
        protected BarIndicator Progress;
        protected CancellationTokenSource _CancelToken;
        protected Timer _Timer;

        public event EventHandler<SpeedtrapVotingEventArgs> Voting;

        public VoteWindow() { }
        public static VoteWindow Create(int resId, Context context, Speedtrap speedtrap, Bitmap icon)
        {
            // "window" is the name of the window manager system service.
            var mgr = context.GetSystemService("window").JavaCast<IWindowManager>();
            var metrics = new Metrics(context);
            // The size is 268×128 density-independent units, so a density of 2.0 gives 536×256
            // pixels.
            var width = (int)(268 * metrics.Density);
            var height = (int)(128 * metrics.Density); ;

            View view = LayoutInflater.From(context).Inflate(resId, null);

            // If the window manager refuses the view, for instance without permission to draw
            // overlays, Create returns null.
            WindowManagerLayoutParams windowParams = new WindowManagerLayoutParams(
                width, height,
                WindowManagerTypes.ApplicationOverlay,
                WindowManagerFlags.NotFocusable,
                Android.Graphics.Format.Rgba8888)
            {
                X = metrics.HeightPixels > metrics.WidthPixels ? (int)(5 * metrics.Density) : 0,
                Y = (int)(5 * metrics.Density),
                Gravity = (metrics.HeightPixels > metrics.WidthPixels ? GravityFlags.Right : GravityFlags.Center) | GravityFlags.Bottom
            };

            try
            {
                mgr.AddView(view, windowParams);
            }
            catch 
            {
                return null;
            }

            VoteWindow ret = new VoteWindow()
            {
                WindowManager = mgr,
                Context = context,
                Layout = view,
                CloseButton = view.FindViewById<ImageButton>(Resource.Id.VoteWindowRejectButton),
                Pictogram = view.FindViewById<ImageView>(Resource.Id.VoteWindowPictogram),
                LikeButton = view.FindViewById<ImageButton>(Resource.Id.VoteWindowLikeButton),
                DislikeButton = view.FindViewById<ImageButton>(Resource.Id.VoteWindowDislikeButton),
                Progress = view.FindViewById<BarIndicator>(Resource.Id.VoteWindowProgress),
            };

            ret.CloseButton.Click += ret.OnCloseButtonClick;
            ret.LikeButton.Click += ret.OnLikeButtonClick;
            ret.DislikeButton.Click += ret.OnDislikeButtonClick;
            ret.Progress.Inversed = true;

            ret.Icon = icon;
            // Not awaited: Create returns while the countdown runs, and the timeout's NoVoting
            // arrives later.
            ret.SetSpeedtrap(speedtrap);

            return ret;

        }
        public async System.Threading.Tasks.Task SetSpeedtrap(Speedtrap speedtrap)
        {
            // Passing the speedtrap already shown does nothing and does not restart the countdown.
            if (!ReferenceEquals(_Speedtrap, speedtrap))
            {
                _Speedtrap = speedtrap;

                if (_Speedtrap != null)
                {
                    int timerInterval;
                    switch (_Speedtrap.SpeedtrapType)
                    {
                        case 5:
                        case 100400:
                        case 100401:
                        case 100402:
                        case 100404:
                            // These types get 12 bars over 12000 ms, and the decrement below
                            // becomes 1000 / 12000 = 1/12, so twelve one-second ticks take the
                            // indicator from 1.0 to empty.
                            Progress.BarsCount = 12;
                            timerInterval = 12000;
                            break;
                        case 100050:
                        case 100051:
                            Progress.BarsCount = 10;
                            timerInterval = 10000;
                            break;
                        default:
                            Progress.BarsCount = 8;
                            timerInterval = 8000;
                            break;
                    }

                    // Cancelling the previous source makes the earlier call's delay throw, so it
                    // sets noEvent and raises nothing for the replaced speedtrap.
                    _CancelToken?.Cancel();
                    _CancelToken = new CancellationTokenSource();
                    // The timer is created once and keeps ticking every second across later
                    // speedtraps until RemoveWindow.
                    if (_Timer == null)
                    {
                        _Timer = new Timer(OnTimerTick);
                        _Timer.Change(1000, 1000);
                    }
                    _ProgressDecrement = 1000.0f / timerInterval;
                    Progress.Progress = 1.0f;
                    
                    // A local copy is kept because a later call can replace the field while this
                    // one awaits.
                    var token = _CancelToken;
                    bool noEvent = false;
                    try
                    {
                        await System.Threading.Tasks.Task.Delay(timerInterval, token.Token);
                    }
                    catch { noEvent = true; }
                    finally { token.Dispose(); }
                    if (!noEvent)
                    {
                        // The field is cleared because this source has just been disposed.
                        _CancelToken = null;
                        RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent.NoVoting);
                    }
                }
                else
                {
                    // Setting no speedtrap reports NoVoting at once, with no countdown.
                    RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent.NoVoting);
                }
            }
        }
        public VoteWindow RemoveWindow()
        {
            // A pending SetSpeedtrap delay is cancelled, so removing the window raises no
            // NoVoting.
            _CancelToken?.Cancel();

            if (_Timer != null)
            {
                _Timer.Change(Timeout.Infinite, Timeout.Infinite);
                _Timer.Dispose();
            }

            CloseButton.Click -= OnCloseButtonClick;
            LikeButton.Click -= OnLikeButtonClick;
            DislikeButton.Click -= OnDislikeButtonClick;

            // The fields are cleared after removal so that timer callbacks posted later find no
            // layout or indicator and do nothing.
            WindowManager.RemoveView(Layout);
            Progress = null;
            Layout = null;
            WindowManager = null;

            // Always null, so a caller can write the result back into its own reference to the
            // window.
            return null;
        }

        private void OnTimerTick(object state)
        {
            // Timer callbacks run on a thread-pool thread; Post moves the indicator change onto
            // the layout's UI thread.
            Layout?.Post(() => 
            {
                if (Progress != null)
                {
                    Progress.Progress -= _ProgressDecrement;
                }
            });
        }
        private void OnCloseButtonClick(object sender, EventArgs e)
        {
            RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent.NoVoting);
        }
        private void OnLikeButtonClick(object sender, EventArgs e)
        {
            RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent.Like);
        }
        private void OnDislikeButtonClick(object sender, EventArgs e)
        {
            RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent.Dislike);
        }

        protected void RaiseSpeedtrapVotingEventEvent(SpeedtrapVotingEvent eventType)
        {
            // Carries the speedtrap current at the time of the event, which may be null.
            Voting?.Invoke(this, new SpeedtrapVotingEventArgs() { EventType = eventType, Speedtrap = _Speedtrap });
        }
    }
}
