/*
 * Parses one semicolon-separated schedule line into a SpeedtrapScheduleItem, or returns null if
 * anything in it fails to parse. The fields are read in order: period keyword, start time,
 * duration in whole hours, property keyword, then value. TimeUntil derives the end of the window
 * from TimeStart plus Duration.
 */
using System;
using System.Globalization;

namespace BraveRia.SpeedtrapAlert.Speedtraps;

public class SpeedtrapScheduleItem
{
    public Periods Period { get; set; }
    public PropertyCodes PropertyCode { get; set; }
    public DateTime TimeStart { get; set; }
    public TimeSpan Duration { get; set; }
    public double PropertyDoubleValue { get; set; }
    public int PropertyIntValue { get; set; }
    public DateTime TimeUntil
    {
        get
        {
            // An end falling exactly on midnight is pulled back one second so it stays on the
            // earlier day. For example, a start of 22:00 with 2 hours gives 00:00 the next day,
            // which is reported as 23:59:59 of the start day.
            DateTime result = TimeStart.Add(Duration);
            if (result.TimeOfDay == new TimeSpan(0, 0, 0))
                result = result.Subtract(new TimeSpan(0, 0, 1));
            return result;
        }
    }
    public static int BinaryRecordSize => 36;
    public static WorkdayOrHoliday IsWorkday;
    public static SpeedtrapScheduleItem CreateFromString(string text)
    {
        if (string.IsNullOrEmpty(text))
            return null;

        char[] delimiter = [';'];

        string[] parts = text.Split(delimiter);

        // Exactly five fields are required, so a trailing semicolon yields six fields and rejects
        // the line.
        if (parts.Length != 5)
            return null;

        DateTime timeStart;
        TimeSpan timeDuration;
        double propertyDoubleValue;
        int propertyIntValue;
        Periods period;
        IFormatProvider numFormat, timeFormat;
        PropertyCodes prop;

        string k;

        propertyDoubleValue = 0;
        propertyIntValue = 0;

        k = parts[0].Trim().ToLower();

        Periods p = k switch
        {
            "daily" => Periods.Daily,
            "weekly" => Periods.Weekly,
            "workdays" => Periods.Workdays,
            "holidays" => Periods.Holidays,
            _ => Periods.None,
        };
        period = p;

        // Fresh NumberFormatInfo and DateTimeFormatInfo instances are culture-independent, so the
        // time and hours fields parse the same under any current culture.
        numFormat = new NumberFormatInfo();
        timeFormat = new DateTimeFormatInfo();

        //date
        try
        {
            timeStart = Convert.ToDateTime(parts[1], timeFormat);
            // The duration field counts whole hours, so "3" becomes 3:00:00, while "1.5" throws
            // and the line yields null.
            timeDuration = new TimeSpan(0, Convert.ToInt32(parts[2], numFormat), 0, 0);

        }
        catch
        {
            return null;
        }

        //property

        k = parts[3].Trim().ToLower();

        PropertyCodes p2 = k switch
        {
            "active" => PropertyCodes.Activity,
            "speedlimit" => PropertyCodes.SpeedLimit,
            _ => PropertyCodes.None,
        };
        prop = p2;


        //value
        parts[4] = parts[4].Trim();

        switch(prop)
        {
            case PropertyCodes.Activity:
                // After trimming, any value other than exactly "0" or "false" counts as active and
                // is stored as 1.
                if (parts[4] != "0" && parts[4] != "false")
                    propertyIntValue = 1;
                break;
            case PropertyCodes.SpeedLimit:
                try
                {
                    // The speed limit must be an integer; it is stored as a double, and negative
                    // values are clamped to 0 below.
                    propertyDoubleValue = Convert.ToInt32(parts[4]);
                }
                catch
                {
                    return null;
                }
                if (propertyDoubleValue < 0)
                    propertyDoubleValue = 0;
                break;
        }

        // Unknown keywords are rejected only here, after the value has already been parsed.
        if (period == Periods.None || prop == PropertyCodes.None)
            return null;

        return new SpeedtrapScheduleItem()
        {
            Period = period,
            PropertyCode = prop,
            TimeStart = timeStart,
            Duration = timeDuration,
            PropertyDoubleValue = propertyDoubleValue,
            PropertyIntValue = propertyIntValue
        };
    }
}
