namespace BraveRia.SpeedtrapAlert.ViewModel
{
    /// <summary>
    /// Properties that the tracking view model notifies, by name.
    /// </summary>
    public interface ITrackingSystemProperties
    {
        UnitsType Units { get; }
        bool DayTime { get; }
        string SpeedFormatted { get; }
        string AverageSpeedFormatted { get; }
        bool DynamicDataFail { get; }
        string AccuracyFullyFormatted { get; }
        string TotalDistanceFullyFormatted { get; }
    }
}
