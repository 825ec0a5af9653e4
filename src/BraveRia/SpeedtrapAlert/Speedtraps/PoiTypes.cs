namespace BraveRia.SpeedtrapAlert.Speedtraps;

/// <summary>
/// POI kinds of the report order (RegionalPreferences.POIOrderForReport). The values are the
/// POI type codes that SortPOIForReport meets in the list of reportable types.
/// </summary>
public enum PoiTypes
{
    Speedcamera = (int)POITypeCode.FixedSpeedCamera,
    RedLightAndSpeedCamera = (int)POITypeCode.RedlightAndSpeedCamera,
    RedLightCamera = (int)POITypeCode.RedlightCamera,
    Ambush = (int)POITypeCode.RadarMobile,
    AccidentHazardLocation = (int)POITypeCode.OtherDanger,
}
