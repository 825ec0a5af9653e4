/*
 * Turns Android call-state changes into a mute flag and hands it to each subscriber of
 * MuteOnCallStateChanged before the base listener runs.
 */
using System;
using System.Linq;
using Android.Telephony;

namespace SpeedtrapAlertAndroid.Audio;

public class PhoneListener : PhoneStateListener
{
    public override void OnCallStateChanged(CallState state, string? incomingNumber)
    {
        // Ringing and Offhook mute; Idle and any other state unmute.
        bool mute = state switch
        {
            CallState.Ringing => true,
            CallState.Idle => false,
            CallState.Offhook => true,
            _ => false
        };
        RaiseCallStateChangedEvent(mute);
        base.OnCallStateChanged(state, incomingNumber);
    }

    public event EventHandler<bool> MuteOnCallStateChanged;
    protected void RaiseCallStateChangedEvent(bool mute)
    {
        if (MuteOnCallStateChanged is not null)
        {
            // Handlers run one by one, so an exception from one stops the rest.
            foreach (var handler in MuteOnCallStateChanged.GetInvocationList().Cast<EventHandler<bool>>())
            {
                handler(this, mute);
            }
        }
    }
}
