using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using BraveRia.Mvvm;
using BraveRia.Spherical;
using BraveRia.AleStats;

namespace BraveRia.SpeedtrapAlert.LocationTracking
{
    /// <summary>
    /// The base class extended by the classes collecting and processing location data thus encapsulating a moving object's dynamic state.
    /// </summary>
    public abstract class TrackingSystemBase : ModelDataContext
    {
        protected const double EPSILON = 2.220446049250313E-16;
        protected const double UNIFORM_SPEED_SLOPE = 1.25;  //resulting from numerical differentiation of the real data (see also TIMEINTERVAL_DEVIATION)
        public const double TIMEINTERVAL_DEVIATION = 0.1;   //10% of regular GPS query interval

        public const double ZERO_SPEED = 1d;
        public const double LOW_SPEED = 5d;
        public const double MEDIUM_SPEED = 40d;
        public const double HIGH_SPEED = 60d;
        public const double HIGHWAY_SPEED = 80d;

        public const double CAR_TURNING_RADIUS = 5d;
        public const double CAR_TURNING_RADIUS_STRICT = 6d;
        public const double MASS_UNIT = 1d;
        public const double GRAVITY = 9.81;

        public const double DYNAMIC_DATA_DISTANCE_RELOAD = 2000;    //meters
        public const double HISTORY_LOCATIONS_INTERVAL = 25;    //meters
        public const double STRAIGHT_LINE_DEVIATION = 15;    //meters

        public const int HISTORY_LOCATIONS_MAX_LENGTH = 24;
        public const int LOCATIONS_MAX_LIST_LENGTH = 50;
        public const int LOCATIONS_MIN_REQUIRED = 5;
        public const int LOCATIONS_MAX_REQUIRED = 10;
        public const int LOCATIONS_SHORT_INTERVAL = 3;

        public const double KPH_TO_MPH = 0.621427;

        public string Id { get; protected set; } = "#Tracking_System#";

        /// <summary>
        /// Occurs after new location is received and processed.
        /// </summary>
        public event EventHandler<AleLocation>? NewLocationReceived;

        /// <summary>
        /// Calculated speed (KPH by default).
        /// </summary>
        public double Speed { get; protected set; }
        /// <summary>
        /// Calculated heading.
        /// </summary>
        public double Heading { get; protected set; }
        /// <summary>
        /// Average heading.
        /// </summary>
        public double AverageHeading { get; protected set; }
        /// <summary>
        /// Number of heading correction phases.
        /// </summary>
        public int HeadingCorrection { get; set; }
        /// <summary>
        /// Number of locations processed so far (-1 means none)
        /// </summary>
        public int ValidLocationsNumber { get; set; }
        /// <summary>
        /// Indicates if NoGPSSignal received from LocationManager
        /// </summary>
        public bool NoGPSSignal { get; set; }
        /// <summary>
        /// Indicates if LocationProviderDisabled received from LocationManager
        /// </summary>
        public bool LocationProviderDisabled { get; set; }
        /// <summary>
        /// If failed to load current dynamic data
        /// </summary>
        public bool DynamicDataFail { get; set; }
        /// <summary>
        /// Number of valid events from the geolocator (another class in the aggregation).
        /// </summary>
        public int GeolocatorEventsCount { get; set; }
        //The list of last points refreshing (higher frequency than every second)
        protected List<AleLocation> _Locations = new(LOCATIONS_MAX_LIST_LENGTH);
        //The list of points reflecting the current motion path (won't update till there's no significant movements nearby)
        protected List<AleLocation> _LocationsHistory = new(HISTORY_LOCATIONS_MAX_LENGTH);
        /// <summary>
        /// All valid locations from tracking start till the moment.
        /// Use this list as a @readonly one e.g. for serialization purposes.
        /// </summary>
        public List<AleLocation> Locations { get { return _Locations; } }
        /// <summary>
        /// Geolocator's trigger period in seconds.
        /// </summary>
        public double GeolocatorPolling { get; set; }
        /// <summary>
        /// Current tracking session's start time.
        /// </summary>
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Overall path distance from the tracking session start.
        /// </summary>
        public double TotalDistanceFromStart { get; protected set; }

        //used in dynamic data loading
        public double DistanceFromDynamicDataLoad = -1;
        public DateTime TimeOfDynamicDataLoad = DateTime.MinValue;
        //dynamic data loading state (1 - ready, 2 - loading)
        public int LoadDynamicDataStatus;

