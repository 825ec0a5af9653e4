/*
 * Choice of zipped, unzipped or both road-network files; OnlyZipped is the default.
 */
namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public enum RoadNetworkFileDisplayFormat
    {
        OnlyZipped,
        OnlyUnzipped,
        Both
    }
}
