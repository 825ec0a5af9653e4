namespace BraveRia.SpeedtrapAlert.ViewModel
{
    /// <summary>
    /// Properties that the detection view model notifies, by name.
    /// </summary>
    public interface IDetectionSystemProperties
    {
        string MaxSpeedFormatted { get; }
        string WayName { get; }
        int TotalSpeedtraps { get; }
        int ActiveSpeedtraps { get; }
        int ActiveRealtimes { get; }
    }
}