        //current date's sunrise& sunset pair
        public DateTime Sunrise { get; protected set; } = DateTime.MinValue;
        public DateTime Sunset { get; protected set; } = DateTime.MaxValue;
        //calculated day state (light or dark)
        public bool DayTime { get; protected set; } = true;
        //end of day/start of day light correction
        public bool IncreasedDayTime { get; protected set; } = true;
        /// <summary>
        /// If heading validation uses strict nominals or relaxed ones.
        /// </summary>
        public bool StrictHeadingCorrection { get; set; } = true;
        /// <summary>
        /// The most recent location (it can differ from the last calculated valid one).
        /// </summary>
        public AleLocation? LastAcquiredLocation { get; set; }
        /// <summary>
        /// The most recent valid location (same as <see cref="LastGPSLocation"/>).
        /// </summary>
        public AleLocation? LastValidGPSLocation { get; protected set; }
        /// <summary>
        /// The first one in a session.
        /// </summary>
        public AleLocation? FirstGPSLocation { get; protected set; }
        /// <summary>
        /// The last state of the moving object (same as <see cref="LastValidGPSLocation"/>).
        /// </summary>
        public AleLocation? LastGPSLocation
        {
            get { return _LastGPSLocation; }
            set
            {
                // This setter dereferences value without a check. Assigning null throws, so
                // ResetState clears the backing field _LastGPSLocation directly instead.
                _LastGPSLocation = value;
                //it may be null only at the moment of investingating a new location
                if (!_LastGPSLocation.IgnorePosition)
                    LastValidGPSLocation = _LastGPSLocation;

                //filling locations list
                if (_Locations.Count >= LOCATIONS_MAX_LIST_LENGTH)
                    _Locations.RemoveRange(0, _Locations.Count - LOCATIONS_MAX_REQUIRED);
                // Every fix passed here goes into _Locations, including those flagged
                // IgnorePosition. Only LastValidGPSLocation skips the ignored ones.
                _Locations.Add(value);

            }
        }
        protected AleLocation? _LastGPSLocation;
        /// <summary>
        /// The first location in the history of the path.
        /// </summary>
        public AleLocation? FirstInLocationHistory => _LocationsHistory.Count == 0 ? null : _LocationsHistory[0];
        /// <summary>
        /// The average speed from the beginning of the session (in KPH)
        /// </summary>
        public double AverageGlobal
        {
            get
            {
                var section = AverageSpeedSections.FirstOrDefault(a => a.Id == Id);
                return section == null ? 0 : section.AverageSpeed;
            }
        }
        /// <summary>
        /// The list of average speed measurements.
        /// </summary>
        public List<AverageSpeedSection> AverageSpeedSections { get; protected set; } = new List<AverageSpeedSection>();

        public TrackingSystemBase()
        {
            HeadingCorrection = 0;
            ValidLocationsNumber = -1;
            GeolocatorEventsCount = 0;
            GeolocatorPolling = 1;
            LocationProviderDisabled = false;
            NoGPSSignal = true;
            DynamicDataFail = false;

            StartTime = DateTime.UtcNow;
        }

        #region Helper Functions
        /// <summary>
        /// Adds <paramref name="value"/> to the value of <paramref name="location1"/> in a thread-safe way.
        /// </summary>
        /// <param name="location1">The variable to be incremented</param>
        /// <param name="value">The increment magnitude</param>
        /// <returns>New incremented value</returns>
        public static double InterlockedAddDouble(ref double location1, double value)
        {
            // The first guess of 0 only costs one extra round when the field holds something else.
            // The second pass then works from the value actually read.
            double newCurrentValue = 0;
            while (true)
            {
                double currentValue = newCurrentValue;
                double newValue = currentValue + value;
                // CompareExchange writes newValue only while location1 still holds currentValue,
                // and it always returns what it found there. On a miss, that returned value
                // becomes the next guess, so the loop retries until no other thread has changed
                // the field in between.
                newCurrentValue = Interlocked.CompareExchange(ref location1, newValue, currentValue);
                // Comparing doubles with == is what CompareExchange needs here: the guess has to
                // match the stored bits exactly, not approximately.
                if (newCurrentValue == currentValue)
                    return newValue;
            }
        }

