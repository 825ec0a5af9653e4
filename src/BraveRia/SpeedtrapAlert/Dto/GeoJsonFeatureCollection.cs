/*
 * GeoJSON FeatureCollection wrapper whose Type is fixed, with Features holding any object.
 */
namespace BraveRia.SpeedtrapAlert.Dto;

public class GeoJsonFeatureCollection
{
    public object Features { get; set; }
    public string Type { get; private set; } = "FeatureCollection";
}
