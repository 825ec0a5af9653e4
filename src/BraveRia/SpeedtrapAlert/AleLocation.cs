/*
 * Holds one position fix along with the values derived for it: speed, heading, accuracy and filter
 * data. The MeasuredSpeed and Heading setters also raise HasSpeed and HasHeading. The constructors
 * write the backing fields directly, so those flags start false for a new fix and are copied from
 * the source in the copy constructor. Validity is decided once, at construction, from the provider
 * type and the accuracy.
 */
namespace BraveRia.SpeedtrapAlert;

using BraveRia.Spherical;

public class AleLocation : Cartesian
{
    /// <summary>
    /// Tolerance used to decide whether a double is effectively zero or one.
    /// </summary>
    protected const double EPSILON = 1E-10;

    public const double GOOD_GPS_ACCURACY = 15;

    public const double UNACCEPTABLE_GPS_ACCURACY = 100;

    public double Altitude { get; set; }

    public double Accuracy { get; set; }

    public double DilutionOfPrecision { get; set; }

    public DateTime Timestamp { get; set; }

    public DateTime LocalTimestamp { get; set; }

    public LocationProviderType LocationProvider { get; set; }


    protected double _MeasuredSpeed;
    public double MeasuredSpeed
    {
        get
        {
            return _MeasuredSpeed;
        }
        set
        {
            _MeasuredSpeed = value;
            HasSpeed = true;
        }
    }

    /// <summary>
    /// A negative value means no proposed heading is set. BearingDegrees then falls back to
    /// _Heading.
    /// </summary>
    protected double _ProposedHeading = -1;
    protected double _Heading;
    public double Heading
    {
        get
        {
            return _Heading;
        }
        set
        {
            _Heading = value;
            HasHeading = true;
        }
    }

    /// <summary>
    /// Converts from radians to degrees and prefers the proposed heading when it is non-negative.
    /// For example, a heading of π/2 with no proposal gives 90.
    /// </summary>
    public float BearingDegrees
    {
        get { return (float)((_ProposedHeading < 0 ? _Heading : _ProposedHeading) * 180 / Math.PI); }
    }

    public double ProposedHeading
    {
        get
        {
            return _ProposedHeading;
        }
        set
        {
            _ProposedHeading = value;
        }
    }

    public double KalmanSpeed { get; set; }
    public double Distance { get; set; }
    public double TimeInterval { get; set; }
    public KalmanData Kalman { get; set; }

    public bool IgnorePosition { get; set; }

    public bool IsValidPosition { get; protected set; }

    public bool HasSpeed { get; protected set; }

    public bool HasHeading { get; protected set; }

    /// <summary>
    /// The constructor sets DilutionOfPrecision to -1, so a new fix with accuracy under 15 counts
    /// as good until a real DOP value is assigned.
    /// </summary>
    public bool IsGoodPosition
    {
        get
        {
            return Accuracy < GOOD_GPS_ACCURACY && DilutionOfPrecision < 2;
        }
    }

    public bool SpeedCorrection
    {
        // True when the filter's H coefficient differs from 1 by more than EPSILON.
        get { return Math.Abs(Kalman.H - 1) > EPSILON; }
    }

    public double DistanceFromSpeed
    {
        get
        {
            // Returns 0 when TimeInterval is within EPSILON of zero, so the division never runs on
            // a zero interval.
            if (!(Math.Abs(TimeInterval) < EPSILON))
                return Math.Abs(KalmanSpeed / (3.6 * TimeInterval));
            else
                return 0;
        }
    }

    public double AllowedDeviation
    {
        get
        {
            // Allowed deviation is 10 for fixes better than GOOD_GPS_ACCURACY and 20 otherwise.
            return Accuracy < GOOD_GPS_ACCURACY ? 10 : 20;
        }
    }

    public AleLocation(double latitude, double longitude, double accuracy, LocationProviderType locProviderType) :
        base(latitude, longitude, true)
    {
        Altitude = 0;
        Accuracy = accuracy;
        DilutionOfPrecision = -1;
        Timestamp = DateTime.MinValue;
        LocationProvider = locProviderType;
        _MeasuredSpeed = 0;
        _Heading = 0;
        KalmanSpeed = 0;
        Distance = 0;
        TimeInterval = 1;
        IgnorePosition = false;
        HasSpeed = false;
        HasHeading = false;
        Kalman = new KalmanData();
        // Only satellite fixes with accuracy below 100 are marked valid. Network or other
        // providers are never valid here, whatever their accuracy.
        IsValidPosition = locProviderType == LocationProviderType.Satellite && accuracy < UNACCEPTABLE_GPS_ACCURACY;
    }

    public AleLocation(AleLocation location) :
        base(location)
    {
        // When the source is null, the field copy is skipped and every property keeps its default
        // value.
        if (location != null)
        {
            Altitude = location.Altitude;
            Accuracy = location.Accuracy;
            DilutionOfPrecision = location.DilutionOfPrecision;
            Timestamp = location.Timestamp;
            LocalTimestamp = location.LocalTimestamp;
            LocationProvider = location.LocationProvider;
            // The backing fields are assigned rather than the properties, so HasSpeed and
            // HasHeading come from the source and are not forced to true.
            _MeasuredSpeed = location.MeasuredSpeed;
            _Heading = location.Heading;
            _ProposedHeading = location.ProposedHeading;
            Distance = location.Distance;
            TimeInterval = location.TimeInterval;
            KalmanSpeed = location.KalmanSpeed;
            Kalman = location.Kalman;
            IgnorePosition = location.IgnorePosition;
            IsValidPosition = location.IsValidPosition;
            HasSpeed = location.HasSpeed;
            HasHeading = location.HasHeading;
        }
    }

}