        /// <summary>
        /// Calculates number of locations to skip in <see cref="_Locations"/>
        /// </summary>
        /// <param name="required">The required remaining number</param>
        protected int ToSkipToRequiredLocations(int required = LOCATIONS_MIN_REQUIRED)
        {
            // A zero or negative request falls back to 5 rather than skipping the whole list.
            if (required <= 0)
                required = LOCATIONS_MIN_REQUIRED;

            // This returns how many leading items to Skip so that at most `required` remain. With
            // 12 stored and required 5 it gives 7; with 3 stored it gives 0, and the whole list is
            // used.
            return _Locations.Count <= required ? 0 : _Locations.Count - required;
        }
        /// <summary>
        /// Calculate average speed basing on Distance and TimeInterval properties
        /// </summary>
        /// <param name="distance">Travelled distance, meters.</param>
        /// <param name="interval">Time interval, seconds</param>
        /// <param name="pollingTime">Planned time interval between points</param>
        /// <returns>Average Speed in KPH</returns>
        protected double AverageSpeedForInvalidPoints(double distance, double interval, double pollingTime)
        {
            double resultDist = distance, resultInt = interval;
            //the preceding points deviating from the planned interval are added up as well
            for (int i = _Locations.Count - 1; i >= 0 && Math.Abs(_Locations[i].TimeInterval - pollingTime) >= pollingTime * TIMEINTERVAL_DEVIATION; i--)
            {
                resultDist += _Locations[i].Distance;
                resultInt += _Locations[i].TimeInterval;
            }

            // The factor 3.6 turns m/s into km/h. For example, 30 m over 1.5 s gives 72 km/h. The
            // interval passed in is expected to be non-zero, since the sum is divided by it.
            return resultDist * 3.6 / resultInt;
        }
        /// <summary>
        /// Falls back on possible speed in sudden increase cases where euristic rules take into effect.
        /// If the speed is considered not appropriate for heading corrections by some euristic rules takes the previous one.
        /// </summary>
        /// <param name="newLocation">The pending location</param>
        /// <returns>The corrected speed (-1 if no change needed).</returns>
        protected double EvaluateBetterSpeed(AleLocation newLocation)
        {
            double newSpeed = -1;
            //Judging a new location significance and deciding on speed trustworthiness
            if (newLocation.MeasuredSpeed > 20d)
            {
                double speedChange;
                double relSpeedDiff = Math.Abs(speedChange = SpeedChange(newLocation.MeasuredSpeed, 0));

                // TIMEINTERVAL_DEVIATION (0.1) is reused here as a 10% relative speed threshold,
                // not as a time tolerance.
                if (relSpeedDiff > TIMEINTERVAL_DEVIATION)
                {
                    //median speed using more values
                    int ofs = ToSkipToRequiredLocations();
                    double xIncr = newLocation.Timestamp.Subtract(_Locations[ofs].Timestamp).TotalSeconds, yIncr;
                    double step = xIncr / 5d;
                    // The trend over the last 5 points is extrapolated to the new timestamp as
                    // slope * elapsed seconds + intercept. This gives the speed the recent history
                    // predicts for the new fix.
                    double speedTemp = _Locations.Skip(ofs).TrendLine(loc => loc.KalmanSpeed, out yIncr, step) * xIncr + yIncr, relDiff, measuredSpeedDiff;
                    if (speedTemp > 0)
                        relDiff = Math.Abs(newLocation.MeasuredSpeed - speedTemp) / speedTemp;
                    else
                        relDiff = 0;

                    //if it also differs from the new one to much then the situation is too break up to predict so it's better to use such speed
                    if (relDiff > TIMEINTERVAL_DEVIATION &&
                        (measuredSpeedDiff = relDiff + relSpeedDiff) > (Speed < HIGHWAY_SPEED ? 0.4d : 0.2d) &&
                        speedChange * SpeedChange(LastGPSLocation.KalmanSpeed, 1) < 0.04d && LastGPSLocation.KalmanSpeed > 0)
                    {
                        //using more values once again
                        ofs = ToSkipToRequiredLocations(LOCATIONS_SHORT_INTERVAL);
                        xIncr = newLocation.Timestamp.Subtract(_Locations[ofs].Timestamp).TotalSeconds;
                        // The step computed from the 5-point span is reused, but the extrapolation
                        // now uses only the last 3 points.
                        newSpeed = _Locations.Skip(ofs).TrendLine(loc => loc.KalmanSpeed, out yIncr, step) * xIncr + yIncr;

                        // An extrapolated trend can go negative while slowing down, so the result
                        // is clamped to zero.
                        if (newSpeed < 0)
                            newSpeed = 0;
                    }
                }
            }

            // -1 means keep the measured speed. Any value of 0 or more is the substitute.
            return newSpeed;
        }
        /// <summary>
        /// This returns the H factor for the speed Kalman filter. The default is 1, and it becomes
        /// measured / last filtered speed only when the new fix is judged a real speed change above
        /// 40 km/h.
        /// </summary>
        protected double EvaluateKalmanH(AleLocation newLocation)
        {
            double k = 1, measuredSpeedDiff;

            //Judging a new location significance and deciding on speed trustworthiness
            if (newLocation.MeasuredSpeed > MEDIUM_SPEED)
            {
                double speedChange;
                double relSpeedDiff = Math.Abs(speedChange = SpeedChange(newLocation.MeasuredSpeed, 0));

                if (relSpeedDiff > TIMEINTERVAL_DEVIATION)
                {
                    //medium speed using more values
                    int ofs = ToSkipToRequiredLocations(LOCATIONS_MIN_REQUIRED);
                    double yIncr;

                    // The trend is fitted on seconds since the oldest of the last 5 points against
                    // filtered speed. It is evaluated at the new fix's offset, so slope * t +
                    // intercept is the predicted speed.
                    double speedTemp = _Locations.Skip(ofs).TrendLine(
                        loc => new Tuple<double, double>(loc.Timestamp.Subtract(_Locations[ofs].Timestamp).TotalSeconds, loc.KalmanSpeed), out yIncr)
                        * newLocation.Timestamp.Subtract(_Locations[ofs].Timestamp).TotalSeconds
                        + yIncr;

                    double relDiff;

                    if (speedTemp > 0)
                        relDiff = Math.Abs(newLocation.MeasuredSpeed - speedTemp) / speedTemp;
                    else
                        relDiff = 0;

                    if (relDiff > TIMEINTERVAL_DEVIATION &&
                            (measuredSpeedDiff = relDiff + relSpeedDiff) > (Speed < HIGHWAY_SPEED ? 0.4d : 0.2d) &&
                            speedChange * SpeedChange(LastGPSLocation.MeasuredSpeed, 1) < 0.04d && //another criteria to take recent measured speed value
                            !_Locations.Skip(ToSkipToRequiredLocations(2)).All(loc => loc.SpeedCorrection) && //speed don't need corrections too much
                            LastGPSLocation.KalmanSpeed > 0)
                    {
                        //new significance factor (derived from H function)
                        k = newLocation.MeasuredSpeed / LastGPSLocation.KalmanSpeed;
                    }
                }
            }
            return k;
        }
        /// <summary>
        /// Calculating speed changes in comparison with any measured one
        /// </summary>
        /// <param name="speed">Speed in KPH</param>
        /// <param name="backOfs">Negative offset from the current value</param>
        /// <returns>Relative change (n/100%)</returns>
        protected double SpeedChange(double speed, int backOfs)
        {
            // This returns 1 (a full 100% change) when there is no reference point at the
            // requested offset.
            if (_Locations.Count == 0 || backOfs >= _Locations.Count)
                return 1;

            double speedt = _Locations[_Locations.Count - backOfs - 1].KalmanSpeed;
            // References below 1 km/h also return 1, so a near-zero divisor never inflates the
            // ratio. !(x < y) also lets NaN take the division branch.
            return !(speedt < ZERO_SPEED) ? (speed - speedt) / speedt : 1;
        }
        /// <summary>
        /// Evaluating a path movement to be straight one.
        /// </summary>
        /// <param name="location">New location to estimate (treating it's on a straight line).</param>
        /// <returns>Bearing to the new location from the straight line or -1 if path isn't straight.</returns>
        protected double TestStraightMovement(AleLocation location)
        {
            // The straight-line test needs the newest 8 history points, which are about 25 m apart
            // each, so roughly 175 m of path.
            if (_LocationsHistory.Count < 8)
                return -1;

            int ofsStart = _LocationsHistory.Count - 8, ofsEnd = ofsStart + 8 - 1;
            AleLocation locStart = _LocationsHistory[ofsStart], locEnd = _LocationsHistory[ofsEnd];

            double sectionDev, maxDeviation;
            int i;

            double maxDist = -1;

            for (i = ofsStart + 1; i < ofsEnd; i++)
            {
                sectionDev = _LocationsHistory[i].TestSection(locStart, locEnd);

                //point is close enough to the line and farther from its start than the previous one
                if (sectionDev >= 0 && sectionDev <= STRAIGHT_LINE_DEVIATION / 6.371e6 && (maxDeviation = _LocationsHistory[i].DistanceTo(locStart)) > maxDist)
                    maxDist = maxDeviation;
                else
                    return -1;
            }

            sectionDev = location.TestSection(locStart, locEnd);

            // The candidate fix's own AllowedDeviation is scaled the same way. If it fits, the
            // heading becomes the bearing from the line's start, not the noisy fix's bearing.
            if (Math.Abs(sectionDev) <= location.AllowedDeviation / 6.371e6)
                return locStart.BearingTo(location);
            else
                return -1;
        }
        /// <summary>
        /// Draws some data for next heading calculations and evaluate if heading is to correct basing on G-force and turning radius limitations.
        /// </summary>
        /// <param name="newHeading">New heading.</param>
        /// <param name="heading">Prior heading.</param>
        /// <param name="location">New location.</param>
        /// <param name="distance">Traversed distance in meters.</param>
        /// <param name="timeInterval">Time interval in seconds.</param>
        /// <param name="correction">New location.</param>
        /// <returns>The appropriate heading basing on new data and prior one.</returns>
        protected static double HeadingCorrectionByGForce(double newHeading, double heading, AleLocation location, double distance, double timeInterval, out int correction)
        {
            double h2 = 0d; //turning radius
            correction = 0;

            //filtering bad data situations first
            if (Math.Abs(distance) < EPSILON || timeInterval < EPSILON || (location.HasSpeed && location.MeasuredSpeed < 2.5))
                return heading;

            double dHeadings = Math.Abs(SphericalExtension.BearingsDiff(newHeading, heading, false));

            //answering about a reason of GPS error in strange conditions (for situations like path straight elongation)
            if (distance < location.Accuracy)
            {
                if (dHeadings > (location.Accuracy > STRAIGHT_LINE_DEVIATION ? Math.PI / 18 : Math.PI / 36))
                {
                    //only may decline the correction with that
                    correction = 3;
                    return heading;
                }
            }

            // speed is in m/s here, unlike the km/h MeasuredSpeed.
            double speed = distance / timeInterval;

            //obtuse angle
            if (dHeadings > Math.PI / 2)
            {
                // v²/g is the smallest turn radius at about 1 g of lateral acceleration, never
                // below the 5 m car limit. For example, at 20 m/s it is 400/9.81 ≈ 40.8 m.
                double h2minDist = speed * speed / GRAVITY;

                if (h2minDist < CAR_TURNING_RADIUS)
                    h2minDist = CAR_TURNING_RADIUS;

                // A reversal is only considered possible if the step covers at least two minimum
                // radii and took more than 2 s. Otherwise h2 = 0 forces correction 2.
                if (distance >= 2 * h2minDist && timeInterval > 2)
                {
                    double j, cosVal, sinVal;
                    // The angle is measured from the exact U-turn. A zero remainder is a clean
                    // reversal and is accepted as is.
                    dHeadings = Math.PI - dHeadings;

                    if (Math.Abs(dHeadings) < EPSILON)
                        return newHeading;

                    cosVal = Math.Cos(dHeadings);

                    j = Math.Sqrt(distance * distance / (cosVal * cosVal) + h2minDist * h2minDist);
                    sinVal = Math.Sin(dHeadings + Math.Asin(h2minDist / j));
                    h2 = h2minDist - distance * Math.Tan(dHeadings) + j * sinVal;

                    if (Math.Abs(h2) > EPSILON)
                        h2 = (j * j + distance * distance * Math.Tan(dHeadings) * Math.Tan(dHeadings) - h2minDist * h2minDist - 2 * j * distance * Math.Tan(dHeadings) * sinVal) / (2 * h2);
                    else //=>infinity
                        h2 = 10d;
                }
                else
                    h2 = 0;

                if (h2 < CAR_TURNING_RADIUS)
                    correction = 2;
            }
            else
            {
                //radius of the turn passing through both points
                double h1 = 0.5 * distance / Math.Sin(dHeadings);

                if (h1 < CAR_TURNING_RADIUS)
                    correction = 1;
                else if (0.6 < MASS_UNIT * speed * speed / h1 / GRAVITY)
                    correction = 3;
            }

            // Any positive correction keeps the prior heading. 0 (and -1 in the geometry version)
            // accepts the new one.
            return correction > 0 ? heading : newHeading;
        }
        /// <summary>
        /// Draws some data for next heading calculations and evaluate if heading is to correct basing on turning radius limitations and some euristic allowances.
        /// </summary>
        /// <param name="newHeading">New heading.</param>
        /// <param name="heading">Prior heading.</param>
        /// <param name="location">New location.</param>
        /// <param name="distance">Traversed distance in meters.</param>
        /// <param name="timeInterval">Time interval in seconds.</param>
        /// <param name="correction">New location.</param>
        /// <returns>The appropriate heading basing on new data and prior one.</returns>
        protected double HeadingCorrectionByGeometry(double newHeading, double heading, AleLocation location, double distance, double timeInterval, out int correction)
        {
            double h2 = 0d; //turning radius
            correction = 0;

            //filtering bad data situations first
            if (Math.Abs(distance) < EPSILON || timeInterval < EPSILON || (location.HasSpeed && location.MeasuredSpeed < 2.5))
                return heading;

            double dHeadings = Math.Abs(SphericalExtension.BearingsDiff(newHeading, heading, false));

            //ignoring the case with turn lower than 1 degree
            if (dHeadings < Math.PI / 180)
                return newHeading;

            //answering about a reason of GPS error in strange conditions (for situations like path straight elongation)
            if (distance < location.Accuracy)
            {
                if (dHeadings > (location.Accuracy > STRAIGHT_LINE_DEVIATION ? Math.PI / 18 : Math.PI / 36))
                {
                    //only may decline the correction with that
                    correction = 3;
                    return heading;
                }
            }

            double speed = distance / timeInterval;
            double h1 = speed * speed / GRAVITY;

            // StrictHeadingCorrection raises the minimum radius from 5 m to 6 m.
            double h2minDist = StrictHeadingCorrection ? CAR_TURNING_RADIUS_STRICT : CAR_TURNING_RADIUS;

            if (h1 < h2minDist)
                h1 = h2minDist;

            double newLocStraight;

            //acute angle
            if (dHeadings <= Math.PI / 2)
            {
                double cosVal = Math.Cos(dHeadings);

                // If the step is shorter than the chord a turn of radius h1+2 m would need for
                // this angle, the turn is too tight and is rejected.
                if (distance < 2.0 * (h1 + 2.0) * Math.Sin(dHeadings) / (1.0 + cosVal * cosVal))
                    correction = 1;
                else if (location.HasSpeed && location.MeasuredSpeed < MEDIUM_SPEED && dHeadings > Math.PI / 18)
                {
                    if ((newLocStraight = TestStraightMovement(location)) >= 0)
                    {
                        correction = -1;
                        newHeading = newLocStraight;
                    }
                }
            }
            else
            {
                //obtuse angle
                if (distance >= 2 * h1 && timeInterval > 2)
                {
                    double j, cosVal, sinVal;

                    dHeadings = Math.PI - dHeadings;

                    if (Math.Abs(dHeadings) < EPSILON)
                        return newHeading;

                    cosVal = Math.Cos(dHeadings);

                    j = Math.Sqrt(distance * distance / (cosVal * cosVal) + h1 * h1);
                    sinVal = Math.Sin(dHeadings + Math.Asin(h1 / j));
                    h2 = h1 - distance * Math.Tan(dHeadings) + j * sinVal;

                    if (Math.Abs(h2) > EPSILON)
                        h2 = (j * j + distance * distance * Math.Tan(dHeadings) * Math.Tan(dHeadings) - h1 * h1 - 2 * j * distance * Math.Tan(dHeadings) * sinVal) / (2 * h2);
                    else //=>infinity
                        h2 = 2 * h2minDist;
                }
                else
                    h2 = 0;

                if (h2 < h2minDist)
                    correction = 2;
            }

            return correction > 0 ? heading : newHeading;
        }
        #endregion

