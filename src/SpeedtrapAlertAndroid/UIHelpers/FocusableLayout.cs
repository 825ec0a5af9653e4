/*
 * Lets a FrameLayout handle the Back key itself: a finished, uncanceled Back press raises
 * BackPressed instead of going on to normal dispatch. All other keys go through the base dispatch.
 */
namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class FocusableLayout : FrameLayout
    {
        public FocusableLayout(Context context) : base(context) { }

        public event EventHandler BackPressed;

        public override bool DispatchKeyEvent(KeyEvent e)
        {
            if (e.KeyCode == Keycode.Back)
            {
                // Only the first Down starts tracking. Consuming it lets the matching Up be
                // matched to this view.
                if (e.Action == KeyEventActions.Down && e.RepeatCount == 0)
                {
                    (KeyDispatcherState as KeyEvent.DispatcherState).StartTracking(e, this);
                    return true;
                }
                else if (e.Action == KeyEventActions.Up)
                {
                    (KeyDispatcherState as KeyEvent.DispatcherState).HandleUpEvent(e);
                    // A Back Up fires the event only if its Down was tracked and not canceled
                    // since.
                    if (e.IsTracking && !e.IsCanceled)
                    {
                        RaiseBackPressedEvent();
                        return true;
                    }
                }
            }

            return base.DispatchKeyEvent(e);
        }

        protected void RaiseBackPressedEvent() => BackPressed?.Invoke(this, System.EventArgs.Empty);
    }
}
