namespace BraveRia.SpeedtrapAlert.Alerts
{
    /// <summary>
    /// Type of an audible warning
    /// </summary>
    public enum AudibleAlertType
    {
        /// <summary>
        /// No sound signal
        /// </summary>
        None,

        /// <summary>
        /// Speedtrap signal only the tone without voice
        /// </summary>
        OnlySound,

        /// <summary>
        /// Speedtrap alert only voice without tone
        /// </summary>
        OnlyVoice,

        /// <summary>
        /// Speedtrap alert announce both tone & voice
        /// </summary>
        SoundAndVoice
    }

    /// <summary>
    /// Addition information on audition
    /// </summary>
    public enum VoiceAlertType
    {
        /// <summary>
        /// Nothing additional speech
        /// </summary>
        None,

        /// <summary>
        /// Speedtrap type only - name without distance and speed limit
        /// </summary>
        OnlyName,

        /// <summary>
        /// Speedtrap type and speed limit
        /// </summary>
        NameAndLimit,

        /// <summary>
        /// Speedtrap type and distance
        /// </summary>
        NameAndDistance,

        /// <summary>
        /// Speed limit and distance without speedtrap type
        /// </summary>
        LimitAndDistance,

        /// <summary>
        /// Speedtrap type, speedlimit and distance in randomized order
        /// </summary>
        AllDistanceLast,

        /// <summary>
        /// Speedtrap type, distance and speedlimit in randomized order
        /// </summary>
        AllLimitLast
    }

    /// <summary>
    /// Alert priority type can use to suppress alerts with lower priority
    /// </summary>
    public enum AlertPriority
    {
        /// <summary>
        /// Ordered from least to most important, so comparisons can suppress lower alerts. None
        /// sits below Low and never outranks anything.
        /// </summary>
        None = -1,

        Low = 0,

        Medium = 1,

        High = 2,

        Maximum = 3
    }

    /// <summary>
    /// Alert color type
    /// </summary>
    public enum AlertColorTheme
    {
        Standard,
        Blue,
        Orange,
        Gray
    }

    /// <summary>
    /// Type of the window where alert displayed to driver
    /// </summary>
    public enum WarningWindowType
    {
        /// <summary>
        /// None means no window is shown.
        /// </summary>
        None,
        Basic,
        WithText,
        Horizontal,
        Vertical,
        SmallHorizontal,
        SmallVertical
    }
}