        /// <summary>
        /// Loads the data which can go stale with the time (sunrise & sunset)
        /// </summary>
        /// <param name="location">Location to take sunrise & sunset by</param>
        /// <param name="date">Moment to make calculations</param>
        /// <returns>Whether the day state has changed</returns>
        public bool GetSunriseSunset(ICartesian location, DateTimeOffset date)
        {
            (Sunrise, Sunset) = location.NearestSunriseSunset(date);
            var dt = date.DateTime;
            bool dayTimePrior = DayTime;
            // Both comparisons are strict, so the exact sunrise or sunset instant counts as night.
            DayTime = dt > Sunrise && dt < Sunset;
            if (Sunrise != DateTime.MaxValue && Sunrise != DateTime.MinValue)
            {
                // IncreasedDayTime widens daylight by one hour at each end. If the sunset comes
                // before the sunrise (a pair spanning midnight), the test becomes an OR across the
                // two ends.
                IncreasedDayTime = Sunset >= Sunrise ?
                    dt > Sunrise.AddHours(-1d) && dt < Sunset.AddHours(1d) : dt > Sunrise.AddHours(-1d) || dt < Sunset.AddHours(1d); ;
            }
            else
                IncreasedDayTime = DayTime;

            return dayTimePrior != DayTime; //if the returning "true", we must acquire also view models (if needed)
        }

