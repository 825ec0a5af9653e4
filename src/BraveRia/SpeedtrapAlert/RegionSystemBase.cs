/*
 * Formats distances, speeds and times as text for the selected unit system. Each system has three
 * unit labels: small distance, large distance and speed. A single time label is shared by all
 * systems. All labels arrive together through the comma-separated Labels string, and the Units
 * setting picks which set the getters and formatters use. The static helpers turn three-letter or
 * numeric region and language codes into the two-letter forms.
 */
namespace BraveRia.SpeedtrapAlert;

public class RegionSystemBase : IRegionSystem
{
    public const double METERS_TO_FEET = 3.280839895013123;
    public const double METERS_TO_YARDS = 1.0936132983377076;
    public const double MILE_TO_KM = 0.621371192237334;

    /// <summary>
    /// ConvertAndFormatSpeed multiplies km/h values by this factor for either imperial system.
    /// </summary>
    public const double KMH_TO_MPH = 0.621371192237334;

    public string Region { get; set; }
    public string Language { get; set; }
    public UnitsType Units { get; set; }

    /// <summary>
    /// One label per unit system for speed, small distance and large distance. The Labels setter
    /// fills all of them.
    /// </summary>
    protected string _SUMetric;
    protected string _SUImperial1;
    protected string _SUImperial2;

    protected string _SDUMetric;
    protected string _SDUImperial1;
    protected string _SDUImperial2;

    protected string _LDUMetric;
    protected string _LDUImperial1;
    protected string _LDUImperial2;

    protected string _TimeUnits;

    public string SpeedUnits
    {
        get
        {
            // Any Units value other than the two imperial ones falls back to the metric label. The
            // same rule applies to the other two unit getters.
            return Units switch
            {
                UnitsType.Imperial1 => _SUImperial1,
                UnitsType.Imperial2 => _SUImperial2,
                _ => _SUMetric,
            };
        }
    }


    public string SmallDistanceUnits
    {
        get
        {
            return Units switch
            {
                UnitsType.Imperial1 => _SDUImperial1,
                UnitsType.Imperial2 => _SDUImperial2,
                _ => _SDUMetric,
            };
        }
    }


    public string LargeDistanceUnits
    {
        get
        {
            return Units switch
            {
                UnitsType.Imperial1 => _LDUImperial1,
                UnitsType.Imperial2 => _LDUImperial2,
                _ => _LDUMetric,
            };
        }
    }


    public string TimeUnits
    {
        get
        {
            return _TimeUnits;
        }
    }

