namespace BraveRia.SpeedtrapAlert;

using BraveRia.SpeedtrapAlert.Speedtraps;

/// <summary>
/// What DetectionSystem found at a fix, for the warnings.
/// </summary>
public class DetectionEventArgs : EventArgs
{
    public AleLocation Location { get; set; }
    /// <summary>
    /// The speedtraps ahead within their alert's warning distance, nearest first; their Distance
    /// is set.
    /// </summary>
    public IList<Speedtrap> Speedtraps { get; set; }
    /// <summary>
    /// Speedtraps ahead at the previous fix that are behind now, with a negative Distance.
    /// </summary>
    public IList<Speedtrap> Passed { get; set; }
    /// <summary>
    /// The speedtraps of Speedtraps found by their second direction.
    /// </summary>
    public ISet<Speedtrap> DetectedFromSecondDir { get; set; }
    /// <summary>
    /// The speed limit of the way in km/h, +∞ for none, 0 when unknown.
    /// </summary>
    public double WaySpeedLimit { get; set; }
}