        /// <summary>
        /// Clears the Global average speed measurements
        /// </summary>
        /// <param name="timeStart">The moment the session starts</param>
        public void ResetAverageGlobal(DateTime timeStart, double speed)
        {
            // The global average is only reset once a second valid fix exists, after the section
            // has been created and updated.
            if (ValidLocationsNumber > 1)
            {
                //global average data initialization
                var measurement = AverageSpeedSections.FirstOrDefault(a => a.Id == Id);
                measurement?.Reset(timeStart, speed);
            }
        }
        /// <summary>
        /// Resets the current state of the object. Most of the fields are recreated.
        /// </summary>
        public void ResetState()
        {
            if (_Locations != null)
                _Locations.Clear();
            else
                _Locations = new List<AleLocation>(LOCATIONS_MAX_LIST_LENGTH);

            if (_LocationsHistory != null)
                _LocationsHistory.Clear();
            else
                _LocationsHistory = new List<AleLocation>(HISTORY_LOCATIONS_MAX_LENGTH);

            if (AverageSpeedSections != null)
                AverageSpeedSections.Clear();
            else
                AverageSpeedSections = new List<AverageSpeedSection>();

            Speed = 0;
            Heading = 0;
            AverageHeading = 0;
            _LastGPSLocation = null;
            LastAcquiredLocation = null;
            LastValidGPSLocation = null;
            HeadingCorrection = 0;
            ValidLocationsNumber = -1;
            GeolocatorEventsCount = 0;
            NoGPSSignal = true;
            DistanceFromDynamicDataLoad = -1;
            TimeOfDynamicDataLoad = DateTime.MinValue;
            StartTime = DateTime.UtcNow;
            TotalDistanceFromStart = 0;
        }

