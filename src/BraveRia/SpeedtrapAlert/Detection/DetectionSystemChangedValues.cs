/*
 * Change categories for the detection system, with All as the zero default.
 */
namespace BraveRia.SpeedtrapAlert.Detection
{
    public enum DetectionSystemChangedValues
    {
        All = 0,
        Statistics = 1,
        Units = 2,
        OSM = 3,
    }
}
