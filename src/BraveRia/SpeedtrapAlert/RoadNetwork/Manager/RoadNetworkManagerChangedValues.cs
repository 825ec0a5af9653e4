/*
 * Same four change codes, with the same numbers, as RadarsSourceManagerChangedValues, here for the
 * road-network manager.
 */
namespace BraveRia.SpeedtrapAlert.RoadNetwork.Manager
{
    /// <summary>
    /// RoadNetworkFileManager changed
    /// </summary>
    public enum RoadNetworkManagerChangedValues
    {
        All = 0,
        BuildList = 1,
        NewItem = 2,
        RemoveItem = 3
    }
}