        /// <summary>
        /// Loads the data which don't come with GPS.
        /// </summary>
        /// <param name="newLocation">Current location.</param>
        /// <returns>If data was updated</returns>
        protected virtual bool DynamicDataLoad(AleLocation newLocation) => true;

        /// <summary>
        /// Loads the data which don't come with GPS (also allows to load some default data if needed, when the distance is negative)
        /// </summary>
        /// <param name="location">Current location.</param>
        /// <param name="forceLoad">If heading / speed limits are to be forcibly initialized</param>
        public void LoadRealtimes(AleLocation location, bool forceLoad)
        {
            // This changes the status from 1 (ready) to 2 (loading) atomically. A concurrent call,
            // or any call while the status is not 1, does nothing, so loads never overlap.
            if (Interlocked.CompareExchange(ref LoadDynamicDataStatus, 2, 1) == 1)
            {
                DateTime cur = DateTime.UtcNow;
                // Data is reloaded on the first pass (negative distance), after 2 km of travel,
                // after 5 minutes, or when forced. A failed load leaves the counters as they are,
                // so the next fix retries.
                if ((DistanceFromDynamicDataLoad < 0 || DistanceFromDynamicDataLoad > DYNAMIC_DATA_DISTANCE_RELOAD || cur.Subtract(TimeOfDynamicDataLoad).TotalMinutes > 5) || forceLoad)
                {
                    if (DynamicDataLoad(location))
                    {
                        DistanceFromDynamicDataLoad = 0;
                        TimeOfDynamicDataLoad = cur;
                    }
                }

                // The ready state is restored whether or not the load ran or succeeded.
                LoadDynamicDataStatus = 1;
            }
        }
        /// <summary>
        /// Use this method to process every new location received. New location are expected firing from a <see cref="XAMPlugin"/> in a valid case.
        /// </summary>
        /// <param name="newLocation">Location object to compute basing on.</param>
        /// <returns>True if tracking had been started (first valid point was received), false otherwise (new tracking session starts).</returns>
        public bool NewLocation(AleLocation newLocation)
        {
            double heading;
            double timeInterval, distance;
            bool trackingStarted = true, viewSignificant = true;

            GeolocatorEventsCount++;
            HeadingCorrection = 0;

            _ = LastAcquiredLocation;
            LastAcquiredLocation = newLocation;
            NoGPSSignal = !newLocation.IsValidPosition;
            LocationProviderDisabled = false;

            // The first five events are accepted only if the position is good. After that, any
            // valid position counts.
            if (newLocation.IsValidPosition &&
                (GeolocatorEventsCount > LOCATIONS_MIN_REQUIRED || newLocation.IsGoodPosition))
            {
                int correction = 0;

                //initializing objects states
                if (ValidLocationsNumber > 0)
                {
                    AleLocation prevLocation = LastGPSLocation;

                    if (newLocation.HasHeading)
                    {
                        heading = newLocation.Heading;
                        distance = prevLocation.DistanceTo(newLocation);
                    }
                    else
                    {
                        heading = prevLocation.BearingTo(newLocation);
                        distance = prevLocation.DistanceTo(newLocation);
                    }

                    timeInterval = newLocation.Timestamp.Subtract(prevLocation.Timestamp).TotalSeconds;

                    if (newLocation.HasSpeed == false) //pre-calculation must take place if there's no a speed argument in the location
                    {
                        // For short polling periods, a fix that arrives off schedule has its speed
                        // averaged with the neighbouring off-schedule points. This avoids a spike
                        // from a short or long gap.
                        if (GeolocatorPolling <= 1 && Math.Abs(timeInterval - GeolocatorPolling) >= GeolocatorPolling * TIMEINTERVAL_DEVIATION)
                            newLocation.MeasuredSpeed = AverageSpeedForInvalidPoints(distance, timeInterval, GeolocatorPolling);
                        else
                            newLocation.MeasuredSpeed = distance * 3.6 / timeInterval;
                    }

                    newLocation.Distance = distance;
                    newLocation.TimeInterval = timeInterval;

                    //for stopping after the first point
                    if (ValidLocationsNumber == 1)
                    {
                        _Locations[0].Heading = heading;
                        _Locations[0].KalmanSpeed = newLocation.MeasuredSpeed;
                        _Locations[0].MeasuredSpeed = newLocation.MeasuredSpeed;

                        Speed = newLocation.MeasuredSpeed;
                        Heading = heading;
                    }

                    //the heading is checked against the last valid point
                    double correctionDistance = distance;

                    // If the previous fix was rejected, the heading is measured from the last
                    // accepted fix. This keeps one bad point from skewing the next.
                    if (prevLocation.IgnorePosition)
                    {
                        prevLocation = LastValidGPSLocation;
                        heading = prevLocation.BearingTo(newLocation);
                        correctionDistance = prevLocation.DistanceTo(newLocation);
                        timeInterval = newLocation.Timestamp.Subtract(prevLocation.Timestamp).TotalSeconds;
                    }

                    newLocation.Heading = HeadingCorrectionByGForce(heading, Heading, newLocation, correctionDistance, timeInterval, out correction);
                    newLocation.IgnorePosition = correction > 0;

                    // Below 5 km/h a rejected heading scales the speed by the cosine of the
                    // heading error. Remainders under 1 km/h, and all reversals (correction 2),
                    // are zeroed.
                    if (correction != 0 && newLocation.MeasuredSpeed < LOW_SPEED)
                    {
                        newLocation.MeasuredSpeed *= Math.Abs(Math.Cos(SphericalExtension.BearingsDiff(heading, newLocation.Heading, false)));
                        if (newLocation.MeasuredSpeed < ZERO_SPEED || correction == 2)
                            newLocation.MeasuredSpeed = 0;
                    }

                    // The filter's covariance continues from the previous fix. The current
                    // filtered Speed is the prior estimate.
                    newLocation.Kalman = new KalmanData(LastGPSLocation.Kalman.Covariance, Speed, 1, 1, 1, EvaluateKalmanH(newLocation));

                    if (!newLocation.HasSpeed)
                        newLocation.KalmanSpeed = newLocation.Kalman.NewValue(newLocation.MeasuredSpeed);
                    else
                        newLocation.KalmanSpeed = newLocation.MeasuredSpeed;

                    // A standing vehicle whose coordinates are unchanged within 1e-8 raises no
                    // event and no view update.
                    if (newLocation.KalmanSpeed < ZERO_SPEED && Math.Abs(newLocation.X - LastGPSLocation.X) < 1e-8 && 
                        Math.Abs(newLocation.Y - LastGPSLocation.Y) < 1e-8 && Math.Abs(newLocation.Z - LastGPSLocation.Z) < 1e-8)
                        viewSignificant = false;

                    // This must come before the AverageHeading line below, because the new point
                    // has to be in _Locations before the average is taken.
                    LastGPSLocation = newLocation;
                    //corrections resulting in 0
                    Speed = newLocation.KalmanSpeed;

                    Heading = newLocation.Heading;

                    // The headings are averaged cyclically over 0 to 2π, so 350° and 10° average
                    // to 0°, not 180°.
                    AverageHeading = _Locations.Skip(ToSkipToRequiredLocations()).Select(l => l.Heading).AverageCyclic(0, 2 * Math.PI);

                    HeadingCorrection = correction;
                    
                    //initialization of majority of the values determining current statistics
                    InterlockedAddDouble(ref DistanceFromDynamicDataLoad, distance);

                    foreach (var a in AverageSpeedSections)
                        a.Update(distance, newLocation.Timestamp);

                    TotalDistanceFromStart += distance;

                    // Only accepted fixes enter the path history, and only once at least 25 m from
                    // the last stored point. The oldest point drops off after 24.
                    if (correction <= 0)
                    {
                        //filling history of locations
                        int hloc_count = _LocationsHistory.Count;
                        if (hloc_count == 0)
                            _LocationsHistory.Add(newLocation);
                        else if (_LocationsHistory[hloc_count - 1].DistanceTo(newLocation) >= HISTORY_LOCATIONS_INTERVAL)
                        {
                            if (hloc_count >= HISTORY_LOCATIONS_MAX_LENGTH)
                                _LocationsHistory.RemoveAt(0);

                            _LocationsHistory.Add(newLocation);
                        }
                    }

                    ValidLocationsNumber++;
                }
                else
                {
                    // The first valid fix starts the filter with covariance 0.1 and unit model
                    // terms.
                    newLocation.Kalman = new KalmanData
                    {
                        Covariance = TIMEINTERVAL_DEVIATION,
                        Q = 1,
                        R = 1,
                        F = 1,
                        H = 1
                    };

                    LastGPSLocation = newLocation;
                    FirstGPSLocation = newLocation;

                    ValidLocationsNumber = 1;

                    AverageSpeedSections.Add(new()
                    {
                        Id = Id,
                        AverageSpeed = 0,
                        DistanceCovered = 0,
                        TimeStart = newLocation.Timestamp
                    });
                }
            }
            else
            {
                //at start the timestamp should be reset
                newLocation.Timestamp = DateTime.UtcNow;

                if (ValidLocationsNumber < 0)
                    ValidLocationsNumber = 0;

                trackingStarted = false;
            }

            //after all the refreshing may take place
            LoadRealtimes(newLocation, false);

            if (viewSignificant)
            {
                RaiseNewLocationReceivedEvent(newLocation);
                UpdateViewModels(1, null);
            }

            return trackingStarted;
        }

