/*
 * Two audio state enums, in-call mode and sound source setup, each defaulting to its zero value.
 */
namespace SpeedtrapAlertAndroid.Audio
{
    public enum IncallModeState
    {
        Disabled = 0,
        EnabledInactive = 1,
        EnabledActive = 2
    }

    public enum SoundSourceState
    {
        NotInitialized = 0,
        Initializing = 1,
        Failure = 2,
        Ready = 3
    }
}
