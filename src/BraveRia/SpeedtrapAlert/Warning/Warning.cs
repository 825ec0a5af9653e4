using BraveRia.Spherical;

namespace BraveRia.SpeedtrapAlert.Warning
{
    /// <summary>
    /// Processing type for speedtrap with average speed section flag
    /// </summary>
    public enum AvgSpeedSectionProcessing
    {
        /// <summary>
        /// ResetAverage starts a new measurement and ControlAverage checks the running one.
        /// </summary>
        None = 0,
        ResetAverage = 1,
        ControlAverage = 2
    }

    public enum SpeedtrapVotingEvent
    {
        /// <summary>
        /// Nothing means no event, while NoVoting means voting was offered and skipped.
        /// </summary>
        Nothing = 0,
        NoVoting = 1,
        Like = 2,
        Dislike = 3
    }
}
