/*
 * GeoJSON geometry holding a coordinate list, with Type defaulting to Point.
 */
using System.Collections.Generic;

namespace BraveRia.SpeedtrapAlert.Dto;

public class GeoJsonSpeedtrapGeometry
{
    public string Type { get; set; } = "Point";

    public IReadOnlyList<double> Coordinates { get; set; }
}