    /// <summary>
    /// Ten labels in a fixed order: small distance, large distance and speed for Metric, then
    /// Imperial1, then Imperial2, then the time label. The getter and setter use the same order, so
    /// a value read back can be assigned again.
    /// </summary>
    public string Labels
    {
        get
        {
            return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9}",
                _SDUMetric,
                _LDUMetric,
                _SUMetric,
                _SDUImperial1,
                _LDUImperial1,
                _SUImperial1,
                _SDUImperial2,
                _LDUImperial2,
                _SUImperial2,
                _TimeUnits);
        }

        set
        {
            // A value with fewer than ten parts throws IndexOutOfRangeException before all fields
            // are set. Extra parts are ignored.
            var arr = value.Split(',');
            _SDUMetric = arr[0];
            _LDUMetric = arr[1];
            _SUMetric = arr[2];
            _SDUImperial1 = arr[3];
            _LDUImperial1 = arr[4];
            _SUImperial1 = arr[5];
            _SDUImperial2 = arr[6];
            _LDUImperial2 = arr[7];
            _SUImperial2 = arr[8];
            _TimeUnits = arr[9];
        }
    }

    /// <summary>
    /// Expects the distance already in the system's small unit: metres, feet or yards. The large
    /// unit is reached by dividing by 1000, 5280 or 1760. The number of decimals shrinks as the
    /// value grows.
    /// </summary>
    public string FormatDistance(double distance, char delimiter = ' ')
    {
        // Infinite or NaN distances print as dashes with the large-unit label.
        if (double.IsInfinity(distance) || double.IsNaN(distance))
            return "---" + delimiter + LargeDistanceUnits;

        switch (Units)
        {
            default: // Metric
                // For example, 12345 m gives "12.3" and 1234 m gives "1.23", both with the large
                // label. A value of 999.6 stays in small units and rounds to "1000".
                if (Math.Abs(distance) >= 1000)
                {
                    if (Math.Abs(distance) >= 1000000)
                        return (distance / 1000).ToString("F0") + delimiter + LargeDistanceUnits;
                    else if (Math.Abs(distance) >= 10000)
                        return (distance / 1000).ToString("F1") + delimiter + LargeDistanceUnits;
                    else
                        return (distance / 1000).ToString("F2") + delimiter + LargeDistanceUnits;
                }
                else
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
            case UnitsType.Imperial1:
                // The imperial switch happens at 999, not 1000, so 999 ft already shows as 999 /
                // 5280 = "0.19" with the large label.
                if (Math.Abs(distance) >= 999)
                {
                    if (Math.Abs(distance) >= 1000 * 5280)
                        return (distance / 5280).ToString("F0") + delimiter + LargeDistanceUnits;
                    else if (Math.Abs(distance) >= 10 * 5280)
                        return (distance / 5280).ToString("F1") + delimiter + LargeDistanceUnits;
                    else
                        return (distance / 5280).ToString("F2") + delimiter + LargeDistanceUnits;
                }
                else
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
            case UnitsType.Imperial2:
                if (Math.Abs(distance) >= 999)
                {
                    if (Math.Abs(distance) >= 1000 * 1760)
                        return (distance / 1760).ToString("F0") + delimiter + LargeDistanceUnits;
                    else if (Math.Abs(distance) >= 10 * 1760)
                        return (distance / 1760).ToString("F1") + delimiter + LargeDistanceUnits;
                    else
                        return (distance / 1760).ToString("F2") + delimiter + LargeDistanceUnits;
                }
                else
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
        }
    }

    /// <summary>
    /// Same input units as the other overload. Values in small units are printed only when shorten
    /// is false or below the threshold. smallUnits chooses whether the unit label is appended.
    /// numberFormat applies only to large-unit output, and small-unit numbers use the current
    /// culture.
    /// </summary>
    public string FormatDistance(System.Globalization.NumberFormatInfo numberFormat,
        double distance, bool shorten, bool smallUnits, char delimiter = ' ')
    {
        if (double.IsInfinity(distance) || double.IsNaN(distance))
            return "---" + delimiter + LargeDistanceUnits;

        switch (Units)
        {
            default: // Metric
                if (shorten && Math.Abs(distance) >= 1000)
                {
                    // Metric drops to whole numbers from 1000 km upward. The imperial branches
                    // always use one decimal.
                    if (Math.Abs(distance) >= 1000000)
                        return numberFormat == null ?
                            (distance / 1000).ToString("F0") + delimiter + LargeDistanceUnits :
                            (distance / 1000).ToString("F0", numberFormat) + delimiter + LargeDistanceUnits;
                    else
                        return numberFormat == null ?
                            (distance / 1000).ToString("F1") + delimiter + LargeDistanceUnits :
                            (distance / 1000).ToString("F1", numberFormat) + delimiter + LargeDistanceUnits;
                }
                else if (smallUnits)
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
                else
                    return distance.ToString("F0");
            case UnitsType.Imperial1:
                if (shorten && Math.Abs(distance) >= 999)
                    return numberFormat == null ?
                        (distance / 5280).ToString("F1") + delimiter + LargeDistanceUnits :
                        (distance / 5280).ToString("F1", numberFormat) + delimiter + LargeDistanceUnits;
                else if (smallUnits)
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
                else
                    return distance.ToString("F0");
            case UnitsType.Imperial2:
                if (shorten && Math.Abs(distance) >= 999)
                    return numberFormat == null ?
                        (distance / 1760).ToString("F1") + delimiter + LargeDistanceUnits :
                        (distance / 1760).ToString("F1", numberFormat) + delimiter + LargeDistanceUnits;
                else if (smallUnits)
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
                else
                    return distance.ToString("F0");
        }
    }

    /// <summary>
    /// No conversion is done here: the speed must already be in the selected system's unit.
    /// </summary>
    public string FormatSpeed(double speed, char delimiter = ' ')
    {
        return speed.ToString("F0") + delimiter + SpeedUnits;
    }

    public string FormatTime(double totalSeconds, bool shorten, char delimiter = ' ')
    {
        // Works in whole rounded seconds, so 59.6 s becomes 60 and moves to the clock-style
        // branch.
        int _TotalSeconds = (int)Math.Round(totalSeconds);
        if (_TotalSeconds < 60)
            return _TotalSeconds.ToString() + delimiter + _TimeUnits;
        else if (shorten)
            return "60+" + delimiter + _TimeUnits;
        else
        {
            int hours, minutes, seconds;
            hours = _TotalSeconds / 3600;
            // Minutes wrap at 60 only when hours are shown. For example, 3725 s gives "1:02:05"
            // and 125 s gives "02:05".
            minutes = hours > 0 ? (_TotalSeconds / 60) % 60 : _TotalSeconds / 60;
            seconds = _TotalSeconds % 60;
            if (hours > 0)
                return $"{hours}:{minutes:00}:{seconds:00}";
            else
                return $"{minutes:00}:{seconds:00}";
        }
    }

    public string FormatTime(TimeSpan duration)
    {
        // Negative durations and those over 24 hours give an empty string.
        if (duration < TimeSpan.Zero || duration.TotalHours > 24)
            return "";

        if (duration.TotalHours >= 1)
            return duration.ToString("h\\:mm\\:ss");
        else if (duration.TotalMinutes >= 1)
            return duration.ToString("m\\:ss");
        else
            return $"{duration.TotalSeconds:F0} {_TimeUnits}";
    }

    /// <summary>
    /// Takes metres and converts to feet or yards for the imperial systems. Only infinity is caught
    /// up front, not NaN.
    /// </summary>
    public string ConvertAndFormatDistance(double distance, bool shorten, char delimiter = ' ')
    {
        if (double.IsInfinity(distance))
            return "---" + delimiter + LargeDistanceUnits;

        switch (Units)
        {
            default: // Metric
                if (shorten && Math.Abs(distance) >= 1000)
                    return (distance / 1000).ToString("F1") + delimiter + LargeDistanceUnits;
                else
                    return distance.ToString("F0") + delimiter + SmallDistanceUnits;
            case UnitsType.Imperial1:
                // 999 * 0.3048 is 999 ft in metres, matching the 999 threshold of FormatDistance.
                // For example, 500 m becomes 1640 ft, which prints as "0.3" with the large label.
                if (shorten && Math.Abs(distance) >= 999 * 0.3048)
                    return (distance * METERS_TO_FEET / 5280).ToString("F1") + delimiter + LargeDistanceUnits;
                else
                    return (distance * METERS_TO_FEET).ToString("F0") + delimiter + SmallDistanceUnits;
            case UnitsType.Imperial2:
                if (shorten && Math.Abs(distance) >= 999 * 0.9144)
                    return (distance * METERS_TO_YARDS / 1760).ToString("F1") + delimiter + LargeDistanceUnits;
                else
                    return (distance * METERS_TO_YARDS).ToString("F0") + delimiter + SmallDistanceUnits;
        }
    }

    public string ConvertAndFormatSpeed(double speed, char delimiter = ' ')
    {
        // Input is km/h, and both imperial systems convert it. For example, 100 prints as "62".
        if (Units != UnitsType.Metric)
            speed *= KMH_TO_MPH;
        return speed.ToString("F0") + delimiter + SpeedUnits;
    }

    public static bool LanguageIsSupported(string lang)
    {
        // Matches exact lowercase codes only.
        return lang == "en" || lang == "fr" || lang == "ru";
    }

    protected static Dictionary<string, string> _IrregularRegionCodes;

    /// <summary>
    /// Codes of two characters or fewer are just uppercased. Longer codes go through the lookup,
    /// and unknown ones are cut to their first two characters, so "deu" gives "DE". The lookup is
    /// case-sensitive, so "UKR" misses the table and becomes "UK". A null region throws.
    /// </summary>
    public static string SafeRegionCode(string region)
    {
        if (region.Length > 2)
        {
            // The table is built on the first call that needs it and then reused.
            _IrregularRegionCodes ??= new Dictionary<string, string> {
                    { "and", "AD" },
                    { "arm", "AM" },
                    { "aut", "AT" },
                    { "blr", "BY" },
                    { "dnk", "DK" },
                    { "est", "EE" },
                    { "isr", "IL" },
                    { "irl", "IE" },
                    { "kaz", "KZ" },
                    { "guf", "GF" },
                    { "pol", "PL" },
                    { "prt", "PT" },
                    { "swe", "SE" },
                    { "ukr", "UA" },
                    { "056", "BE" },
                    { "076", "BR" },
                    { "112", "BY" },
                    { "724", "ES" },
                    { "250", "FR" },
                    { "826", "GB" },
                    { "268", "GE" },
                    { "376", "IL" },
                    { "380", "IT" },
                    { "398", "KZ" },
                    { "643", "RU" },
            };
            return _IrregularRegionCodes.TryGetValue(region, out string safeRegion) ? safeRegion : region.Substring(0, 2).ToUpper();
        }
        return region.ToUpper();
    }

    protected static Dictionary<string, string> _IrregularLanguageCodes;

    public static string SafeLanguageCode(string lang)
    {
        if (lang.Length > 2)
        {
            _IrregularLanguageCodes ??= new Dictionary<string, string> {
                    { "eng", "en" },
                    { "fra", "fr" },
                    { "rus", "ru" },
                    { "ita", "it" },
                    { "spa", "es" },
                    { "por", "pt" },
                    { "hun", "hu" },
                };
            // Unlike regions, an unknown long code is only lowercased, not shortened, so "deu"
            // stays "deu". Uppercase input such as "ENG" misses the table and becomes "eng".
            return _IrregularLanguageCodes.TryGetValue(lang, out string safeLang) ? safeLang : lang.ToLower();
        }
        return lang.ToLower();
    }
}
