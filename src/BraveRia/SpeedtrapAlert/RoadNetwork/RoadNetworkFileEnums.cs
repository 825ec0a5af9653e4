/*
 * Two enums for a road-network file: which property changed, and its load state, where NotLoaded
 * is the zero default.
 */
namespace BraveRia.SpeedtrapAlert.RoadNetwork
{
    /// <summary>
    /// Properties changed
    /// </summary>
    public enum RoadNetworkFileChangedValues
    {
        All = 0,
        State = 1,
        Progress = 2
    }

    public enum RoadNetworkFileLoadState
    {
        NotLoaded,
        Loaded,
        Loading,
        Updating
    }
}
