/*
 * Serializes app setting telemetry into an indented JSON object by string formatting, writing each
 * flag as a JSON boolean.
 */
using System;
using System.Globalization;

namespace BraveRia.SpeedtrapAlert.Dto;

public class PostTelemetry
{
    public string Region { get; set; }
    public string ViewMode { get; set; }
    public float Background { get; set; }
    public bool RoadNetwork { get; set; }
    public bool Bluetooth { get; set; }
    public bool Screen { get; set; }
    public bool Music { get; set; }
    public bool BTIncall { get; set; }
    public bool BTAutomation { get; set; }
    public int Autorun { get; set; }
    public bool NonProprietaryDb { get; set; }

    public string Serialize()
    {
        // Culture-independent number formatting writes a Background of 0.5f as 0.5000, never with
        // a comma as the decimal mark.
        var numberFormatInfo = new NumberFormatInfo();

        const string pattern = @"{{
	""region"": ""{0}"",
	""viewMode"": ""{1}"",
	""background"": {2:F4},
	""roadNetwork"": {3},
	""bluetooth"": {4},
	""screen"": {5},
	""music"": {6},
	""btIncall"": {7},
	""btAutomation"": {8},
	""autorun"": {9},
	""nonProprietaryDb"": {10}
}}";

        // bool.ToString gives True or False, so each flag is lowercased to fit JSON; Region must
        // be non-null, because calling ToString on null throws.
        ReadOnlySpan<object> args =
        [
            Region.ToString().ToLowerInvariant(), ViewMode, Background, RoadNetwork.ToString().ToLowerInvariant(), Bluetooth.ToString().ToLowerInvariant(),
            Screen.ToString().ToLowerInvariant(), Music.ToString().ToLowerInvariant(), BTIncall.ToString().ToLowerInvariant(),
            BTAutomation.ToString().ToLowerInvariant(), Autorun, NonProprietaryDb.ToString().ToLowerInvariant()
        ];

        // Only Background and Autorun are formatted through the provider, since every other
        // argument is already a string.
        return string.Format(numberFormatInfo, pattern, args);
    }
}
