using System;
using System.Collections.Generic;

namespace BraveRia.SpeedtrapAlert.Dto;

/// <summary>
/// One feature of the POI feedback answer: the POI id, its point and the votes and comments
/// it got.
/// </summary>
public class GeoJsonSpeedtrapFeedback
{
    public string Id { get; set; }
    public GeoJsonSpeedtrapGeometry Geometry { get; set; }
    public int Likes { get; set; }
    public int Dislikes { get; set; }
    public DateTimeOffset? LastLike { get; set; }
    public IReadOnlyList<string> Comments { get; set; }
}
