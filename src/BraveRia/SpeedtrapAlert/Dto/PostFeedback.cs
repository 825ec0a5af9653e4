/*
 * Holds feedback on one speedtrap and turns it into a JSON body by filling a fixed template with
 * string.Format rather than a serializer.
 */
using System;
using System.Globalization;
using BraveRia.Json;

namespace BraveRia.SpeedtrapAlert.Dto;

public class PostFeedback
{
    public string SpeedtrapId { get; set; }
    public int SpeedtrapType { get; set; }
    public int Database { get; set; }
    public SpeedtrapFeedbackMethod Method { get; set; }
    public SpeedtrapFeedbackType Type { get; set; }
    public string Comments { get; set; }
    public double Longitude { get; set; }
    public double Latitude { get; set; }
    public double Speed { get; set; }
    public double Direction { get; set; }
    public string User { get; set; }

    public string Serialize()
    {
        // A freshly constructed NumberFormatInfo is culture-independent, so F6 always uses a dot:
        // 12.3456789 becomes 12.345679.
        var numberFormatInfo = new NumberFormatInfo();

        const string pattern = @"{{
	""speedtrapId"": ""{0}"",
	""speedtrapType"": {1},
	""database"": ""{2}"",
	""method"": {3},
	""type"": {4},
	""comments"": {5},
	""lon"": {6:F6},
	""lat"": {7:F6},
	""speed"": {8:F0},
	""dir"": {9:F0},
	""user"": {10}
}}";

        // Enums are cast to int so numbers, not enum names, are written; the JsonDoc.Stringify
        // results go into the template with no quotes added around them.
        ReadOnlySpan<object> args = [SpeedtrapId, SpeedtrapType, Database, (int)Method, (int)Type, JsonDoc.Stringify(Comments), Longitude, Latitude, Speed, Direction, JsonDoc.Stringify(User)];

        return string.Format(numberFormatInfo, pattern, args);
    }
}
