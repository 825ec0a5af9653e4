namespace BraveRia.SpeedtrapAlert.LocationTracking
{
    /// <summary>
    /// Com event changed
    /// </summary>
    public enum TrackingSystemChangedValues
    {
        /// <summary>
        /// Tells listeners which group of tracking properties changed. All asks them to refresh
        /// everything.
        /// </summary>
        All = 0,
        Live = 1,
        Communication = 2,
        Units = 3,
        DayTime = 4
    }
}
