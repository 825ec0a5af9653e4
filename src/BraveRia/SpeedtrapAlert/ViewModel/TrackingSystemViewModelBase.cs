/*
 * Holds location readings for display, each kept both as a raw double and as a formatted string in
 * the user's units. Each numeric setter passes the new and previous values to a Format helper,
 * which rewrites the string by ref and reports whether the shown text changed. The setter then
 * stores the raw value and raises property-changed notifications only on such a change. The
 * geolocation helpers blank their string to null while the geolocator has reported nothing or the
 * provider is disabled, and altitude, speed and heading also need a satellite provider with a
 * signal. RefreshFormattedValues rebuilds the strings after units or signal state change, and
 * ChangeUnits pairs that rebuild with notifications.
 */
using System;
using BraveRia.Mvvm;

namespace BraveRia.SpeedtrapAlert.ViewModel
    {
    public class TrackingSystemViewModelBase : ViewModelBase, ITrackingSystemProperties
        {
        /// <summary>
        /// Tolerance for comparing rounded doubles, so floating-point noise left after Math.Round
        /// never counts as a change.
        /// </summary>
        protected const double EPSILON = 1e-10;

        /// <summary>
        /// Stored distances are in meters, and these factors convert them for the two imperial unit
        /// modes.
        /// </summary>
        protected const double METERS_TO_FEET = 3.28084;
        protected const double METERS_TO_YARDS = 1.093613;
        protected const double KM_TO_MILES = 0.621371;
        protected const double MILES_TO_FEET = 5280;
        protected const double MILES_TO_YARDS = 1760;

        public const string NO_VALUE = "--";

        /// <summary>
        /// A value of zero or less makes the geolocation Format helpers blank their strings.
        /// </summary>
        protected int _GeolocatorEvents;
        protected bool _NoGPSSignal = false;
        protected bool _LocationProviderDisabled = false;
        protected bool _DynamicDataFail = false;
        protected double _Accuracy = 0;
        protected string _AccuracyFormatted;
        protected double _Longitude = 0;
        protected string _LongitudeFormatted;
        protected double _Latitude = 0;
        protected string _LatitudeFormatted;
        protected double _Altitude = 0;
        protected string _AltitudeFormatted;
        protected double _Speed = 0;
        protected string _SpeedFormatted;
        protected double _AverageSpeed = 0;
        protected string _AverageSpeedFormatted;
        protected double _Heading = 0;
        protected string _HeadingFormatted;
        protected int _HeadingCorrection = 0;
        protected double _TotalDistance = 0;
        protected string _TotalDistanceFormatted;
        protected double _DistanceDelta = 0;
        protected string _DistanceDeltaFormatted;
        protected string _StartTimeFormatted;
        protected LocationProviderType _LocationProvider = LocationProviderType.Unknown;
        /// <summary>
        /// Defaults to construction time. Its formatted text stays null until StartTime is
        /// assigned.
        /// </summary>
        protected DateTime _StartTime = DateTime.UtcNow;
        protected bool _DayTime = true;
        protected int _AverageIsGrowing = 0;

        public bool IncreasedDayTime { get; set; } = true;

        /// <summary>
        /// Read through RegionSystem on every access, so no copy can go stale. ChangeUnits raises
        /// the notification.
        /// </summary>
        public UnitsType Units
            {
            get
                {
                return RegionSystem.Units;
                }
            }

        public int GeolocatorEvents
            {
            get
                {
                return _GeolocatorEvents;
                }
            set
                {
                if (_GeolocatorEvents != value)
                    {
                    _GeolocatorEvents = value;
                    this.NotifyPropertyChanged(nameof(GeolocatorEvents));
                    }
                }
            }

        public bool NoGPSSignal
            {
            get
                {
                return _NoGPSSignal;
                }
            set
                {
                if (_NoGPSSignal != value)
                    {
                    _NoGPSSignal = value;
                    // Only regaining the signal triggers work here. Losing it raises nothing, and
                    // the affected strings are blanked when their values are next set.
                    if(!_NoGPSSignal)
                        {
                        // Enforce data refreshment
                        this.RefreshFormattedValues();
                        // The refreshed strings are announced without comparing old and new text.
                        this.NotifyPropertyChanged(nameof(AccuracyFormatted));
                        this.NotifyPropertyChanged(nameof(AccuracyFullyFormatted));

                        this.NotifyPropertyChanged(nameof(LongitudeFormatted));
                        this.NotifyPropertyChanged(nameof(LatitudeFormatted));

                        this.NotifyPropertyChanged(nameof(AltitudeFormatted));
                        this.NotifyPropertyChanged(nameof(AltitudeFullyFormatted));

                        this.NotifyPropertyChanged(nameof(SpeedFormatted));
                        this.NotifyPropertyChanged(nameof(SpeedFullyFormatted));

                        this.NotifyPropertyChanged(nameof(HeadingFormatted));
                        // Announced because RefreshFormattedValues may have reset the field
                        // directly, which raises no notification.
                        this.NotifyPropertyChanged(nameof(HeadingCorrection));
                        }
                    }
                }
            }

        /// <summary>
        /// Supplies the units and unit labels. The Format helpers and FullyFormatted getters
        /// dereference it, so it must be set before values are assigned.
        /// </summary>
        public IRegionSystem RegionSystem { get; set; }

        /// <summary>
        /// Plain auto-property with no notification. The geolocation Format helpers read it as a
        /// reason to blank their value.
        /// </summary>
        public bool LocationProviderDisabled { get; set; }

        public LocationProviderType LocationProvider { get; set; }

        public bool DynamicDataFail
            {
            get
                {
                return _DynamicDataFail;
                }
            set
                {
                if (_DynamicDataFail != value)
                    {
                    _DynamicDataFail = value;
                    this.NotifyPropertyChanged(nameof(DynamicDataFail));
                    }
                }
            }

        public double Accuracy
            {
            get
                {
                return _Accuracy;
                }
            set
                {
                // The helper needs the previous raw value, so the field is overwritten only after
                // it returns.
                bool changed = FormatAccuracy(value, _Accuracy, ref _AccuracyFormatted);
                _Accuracy = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(AccuracyFormatted));
                    this.NotifyPropertyChanged(nameof(AccuracyFullyFormatted));
                    }
                }
            }

        public double Longitude
            {
            get
                {
                return _Longitude;
                }
            set
                {
                // Compared at six decimals, so changes below the sixth decimal place do not
                // re-raise LongitudeFormatted.
                bool changed = FormatGeoCoordinate(value, _Longitude, ref _LongitudeFormatted);
                _Longitude = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(LongitudeFormatted));
                    }
                }
            }

        public double Latitude
            {
            get
                {
                return _Latitude;
                }
            set
                {
                bool changed = FormatGeoCoordinate(value, _Latitude, ref _LatitudeFormatted);
                _Latitude = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(LatitudeFormatted));
                    }
                }
            }

        public double Altitude
            {
            get
                {
                return _Altitude;
                }
            set
                {
                bool changed = FormatAltitude(value, _Altitude, ref _AltitudeFormatted);
                _Altitude = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(AltitudeFormatted));
                    this.NotifyPropertyChanged(nameof(AltitudeFullyFormatted));
                    }
                }
            }

        public double Speed
            {
            get
                {
                return _Speed;
                }
            set
                {
                // For current speed the availability checks always apply, and the text is whole
                // numbers.
                bool changed = FormatSpeed(value, _Speed, false, false, ref _SpeedFormatted);
                _Speed = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(SpeedFormatted));
                    this.NotifyPropertyChanged(nameof(SpeedFullyFormatted));
                    }
                }
            }

        public double AverageSpeed
            {
            get
                {
                return _AverageSpeed;
                }
            set
                {
                // For average speed the availability checks are skipped once the geolocator has
                // reported, and values under 100 keep one decimal.
                bool changed = FormatSpeed(value, _AverageSpeed, true, true, ref _AverageSpeedFormatted);
                _AverageSpeed = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(AverageSpeedFormatted));
                    this.NotifyPropertyChanged(nameof(AverageSpeedFullyFormatted));
                    }
                }
            }

        public double Heading
            {
            get
                {
                return _Heading;
                }
            set
                {
                bool changed = FormatAngle(value, _Heading, ref _HeadingFormatted);
                _Heading = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(HeadingFormatted));
                    }
                }
            }

        public int HeadingCorrection
            {
            get
                {
                return _HeadingCorrection;
                }
            set
                {
                if (_HeadingCorrection != value)
                    {
                    _HeadingCorrection = value;
                    this.NotifyPropertyChanged(nameof(HeadingCorrection));
                    }
                }
            }

        public double TotalDistance
            {
            get
                {
                return _TotalDistance;
                }
            set
                {
                // FormatDistance checks no availability flags, so the total distance is formatted
                // even without a signal.
                bool changed = FormatDistance(value, _TotalDistance, ref _TotalDistanceFormatted);
                _TotalDistance = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(TotalDistanceFormatted));
                    this.NotifyPropertyChanged(nameof(TotalDistanceFullyFormatted));
                    }
                }
            }

        public double DistanceDelta
            {
            get
                {
                return _DistanceDelta;
                }
            set
                {
                // The distance delta keeps hundredths below the large-unit threshold.
                bool changed = FormatSmallDistance(value, _DistanceDelta, ref _DistanceDeltaFormatted);
                _DistanceDelta = value;
                if (changed)
                    {
                    this.NotifyPropertyChanged(nameof(DistanceDeltaFormatted));
                    this.NotifyPropertyChanged(nameof(DistanceDeltaFullyFormatted));
                    }
                }
            }

        public DateTime StartTime
            {
            get
                {
                return _StartTime;
                }
            set
                {
                _StartTime = value;
                // "T" is the current culture's long time pattern, applied after converting to
                // local time. The notification is raised even when the value is unchanged.
                _StartTimeFormatted = _StartTime.ToLocalTime().ToString("T");
                this.NotifyPropertyChanged(nameof(StartTimeFormatted));
                }
            }

        public bool DayTime
            {
            get
                {
                return _DayTime;
                }
            set
                {
                if (_DayTime != value)
                    {
                    _DayTime = value;
                    this.NotifyPropertyChanged(nameof(DayTime));
                    }
                }
            }

        public int AverageIsGrowing
            {
            get
                {
                return _AverageIsGrowing;
                }
            set
                {
                // A change of trend raises AverageSpeedFormatted rather than its own name, so
                // bindings on the average speed text re-read it.
                if (_AverageIsGrowing != value)
                    {
                    _AverageIsGrowing = value;
                    this.NotifyPropertyChanged(nameof(AverageSpeedFormatted));
                    }
                }
            }

        public string AccuracyFormatted
            {
            get
                {
                return _AccuracyFormatted;
                }
            }

        public string AccuracyFullyFormatted
            {
            get
                {
                // Returns null instead of a bare unit label while no accuracy is shown.
                if (!String.IsNullOrEmpty(_AccuracyFormatted))
                    {
                    return (_AccuracyFormatted + " " + RegionSystem.SmallDistanceUnits);
                    }
                else
                    return null;
                }
            }

        public string LongitudeFormatted
            {
            get
                {
                return _LongitudeFormatted;
                }
            }

        public string LatitudeFormatted
            {
            get
                {
                return _LatitudeFormatted;
                }
            }

        public string AltitudeFormatted
            {
            get
                {
                return _AltitudeFormatted;
                }
            }

        public string AltitudeFullyFormatted
            {
            get
                {
                return _AltitudeFormatted + " " + RegionSystem.SmallDistanceUnits;
                }
            }

        public string SpeedFormatted
            {
            get
                {
                return _SpeedFormatted;
                }
            }

        public string SpeedFullyFormatted
            {
            get
                {
                if (!String.IsNullOrEmpty(_SpeedFormatted))
                    {
                    return (_SpeedFormatted + " " + RegionSystem.SpeedUnits);
                    }
                else
                    return null;
                }
            }

        public string AverageSpeedFormatted
            {
            get
                {
                return _AverageSpeedFormatted;
                }
            }

        public string AverageSpeedFullyFormatted
            {
            get
                {
                return _AverageSpeedFormatted + " " + RegionSystem.SpeedUnits;
                }
            }

        public string HeadingFormatted
            {
            get
                {
                return _HeadingFormatted;
                }
            }

        public string TotalDistanceFormatted
            {
            get
                {
                return _TotalDistanceFormatted;
                }
            }

        public string TotalDistanceFullyFormatted
            {
            get
                {
                // Each branch tests the same threshold FormatDistance used on the new value, so
                // the label agrees with the number. For example, 1234 m shows "1.23" with the
                // large-distance label.
                switch (RegionSystem.Units)
                    {
                    case UnitsType.Metric:
                        return _TotalDistanceFormatted + " " + ((_TotalDistance > 999) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    case UnitsType.Imperial1:
                        return _TotalDistanceFormatted + " " + ((_TotalDistance * METERS_TO_FEET > 999) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    case UnitsType.Imperial2:
                        return _TotalDistanceFormatted + " " + ((_TotalDistance * METERS_TO_YARDS > 999) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    // Units outside the three known modes get no label.
                    default:
                        return _TotalDistanceFormatted;
                    }
                }
            }

        public string DistanceDeltaFormatted
            {
            get
                {
                return _DistanceDeltaFormatted;
                }
            }

        public string DistanceDeltaFullyFormatted
            {
            get
                {
                // Switches to the large label above 1000 m, 1320 ft (a quarter of MILES_TO_FEET)
                // or 880 yd (half of MILES_TO_YARDS).
                switch (RegionSystem.Units)
                    {
                    case UnitsType.Metric:
                        return _DistanceDeltaFormatted + " " + ((_DistanceDelta > 1000) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    case UnitsType.Imperial1:
                        return _DistanceDeltaFormatted + " " + ((_DistanceDelta * METERS_TO_FEET > (MILES_TO_FEET / 4)) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    case UnitsType.Imperial2:
                        return _DistanceDeltaFormatted + " " + ((_DistanceDelta * METERS_TO_YARDS > MILES_TO_YARDS / 2) ? RegionSystem.LargeDistanceUnits : RegionSystem.SmallDistanceUnits);

                    default:
                        return _DistanceDeltaFormatted;
                    }
                }
            }

        public string StartTimeFormatted
            {
            get
                {
                return _StartTimeFormatted;
                }
            }

        /// <summary>
        /// All the Format helpers share this pattern. When the value cannot be shown, the string
        /// becomes null, and the return says whether there was text to clear, so listeners hear
        /// about the blanking once. Otherwise a change is counted when no text exists yet or the
        /// rounded old and new values differ, and only then is the string rebuilt.
        /// </summary>
        protected bool FormatGeoCoordinate(double newValue, double oldValue, ref string formatted)
            {
            if (LocationProviderDisabled || GeolocatorEvents <= 0)
                {
                bool result = (formatted != null);
                formatted = null;
                return result;
                }

            // Example: 12.3456781 and 12.3456784 both round to 12.345678, so nothing changes and
            // no new text is built.
            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(Math.Round(newValue, 6) - Math.Round(oldValue, 6)) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString("F6");
                }

            return changed;
            }

        /// <summary>
        /// Accuracy is shown in whole meters, feet or yards.
        /// </summary>
        protected bool FormatAccuracy(double newValue, double oldValue, ref string formatted)
            {
            if (LocationProviderDisabled || GeolocatorEvents <= 0)
                {
                bool result = (formatted != null);
                formatted = null;
                return result;
                }

            // Old and new values are converted alike, so the comparison happens in shown units.
            // For example, 10.1 m and 10.3 m both round to 10 m but give 33 and 34 ft.
            switch (RegionSystem.Units)
                {
                case UnitsType.Imperial1:
                    oldValue = oldValue * METERS_TO_FEET;
                    newValue = newValue * METERS_TO_FEET;
                    break;

                case UnitsType.Imperial2:
                    oldValue = oldValue * METERS_TO_YARDS;
                    newValue = newValue * METERS_TO_YARDS;
                    break;
                }

            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(Math.Round(newValue) - Math.Round(oldValue)) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString("F0");
                }

            return changed;
            }

        protected bool FormatAltitude(double newValue, double oldValue, ref string formatted)
            {
            // Altitude also needs a satellite provider and a signal.
            if (LocationProviderDisabled || GeolocatorEvents <= 0 || NoGPSSignal || LocationProvider != LocationProviderType.Satellite)
                {
                bool result = (formatted != null);
                formatted = null;
                return result;
                }

            switch (RegionSystem.Units)
                {
                case UnitsType.Imperial1:
                    oldValue = oldValue * METERS_TO_FEET;
                    newValue = newValue * METERS_TO_FEET;
                    break;

                case UnitsType.Imperial2:
                    oldValue = oldValue * METERS_TO_YARDS;
                    newValue = newValue * METERS_TO_YARDS;
                    break;
                }

            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(Math.Round(newValue) - Math.Round(oldValue)) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString("F0");
                }

            return changed;
            }

        protected bool FormatSpeed(double newValue, double oldValue, bool ignoreLocation, bool precision, ref string formatted)
            {
            // The availability test always runs for current speed, but for the average only while
            // GeolocatorEvents is zero or less.
            if (!ignoreLocation || GeolocatorEvents <= 0)
                {
                if (LocationProvider != LocationProviderType.Satellite || NoGPSSignal || LocationProviderDisabled)
                    {
                    bool result = (formatted != null);
                    formatted = null;
                    return result;
                    }
                }

            // Both imperial modes convert with KM_TO_MILES, and metric values are left as given.
            switch (RegionSystem.Units)
                {
                case UnitsType.Imperial1:
                case UnitsType.Imperial2:
                    oldValue = oldValue * KM_TO_MILES;
                    newValue = newValue * KM_TO_MILES;
                    break;
                }

            // Missing text always counts as a change, so the first value after a blank is printed.
            bool changed = String.IsNullOrEmpty(formatted);

            if (precision)
                {
                // Example: 45.26 against 45.21 rounds to 45.3 and 45.2, so the text becomes
                // "45.3". From 100 up, whole numbers are compared unless the old value was still
                // below 100. Values at or below EPSILON print without decimals.
                bool precisionNeeded = newValue < 100;
                changed |= (precisionNeeded || oldValue < 100) ? (Math.Abs(Math.Round(newValue, 1) - Math.Round(oldValue, 1)) > EPSILON) : (Math.Abs(Math.Round(newValue) - Math.Round(oldValue)) > EPSILON);
                if (changed)
                    {
                    formatted = newValue.ToString((precisionNeeded && newValue > EPSILON) ? "F1" : "F0");
                    }
                }
            else if (changed || Math.Abs(Math.Round(newValue) - Math.Round(oldValue)) > EPSILON)
                {
                // Without precision, whole numbers are shown. For example, 60.6 and 61.4 both
                // round to 61, so nothing changes.
                formatted = newValue.ToString("F0");
                changed = true;
                }

            return changed;
            }

        protected bool FormatAngle(double newValue, double oldValue, ref string formatted)
            {
            // Heading has the same requirements as altitude and is shown in whole units.
            if (LocationProviderDisabled || GeolocatorEvents <= 0 || LocationProvider != LocationProviderType.Satellite || NoGPSSignal)
                {
                bool result = (formatted != null);
                formatted = null;
                return result;
                }

            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(Math.Round(newValue) - Math.Round(oldValue)) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString("F0");
                }

            return changed;
            }

        /// <summary>
        /// Both values are converted into the shown unit before comparing. Below the threshold they
        /// become whole meters, feet or yards; above it they become the large unit truncated, not
        /// rounded, to hundredths.
        /// </summary>
        protected bool FormatDistance(double newValue, double oldValue, ref string formatted)
            {
            bool useFraction;

            switch (RegionSystem.Units)
                {
                case UnitsType.Metric:

                    // Metric example: 1234.5 m gives Truncate(123.45) / 100 = 1.23, printed
                    // "1.23".
                    useFraction = newValue > 999;
                    if (useFraction)
                        newValue = Math.Truncate(newValue / 10.0) / 100.0;
                    else
                        newValue = Math.Round(newValue);

                    if (oldValue > 999)
                        oldValue = Math.Truncate(oldValue / 10.0) / 100.0;
                    else
                        oldValue = Math.Round(oldValue);
                    break;

                case UnitsType.Imperial1:
                    newValue = newValue * METERS_TO_FEET;
                    oldValue = oldValue * METERS_TO_FEET;

                    // Example: 1500 m is 4921.26 ft, above 999, so 492126 / 5280 truncates to 93
                    // and prints "0.93".
                    useFraction = newValue > 999;
                    if (useFraction)
                        newValue = Math.Truncate(newValue * 100 / MILES_TO_FEET) / 100.0;
                    else
                        newValue = Math.Round(newValue);

                    if (oldValue > 999)
                        oldValue = Math.Truncate(oldValue * 100 / MILES_TO_FEET) / 100.0;
                    else
                        oldValue = Math.Round(oldValue);
                    break;

                case UnitsType.Imperial2:
                    oldValue = oldValue * METERS_TO_YARDS;
                    newValue = newValue * METERS_TO_YARDS;

                    useFraction = newValue > 999;
                    if (useFraction)
                        newValue = Math.Truncate(newValue * 100 / MILES_TO_YARDS) / 100.0;
                    else
                        newValue = Math.Round(newValue);

                    if (oldValue >= 999)
                        oldValue = Math.Truncate(oldValue * 100 / MILES_TO_YARDS) / 100.0;
                    else
                        oldValue = Math.Round(oldValue);
                    break;

                default:
                    useFraction = false;
                    break;
                }

            // Both values were reduced the same way, so crossing the threshold also counts as a
            // change. For example, 999 m against 1000 m compares 999 with 1.00.
            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(newValue - oldValue) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString(useFraction ? "F2" : "F0");
                }

            return changed;
            }

        /// <summary>
        /// Works like FormatDistance but keeps two decimals below the threshold and prints one
        /// decimal above it. For example, 1234 m becomes 1.23 and shows "1.2".
        /// </summary>
        protected bool FormatSmallDistance(double newValue, double oldValue, ref string formatted)
            {
            bool useFraction;

            switch (RegionSystem.Units)
                {
                case UnitsType.Metric:

                    useFraction = newValue >= 1000;
                    if (useFraction)
                        newValue = Math.Truncate(newValue / 10.0) / 100.0;
                    else
                        newValue = Math.Round(newValue, 2);

                    if (oldValue >= 1000)
                        oldValue = Math.Truncate(oldValue / 10.0) / 100.0;
                    else
                        oldValue = Math.Round(oldValue, 2);
                    break;

                case UnitsType.Imperial1:
                    newValue = newValue * METERS_TO_FEET;
                    oldValue = oldValue * METERS_TO_FEET;

                    useFraction = newValue >= 999;
                    if (useFraction)
                        newValue = Math.Truncate(newValue * 100 / MILES_TO_FEET) / 100.0;
                    else
                        newValue = Math.Round(newValue, 2);

                    if (oldValue >= 999)
                        oldValue = Math.Truncate(oldValue * 100 / MILES_TO_FEET) / 100.0;
                    else
                        oldValue = Math.Round(oldValue, 2);
                    break;

                case UnitsType.Imperial2:
                    oldValue = oldValue * METERS_TO_YARDS;
                    newValue = newValue * METERS_TO_YARDS;

                    useFraction = newValue >= 999;
                    if (useFraction)
                        newValue = Math.Truncate(newValue * 100 / MILES_TO_YARDS) / 100.0;
                    else
                        newValue = Math.Round(newValue, 2);

                    if (oldValue >= 999)
                        oldValue = Math.Truncate(oldValue * 100 / MILES_TO_YARDS) / 100.0;
                    else
                        oldValue = Math.Round(oldValue, 2);
                    break;

                default:
                    useFraction = false;
                    break;
                }

            bool changed = String.IsNullOrEmpty(formatted) || (Math.Abs(newValue - oldValue) > EPSILON);

            if (changed)
                {
                formatted = newValue.ToString(useFraction ? "F1" : "F2");
                }

            return changed;
            }

        /// <summary>
        /// The returned combining mark draws over or under the character it follows, and zero
        /// growth yields null.
        /// </summary>
        protected static string GrowthIcon(int growth)
            {
            if (growth > 0)
                {
                return "\u0304";    // combining macron
                }
            else if (growth < 0)
                {
                return "\u0331";    // combining macron below
                }

            return null;
            }

        /// <summary>
        /// RefreshFormattedValues runs first so the announced strings already hold values in the
        /// new units.
        /// </summary>
        public void ChangeUnits()
            {
            this.RefreshFormattedValues();
            this.NotifyPropertyChanged(nameof(Units));

            this.NotifyPropertyChanged(nameof(AccuracyFormatted));
            this.NotifyPropertyChanged(nameof(AccuracyFullyFormatted));

            this.NotifyPropertyChanged(nameof(AltitudeFormatted));
            this.NotifyPropertyChanged(nameof(AltitudeFullyFormatted));

            this.NotifyPropertyChanged(nameof(SpeedFormatted));
            this.NotifyPropertyChanged(nameof(SpeedFullyFormatted));
            this.NotifyPropertyChanged(nameof(AverageSpeedFormatted));
            this.NotifyPropertyChanged(nameof(AverageSpeedFullyFormatted));

            this.NotifyPropertyChanged(nameof(TotalDistanceFormatted));
            this.NotifyPropertyChanged(nameof(TotalDistanceFullyFormatted));
            }

        public void RefreshFormattedValues()
            {
            // Cleared through the field, which raises no notification. The NoGPSSignal setter
            // announces it afterwards.
            if (GeolocatorEvents <= 0 || LocationProviderDisabled || NoGPSSignal)
                {
                _HeadingCorrection = 0;
                }

            // Passing the negated value as the old one makes the comparison see a change for any
            // showable value that does not round to zero. This forces each string to be rebuilt
            // with the current units and availability. Values that round to zero keep their
            // existing text unless it is empty.
            this.FormatGeoCoordinate(_Longitude, -_Longitude, ref _LongitudeFormatted);
            this.FormatGeoCoordinate(_Latitude, -_Latitude, ref _LatitudeFormatted);
            this.FormatAccuracy(_Accuracy, -_Accuracy, ref _AccuracyFormatted);
            this.FormatAltitude(_Altitude, -_Altitude, ref _AltitudeFormatted);
            this.FormatSpeed(_Speed, -_Speed, false, false, ref _SpeedFormatted);
            this.FormatSpeed(_AverageSpeed, -_AverageSpeed, true, true, ref _AverageSpeedFormatted);
            this.FormatAngle(_Heading, -_Heading, ref _HeadingFormatted);
            this.FormatDistance(_TotalDistance, -TotalDistance, ref _TotalDistanceFormatted);
            }

        public override void OnDataContextChange(int changedValues, IModelDataContext value)
            {
            }
        }
    }
