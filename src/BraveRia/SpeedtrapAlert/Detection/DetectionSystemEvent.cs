namespace BraveRia.SpeedtrapAlert.Detection
{
    /// <summary>
    /// Change codes that DetectionSystem passes to its view models. POIList is 0, the code of a
    /// new binding, so a view model takes the counters as soon as it binds.
    /// </summary>
    public enum DetectionSystemEvent
    {
        /// <summary>
        /// Speedtraps were loaded, removed or changed status: the counters.
        /// </summary>
        POIList = 0,
        /// <summary>
        /// The realtime speedtraps around the car were replaced: the counters.
        /// </summary>
        Zone = 1,
        /// <summary>
        /// A new fix: the way's name and speed limit.
        /// </summary>
        Way = 2,
    }
}
