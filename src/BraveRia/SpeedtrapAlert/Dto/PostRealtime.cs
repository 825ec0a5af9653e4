/*
 * Builds a realtime speedtrap report as JSON by filling a fixed template, the same way
 * PostFeedback does.
 */
using System;
using System.Globalization;
using BraveRia.Json;

namespace BraveRia.SpeedtrapAlert.Dto;

public class PostRealtime
{
    public int SpeedtrapType { get; set; }
    public double Longitude { get; set; }
    public double Latitude { get; set; }
    public double Speed { get; set; }
    public double Direction { get; set; }
    public int DirType { get; set; }
    public double SpeedLimit { get; set; }
    public string Region { get; set; }
    public string Author { get; set; }

    public string Serialize()
    {
        var numberFormatInfo = new NumberFormatInfo();

        // Doubled braces come out as literal braces; F0 rounds speed, direction and limit, so 87.6
        // is written as 88.
        const string pattern = @"{{
	""speedtrapType"": {0},
	""lon"": {1:F6},
	""lat"": {2:F6},
	""speed"": {3:F0},
	""dir"": {4:F0},
	""dirType"": {5},
	""limit"": {6:F0},
	""region"": ""{7}"",
	""author"": {8}
}}";

        // Region is placed between the template's quotes as is, while Author goes through
        // JsonDoc.Stringify with no quotes added.
        ReadOnlySpan<object> args = [SpeedtrapType, Longitude, Latitude, Speed, Direction, DirType, SpeedLimit, Region, JsonDoc.Stringify(Author)];

        return string.Format(numberFormatInfo, pattern, args);
    }
}
