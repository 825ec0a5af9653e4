/*
 * Computes the speed margin allowed over a limit. Up to Margin2Threshold the margin is a fixed
 * amount plus a percentage. Above it only Margin2AsPercent applies. AppliesTo limits which kinds
 * of check the margin is used for.
 */
namespace BraveRia.SpeedtrapAlert;

public class Tolerance
{
    public double Margin1AsSpeed { get; set; }
    public double Margin1AsPercent { get; set; }
    public double Margin2AsPercent { get; set; }
    public double Margin2Threshold { get; set; }
    public Usage AppliesTo { get; set; }

    const double KMH_TO_MPH = 0.621371192237334;

    public enum Usage
    {
        OnlyRoadLimits = 0x00,
        Radars = 0x01,
        AvgSpeedCheck = 0x02,
        Everything = 0x03,
    }

    public double GetMetricValue(double speed, Usage usage)
    {
        // A usage of zero always gets a margin. Other usages need a bit shared with AppliesTo. For
        // example, with fixed 3, 5 % and threshold 100, a speed of 80 gets 3 + 4 = 7.
        return usage == 0 || (usage & AppliesTo) != 0 ?
            speed > Margin2Threshold ? speed * Margin2AsPercent : Margin1AsSpeed + speed * Margin1AsPercent :
            0.0;
    }

    public double GetValue(double speed, Usage usage, UnitsType units)
    {
        // Imperial speeds are turned into km/h, the margin is computed in metric, and the result
        // is converted back.
        double res = GetMetricValue(units == UnitsType.Metric ? speed : speed / KMH_TO_MPH, usage);
        return units == UnitsType.Metric ? res : res * KMH_TO_MPH;
    }
}
