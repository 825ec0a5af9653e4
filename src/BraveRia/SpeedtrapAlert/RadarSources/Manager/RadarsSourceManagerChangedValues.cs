/*
 * Change categories for the radar-source manager list; All, at zero, is the default.
 */
namespace BraveRia.SpeedtrapAlert.RadarSources.Manager
{
    /// <summary>
    /// RadarSource chnaged
    /// </summary>
    public enum RadarsSourceManagerChangedValues
    {
        All = 0,
        BuildList = 1,
        NewItem = 2,
        RemoveItem = 3
    }
}