        /// <summary>
        /// Evaluates estimated time to the given point on the pathway.
        /// </summary>
        /// <param name="point">Destination point</param>
        /// <returns>The estimated time of reach</returns>
        public TimeSpan EstimatedTimeTo(ICartesian? point)
        {
            var locationsPath = _LocationsHistory;

            if (point == null || locationsPath.Count < 2)
                return TimeSpan.FromTicks(-1);

            //is the point behind us?
            double ptDist = point.DistanceTo(locationsPath[locationsPath.Count - 1], 6.371e6);
            if (ptDist > point.DistanceTo(locationsPath[locationsPath.Count - 2], 6.371e6))
                return TimeSpan.FromTicks(-1);

            double distTo = 0, timeTo = 0;
            for (int i = 1; i < locationsPath.Count; i++)
            {
                distTo += locationsPath[i].DistanceTo(locationsPath[i - 1], 6.371e6);
                timeTo += locationsPath[i].LocalTimestamp.Subtract(locationsPath[i - 1].LocalTimestamp).TotalSeconds;
            }

            // The stretch from the last history point to the current fix is added, so the average
            // speed runs up to now. For example, 200 m in 10 s gives 20 m/s, and a point 500 m
            // ahead gives 25 s.
            distTo += LastGPSLocation.DistanceTo(locationsPath[locationsPath.Count - 1], 6.371e6);
            timeTo += LastGPSLocation.LocalTimestamp.Subtract(locationsPath[locationsPath.Count - 1].LocalTimestamp).TotalSeconds;

            if (timeTo < EPSILON || distTo < EPSILON)
                return TimeSpan.FromTicks(-1);

            double av = distTo / timeTo;
            double estTime = ptDist / av;

            // Results too large for a TimeSpan return -1 ticks, the same "unknown" value used
            // above.
            return TimeSpan.MaxValue.TotalSeconds <= estTime ? TimeSpan.FromTicks(-1) : TimeSpan.FromSeconds(estTime);
        }
        protected void RaiseNewLocationReceivedEvent(AleLocation location)
        {
            NewLocationReceived?.Invoke(this, location);
        }
    }
}
