/*
 * Integer keys for the message texts that can be shown or spoken, grouped by value into rough
 * bands.
 */
namespace BraveRia.SpeedtrapAlert;

public class MultilanguageTexts
{
    public const int Attention = 1;
    public const int SpeedLimit = 2;
    public const int SpeedLimitShort = 3;
    public const int Distance = 4;
    public const int InDistance = 5;
    public const int VoiceTest = 6;
    public const int NoGPSSignal = 7;
    public const int NoGPSData = 8;
    public const int GPSSignalDetected = 9;
    public const int AverageIsAboveLimit = 10;
    public const int MovingTooFast = 11;
    /// <summary>
    /// The numbering is not contiguous, so code that looks texts up must use these exact values and
    /// cannot iterate over a range.
    /// </summary>
    public const int BatterySaverActivated = 20;
    public const int EndOfControlZone = 30;
    public const int Bidirectional = 40;
    public const int RearFacing = 50;
    public const int Section = 60;
    public const int NoRadarsAhead = 70;
    public const int PleaseSlower = 80;
    public const int NextRadar = 90;
    public const int DontAccelerate = 100;
    public const int LessThanHalfDistanceUnit = 110;
    public const int RoadMarkingControl = 200;
}
