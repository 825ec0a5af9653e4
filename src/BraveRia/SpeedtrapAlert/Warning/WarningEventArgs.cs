/*
 * Payload types carried by the warning, map, voting and geometry events. Each one only bundles the
 * values that a handler of that event reads.
 */
namespace BraveRia.SpeedtrapAlert.Warning;

using BraveRia.SpeedtrapAlert.Speedtraps;

public class VisualizationEventArgs
{
    public IList<SpeedtrapWarning> Warnings { get; set; }
    public int Primary { get; set; }
}

public class MapVisualizationEventArgs
{
    public Speedtrap Speedtrap { get; set; }
    public bool AlertMode { get; set; }
}

public class SpeedtrapVotingEventArgs
{
    public SpeedtrapVotingEvent EventType { get; set; }
    public Speedtrap Speedtrap { get; set; }
}

public class GeometryVisualizationEventArgs
{
    public string Id { get; set; }
    public int GeometryType { get; set; }
    public IList<BraveRia.Spherical.CartesianValue> Path { get; set; }
    public uint StrokeColor { get; set; }
}
