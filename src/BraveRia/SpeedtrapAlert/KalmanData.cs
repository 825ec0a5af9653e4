using System.Linq;

namespace BraveRia.SpeedtrapAlert;

/// <summary>
/// This is a generic Kalman filter implementation.
/// </summary>
/// <remarks>https://en.wikipedia.org/wiki/File:Basic_concept_of_Kalman_filtering.svg</remarks>
public struct KalmanData
{
    /// <summary>
    /// Covariance at k step.
    /// </summary>
    public double P0 { get; set; }

    /// <summary>
    /// Covariance at k+1 step
    /// </summary>
    public double Covariance { get; set; }

    /// <summary>
    /// Value at k step.
    /// </summary>
    public double X0 { get; set; }

    /// <summary>
    /// Kalman factor.
    /// </summary>
    public double K { get; set; }

    /// <summary>
    /// Process noise covariance. High value gives the better estimate when data changes rapidly, but filtering will be worse when data is stable for a long time.
    /// </summary>
    public double Q { get; set; }

    /// <summary>
    /// Measurement noise covariance. Large R means the filter is giving the measurements less weight.
    /// </summary>
    public double R { get; set; }

    /// <summary>
    /// F and H are read only by the constructor. Changing them, Q or R afterwards does not
    /// recompute P0, K or Covariance.
    /// </summary>
    public double F { get; set; }

    public double H { get; set; }

    /// <summary>
    /// Computes one step's prediction and gain. The next step builds a new instance from this
    /// Covariance and the returned value. With covariance 1 and defaults, P0 is 2 and K is 2/3, so
    /// previous 10 and measured 13 give 12. A default instance has K and X0 of 0 and always returns
    /// 0.
    /// </summary>
    public KalmanData(double prevCovariance, double prevValue, double q = 1, double r = 1, double f = 1, double h = 1)
    {
        // q - a process noise covariance matrix. High value gives the better estimate when data changes rapidly, but filtering will be worse when data is stable for a long time.
        // r - this is the measurement noise - the variance of a measured signal. Large R means the filter is giving the measurements less weight.
        // f – state transition model - how the state moves from k-1 to k. If there’s no effect from outside the system, it may just equal to 1.
        // h – observation model – projects the state into the measurement space, usually linear and equal to 1 – i.e. a number.
        Q = q;
        R = r;
        F = f;
        H = h;

        P0 = F * F * prevCovariance + Q;
        // With H 1 and R 0, K is 1 and the measurement is returned unchanged. A zero denominator
        // gives NaN or infinity, not an exception.
        K = H * P0 / (H * H * P0 + R);
        Covariance = (1 - K * H) * P0;
        X0 = prevValue * F;

        // (1-K*H) – basically, the closer to 1 is K*H – the closer is new value (X) to X0 (Xprev*f). Respectively, it means, if K*H == 1, X == X0.
        // K*H == 1 if we have perfect measurements and no external or process factors; in this case we’ll set R==0 (or really small number).
    }

    public double NewValue(double measuredValue)
    {
        return X0 + K * (measuredValue - H * X0);
    }

    public double NewValue(double measuredValue, double betterValue)
    {
        // A betterValue of zero or more is returned as is, bypassing the filter. A negative one
        // means the measurement is filtered.
        return betterValue >= 0 ? betterValue : X0 + K * (measuredValue - H * X0);
    }
}
