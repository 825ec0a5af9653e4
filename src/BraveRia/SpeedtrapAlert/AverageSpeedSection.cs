/*
 * Tracks progress through an average-speed control section. Reset marks the entry time and
 * starting speed, Update adds the distance travelled and recomputes the running average, and
 * SafeSpeed tells how fast the rest of the section may be driven. Distances are in metres and
 * speeds in km/h, converted with the factor 3.6.
 */
using BraveRia.Spherical;

namespace BraveRia.SpeedtrapAlert;

public class AverageSpeedSection
{
    public string Id { get; set; }

    public DateTime TimeStart { get; set; }
    public double TotalDistance { get; set; }
    public double DistanceCovered { get; set; }
    public double AverageSpeed { get; set; }

    protected double _AverageSpeedPrecise;
    /// <summary>
    /// Set to 1, -1 or 0 by Update, depending on whether the new average is above, below or equal
    /// to the previous one.
    /// </summary>
    public int IsGrowing { get; protected set; }

    public IList<CartesianValue> Path { get; set; }
    public int PathNode { get; set; }

    public double Update(double distanceIncrement, DateTime timestamp)
    {
        DistanceCovered += distanceIncrement;
        // Average over the whole elapsed time since TimeStart: for example, 1000 m in 40 s gives
        // 3.6 * 1000 / 40 = 90 km/h.
        double _Speed = 3.6 * DistanceCovered / timestamp.Subtract(TimeStart).TotalSeconds;
        // Averages under 0.5 km/h are treated as standstill.
        if (_Speed < 0.5)
            _Speed = 0;
        if (_Speed > _AverageSpeedPrecise)
            IsGrowing = 1;
        else if (_Speed < _AverageSpeedPrecise)
            IsGrowing = -1;
        else
            IsGrowing = 0;
        _AverageSpeedPrecise = _Speed;
        AverageSpeed = _Speed;
        return _Speed;
    }

    public void Reset(AleLocation location)
    {
        TimeStart = location.Timestamp;
        DistanceCovered = 0;
        AverageSpeed = location.KalmanSpeed;
        _AverageSpeedPrecise = AverageSpeed;
        IsGrowing = 0;
    }

    public void Reset(DateTime timeStart, double speed)
    {
        TimeStart = timeStart;
        DistanceCovered = 0;
        AverageSpeed = speed;
        _AverageSpeedPrecise = AverageSpeed;
        IsGrowing = 0;
    }

    public double SafeSpeed(double limit, DateTime now)
    {
        double res;
        if (TotalDistance > 0)
        {
            // Seconds still left before the section's allowed time runs out. The allowed time is
            // 3.6 * TotalDistance / limit, so 3000 m at a limit of 90 allows 120 s.
            var timeout = 3.6 * TotalDistance / limit - now.Subtract(TimeStart).TotalSeconds;
            // Continuing the example, 60 s elapsed and 1000 m covered leave 2000 m for 60 s,
            // giving 120 km/h. Once the allowed time has passed, any speed keeps the average under
            // the limit, so the result is infinite.
            res = timeout <= 0 ? double.PositiveInfinity : 3.6 * (TotalDistance - DistanceCovered) / timeout;
            // Results above 300 km/h are reported as unlimited.
            if (res > 300)
                res = double.PositiveInfinity;
        }
        else
            res = double.NegativeInfinity;
        return Math.Floor(res);
    }
}
