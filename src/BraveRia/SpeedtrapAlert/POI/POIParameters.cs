/*
 * Bit flags for extra POI properties, combined with |; None is zero, and 0x08 is skipped before
 * the average-speed pair 0x10 and 0x20.
 */
using System;

namespace BraveRia.SpeedtrapAlert.POI
{
    /// <summary>
    /// Addditional parameters of POI
    /// </summary>
    [Flags]
    public enum POIParameters
    {
        None = 0,
        Temporary = 0x01,
        Unidirectional = 0x02,
        Realtime = 0x04,

        AverageSpeedGeneric = 0x10,
        AverageSpeedDirected = 0x20,
    }
}
