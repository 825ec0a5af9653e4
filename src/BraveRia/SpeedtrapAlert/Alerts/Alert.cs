/*
 * Holds one warning profile for points of interest: which codes it covers, how far ahead and with
 * which sounds or voice it warns, and how its popup is shown, and reports edits to bindings
 * through ViewModelBase change notifications. Distances are stored in meters whatever Units says,
 * and the static helpers convert, snap and format them for metric, feet-based (Imperial1) or
 * yards-based (Imperial2) display. When VariableDistanceWarning is on, FirstWarningDistance is
 * read as a time and shown in seconds. A profile round-trips through ToXml and the XElement
 * constructor, while the copy constructor, both CopyFrom overloads and CheckDangerousParameters
 * let callers clone, merge and vet profiles.
 */
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.Mvvm;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace BraveRia.SpeedtrapAlert.Alerts
{
    /// <summary>
    /// Most setters compare before assigning, so they raise notifications only on a real change.
    /// Setters whose value feeds the Summary text also raise Summary, so that bound text refreshes
    /// with them.
    /// </summary>
    public class Alert : ViewModelBase
    {
        /// <summary>
        /// The category values are distinct single bits (1, 2, 4, 8), so several can be combined
        /// into one mask with bitwise OR.
        /// </summary>
        public const uint CATEGORY_FIXED_FROM_DATABASE = 1;
        public const uint CATEGORY_REPORTED_RISK_AREA = 2;
        public const uint CATEGORY_VIOLATION_DETECTION = 4;
        public const uint CATEGORY_ATTENTION_REQUIRED = 8;

        /// <summary>
        /// FW_DISTANCE_METRIC is only the fallback FirstWarningDistanceMetric returns for a null
        /// alert in metric units. CW_DISTANCE_METRIC is both the metric continuous-warning default
        /// of the constructors and the fallback of ContWarningDistanceMetric.
        /// </summary>
        public const double FW_DISTANCE_METRIC = 800;
        public const double CW_DISTANCE_METRIC = 400;
        /// <summary>
        /// MAX_DISTANCE_METRIC is in meters, while the two imperial limits are in feet and yards.
        /// Their shared meter equivalent appears inline as 2011.68, which times METERS_TO_FEET
        /// gives 6600 and times METERS_TO_YARDS gives 2200.
        /// </summary>
        public const double MAX_DISTANCE_METRIC = 2000;
        public const double MAX_DISTANCE_IMPERIAL_FEET = 6600;
        public const double MAX_DISTANCE_IMPERIAL_YARDS = 2200;
        //approximately 160 feet or 50 meters
        public const double DISTANCE_STEP_METRIC = 50;
        //100 feet
        public const double DISTANCE_STEP_IMPERIAL_FEET = 100;
        //50 yards
        public const double DISTANCE_STEP_IMPERIAL_YARDS = 50;

        /// <summary>
        /// Integer twins of the limits and steps above, used by StickDistanceToMarker and
        /// UpperRangeLimit, which work in the displayed unit rather than in meters.
        /// </summary>
        public const int MAX_DISTANCE_METRIC_INT = 2000; //meters
        public const int MAX_DISTANCE_IMPERIAL_FEET_INT = 6600; //feet
        public const int MAX_DISTANCE_IMPERIAL_YARDS_INT = 2200; //yards
        public const int DISTANCE_STEP_METRIC_INT = 50;
        public const int DISTANCE_STEP_IMPERIAL_FEET_INT = 100;
        public const int DISTANCE_STEP_IMPERIAL_YARDS_INT = 50;

        /// <summary>
        /// Multiplying meters by these factors gives feet or yards. MILE_TO_KM is multiplied into a
        /// metric speed to get the imperial one and divided out to go back, as FromMetricSpeed and
        /// ToMetricSpeed do.
        /// </summary>
        public const double METERS_TO_FEET = 3.280839895013123;
        public const double METERS_TO_YARDS  = 1.0936132983377076;
        public const double MILE_TO_KM = 0.621371192237334;
        public const double FEET_IN_MILE = 5280;
        public const double YARDS_IN_MILE = 1760;

        public const int RADAR_SUBTYPES_FROM = 100000;
        /// <summary>
        /// Icon index used by the parameterless and sample constructors; constructors given a code
        /// ask POIType for the icon instead.
        /// </summary>
        public const int DEFAULT_ICON_KEY = 10;
        public const string SOUND_NONE = "_";

        //change for translating
        public static string[] DescriptionItems
            = new string[] {
                "m", "km", "km/h",
                "ft", "mi", "mph",
                "yd", "mi", "mph",
                "s"
            };

        /// <summary>
        /// Appended to Summary when HideOnMap is set. Being static, changing it relabels every
        /// alert at once.
        /// </summary>
        public static string HiddenOnMapLabel = "Hidden";

        /// <summary>
        /// The XML constructor keeps a parsable Id attribute and CopyFrom copies the source Id,
        /// whereas the copy constructor gives the copy a fresh Guid so it is distinct from its
        /// source.
        /// </summary>
        public Guid Id { get; set; }
        protected string _Name;
        public string Name
        {
            get { return _Name; }
            set
            {
                if (value != _Name)
                {
                    _Name = value;
                    NotifyPropertyChanged("Name");
                }
            }
        }

        /// <summary>
        /// Codes of the points of interest this profile applies to. A null array means none, and
        /// AppliedToCode then returns false for every code. CodesString is the comma-separated text
        /// form used by XML.
        /// </summary>
        public int[] Codes { get; set; }
        public bool Active { get; set; }
        protected bool _VariableDistanceWarning;
        public bool VariableDistanceWarning
        {
            get { return _VariableDistanceWarning; }
            set
            {
                if (value != _VariableDistanceWarning)
                {
                    _VariableDistanceWarning = value;
                    NotifyPropertyChanged("VariableDistanceWarning");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        protected AlertPriority _Priority;
        public AlertPriority Priority
        {
            get { return _Priority; }
            set
            {
                if (value != _Priority)
                {
                    _Priority = value;
                    NotifyPropertyChanged("Priority");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        protected VoiceAlertType _VoiceAlert;
        public VoiceAlertType VoiceAlert
        {
            get { return _VoiceAlert; }
            set
            {
                if (value != _VoiceAlert)
                {
                    _VoiceAlert = value;
                    NotifyPropertyChanged("VoiceAlert");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        protected string _FirstWarningSound;
        public string FirstWarningSound
        {
            get { return _FirstWarningSound; }
            set
            {
                if (value != _FirstWarningSound)
                {
                    _FirstWarningSound = value;
                    NotifyPropertyChanged("FirstWarningSound");
                }
            }
        }
        protected bool _ContWarningVocal;
        public bool ContWarningVocal
        {
            get { return _ContWarningVocal; }
            set
            {
                if (value != _ContWarningVocal)
                {
                    _ContWarningVocal = value;
                    NotifyPropertyChanged("ContWarningVocal");
                }
            }
        }
        protected string _ContWarningSound;
        public string ContWarningSound
        {
            get { return _ContWarningSound; }
            set
            {
                if (value != _ContWarningSound)
                {
                    _ContWarningSound = value;
                    NotifyPropertyChanged("ContWarningSound");
                }
            }
        }
        /// <summary>
        /// The setter turns null into an empty string and raises no notification. Constructors
        /// write the field directly, so it can still hold null after construction.
        /// </summary>
        protected string _Condition;
        public string Condition
        {
            get {
                return _Condition;
            }
            set
            {
                _Condition = value ?? "";
            }
        }
        /// <summary>
        /// Stored in meters in every units mode, and FormatDistance converts it for display. With
        /// VariableDistanceWarning on, the same value is read as a time:
        /// FirstWarningDistanceFormatted divides it by 27.78 for Metric or 26.82 otherwise, so 825
        /// shows as ~30 s.
        /// </summary>
        protected double _FirstWarningDistance;
        public double FirstWarningDistance
        {
            get { return _FirstWarningDistance; }
            set
            {
                if (value != _FirstWarningDistance)
                {
                    _FirstWarningDistance = value;
                    NotifyPropertyChanged("FirstWarningDistance");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        /// <summary>
        /// Negative infinity marks that no relative speed is set. The formatters then leave out the
        /// bracketed speed, and the XML reader maps the infinity symbol or unparsable text back to
        /// it.
        /// </summary>
        protected double _FirstWarningRelativeSpeed;
        public double FirstWarningRelativeSpeed
        {
            get { return _FirstWarningRelativeSpeed; }
            set
            {
                if (value != _FirstWarningRelativeSpeed)
                {
                    _FirstWarningRelativeSpeed = value;
                    NotifyPropertyChanged("FirstWarningRelativeSpeed");
                }
            }
        }
        protected double _ContWarningDistance;
        public double ContWarningDistance
        {
            get { return _ContWarningDistance; }
            set
            {
                if (value != _ContWarningDistance)
                {
                    _ContWarningDistance = value;
                    NotifyPropertyChanged("ContWarningDistance");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        protected double _BeeperDistance;
        public double BeeperDistance
        {
            get { return _BeeperDistance; }
            set
            {
                if (value != _BeeperDistance)
                {
                    _BeeperDistance = value;
                    NotifyPropertyChanged("BeeperDistance");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        /// <summary>
        /// Held in the display unit's speed and left untouched when Units changes;
        /// BeeperSpeedMetric converts it when read.
        /// </summary>
        protected double _BeeperSpeed;
        public double BeeperSpeed
        {
            get { return _BeeperSpeed; }
            set
            {
                if (value != _BeeperSpeed)
                {
                    _BeeperSpeed = value;
                    NotifyPropertyChanged("BeeperSpeed");
                    NotifyPropertyChanged("Summary");
                }
            }
        }
        protected int _IconIndex;
        public int IconIndex
        {
            get { return _IconIndex; }
            set
            {
                if (value != _IconIndex)
                {
                    _IconIndex = value;
                    NotifyPropertyChanged("IconIndex");
                }
            }
        }
        /// <summary>
        /// ToXml writes it as eight uppercase hex digits, and the XML constructor parses it back
        /// with NumberStyles.HexNumber.
        /// </summary>
        protected uint _ColorArgb;
        public uint ColorArgb
        {
            get { return _ColorArgb; }
            set
            {
                if (value != _ColorArgb)
                {
                    _ColorArgb = value;
                    NotifyPropertyChanged("ColorArgb");
                }
            }
        }

        protected bool _HideOnMap;
        public bool HideOnMap
        {
            get
            {
                return _HideOnMap;
            }
            set
            {
                if (value != _HideOnMap)
                {
                    _HideOnMap = value;
                    NotifyPropertyChanged("HideOnMap");
                }
            }
        }
        /// <summary>
        /// Serialized under the element name WarningWindowType. The reader accepts only 0 and 2
        /// through 6, and constructors default to 2.
        /// </summary>
        protected int _PopupWindowType;
        public int PopupWindowType
        {
            get
            {
                return _PopupWindowType;
            }
            set
            {
                if(value != _PopupWindowType)
                {
                    _PopupWindowType = value;
                    NotifyPropertyChanged("PopupWindowType");
                }
            }
        }
        /// <summary>
        /// A negative value means no saved position, and constructors start both orientations at
        /// -1. Changing either one also raises DefaultWindowPosition, because that flag is derived
        /// from both.
        /// </summary>
        protected long _WindowPositionPortrait;
        public long WindowPositionPortrait
        {
            get
            {
                return _WindowPositionPortrait;
            }
            set
            {
                if (value != _WindowPositionPortrait)
                {
                    _WindowPositionPortrait = value;
                    NotifyPropertyChanged("WindowPositionPortrait");
                    NotifyPropertyChanged("DefaultWindowPosition");
                }
            }
        }
        protected long _WindowPositionLandscape;
        public long WindowPositionLandscape
        {
            get
            {
                return _WindowPositionLandscape;
            }
            set
            {
                if (value != _WindowPositionLandscape)
                {
                    _WindowPositionLandscape = value;
                    NotifyPropertyChanged("WindowPositionLandscape");
                    NotifyPropertyChanged("DefaultWindowPosition");
                }
            }
        }
        /// <summary>
        /// True only while both orientations are negative; a single saved position makes it false.
        /// </summary>
        public bool DefaultWindowPosition
        {
            get
            {
                return _WindowPositionPortrait < 0 && _WindowPositionLandscape < 0;
            }
        }
        public bool HasDangerousParameters { get; set; }
        protected UnitsType _Units;
        /// <summary>
        /// Changing units re-rounds the stored meter distances to values that read well in the new
        /// unit. Order matters: FirstWarningDistance is converted with the old _Units as divisor
        /// and the new value for rounding, then _Units is updated before the continuous and beeper
        /// distances are snapped, because they are passed _Units. Last, the continuous distance is
        /// clamped to the first warning distance, and the beeper distance too in fixed mode.
        /// Assigning the current units does nothing.
        /// </summary>
        public UnitsType Units
        {
            get
            {
                return _Units;
            }
            set
            {
                if(_Units != value)
                {
                    //convert distances
                    if(_VariableDistanceWarning)
                    {
                        // In variable mode each branch rounds so the ~N s reading is kept. For
                        // example, going from metric to Imperial2 with 825 m: 825 / 27.78 = 29.7,
                        // times 88/3 is 871.2, /20 rounds to 44, x20 = 880 yd, / METERS_TO_YARDS =
                        // 804.672 m, which reads 804.672 / 26.82 = 30 s.
                        double dMetric = FirstWarningDistance / (_Units == UnitsType.Metric ? 27.77777777777778 : 26.822400000000002);
                        switch (value)
                        {
                            case UnitsType.Imperial1:
                                // Imperial1 rounds to 50 ft: from 825 m metric, 29.7 x 88 =
                                // 2613.6, /50 rounds to 52, giving 2600 ft, stored as 792.48 m.
                                FirstWarningDistance = Math.Round(dMetric * 88 / 50) * 50 / METERS_TO_FEET;
                                break;
                            case UnitsType.Imperial2:
                                FirstWarningDistance = Math.Round(dMetric * (88d / 3) / 20) * 20 / METERS_TO_YARDS;
                                break;
                            default:
                                // Metric rounds to 25 m (x50/2 is x25): 29.7 x 27.78 = 825, /25 =
                                // 33, x25 = 825 m.
                                FirstWarningDistance = Math.Round(dMetric * 27.77777777777778 / 25) * 50 / 2;
                                break;
                        }
                    }
                    else
                    {
                        // In fixed mode the first warning snaps to the coarse step of the new
                        // unit; value is passed here because _Units is not yet updated.
                        FirstWarningDistance = StickDistanceToMarkerMetric(FirstWarningDistance, value, false);
                    }
                    _Units = value;

                    // The continuous and beeper distances use the half step in variable mode, for
                    // example 25 m instead of 50 m in metric.
                    ContWarningDistance = StickDistanceToMarkerMetric(ContWarningDistance, _Units, _VariableDistanceWarning);
                    BeeperDistance = StickDistanceToMarkerMetric(BeeperDistance, _Units, _VariableDistanceWarning);

                    // Keeps the continuous warning from starting before the first warning. The
                    // beeper distance is clamped only in fixed mode, so in variable mode it may
                    // stay beyond the first warning distance.
                    if (ContWarningDistance > FirstWarningDistance)
                    {
                        ContWarningDistance = FirstWarningDistance;
                    }

                    if (BeeperDistance > FirstWarningDistance && !_VariableDistanceWarning)
                    {
                        BeeperDistance = FirstWarningDistance;
                    }
                }
            }
        }
        /// <summary>
        /// The getter joins Codes with commas and returns null for null Codes. The setter splits on
        /// commas and drops pieces that fail int.TryParse, which allows surrounding spaces, so "3,
        /// x,12" gives [3, 12]. Null, empty or whitespace text sets Codes to null rather than to an
        /// empty array.
        /// </summary>
        public string CodesString
        {
            get
            {
                if (Codes != null)
                {
                    return string.Join(",", Codes);
                }
                else
                {
                    return null;
                }
            }
            set
            {
                if(!string.IsNullOrWhiteSpace(value))
                {
                    var si = value.Split(',');
                    var ii = new List<int>(si.Length);
                    foreach (var i in si)
                    {
                        if(int.TryParse(i, out int j))
                        {
                            ii.Add(j);
                        }
                    }
                    Codes = ii.ToArray();
                }
                else
                {
                    Codes = null;
                }
            }
        }
        /// <summary>
        /// Variable mode shows an approximate time such as ~30 s computed from the stored meters.
        /// Fixed mode shows the distance through FormatDistance in its shortened form. Either form
        /// appends the signed relative speed in brackets, after a thin space, only when that speed
        /// is finite.
        /// </summary>
        public string FirstWarningDistanceFormatted
        {
            get
            {
                string s;
                if(VariableDistanceWarning)
                {
                    double dm = _Units == UnitsType.Metric ? FirstWarningDistance / 27.77777777777778 : FirstWarningDistance / 26.822400000000002;
                    s = $"~{dm:F0}\u200A{DescriptionItems[9]}";
                    if(!double.IsInfinity(_FirstWarningRelativeSpeed))
                    {
                        s += $"\u2009({FormatRelativeSpeed(_FirstWarningRelativeSpeed, _Units)})";
                    }
                }
                else
                {
                    if(!double.IsInfinity(_FirstWarningRelativeSpeed))
                    {
                        s = $"{FormatDistance(FirstWarningDistance, _Units, true, true)}\u2009({FormatRelativeSpeed(_FirstWarningRelativeSpeed, _Units)})";
                    }
                    else
                    {
                        s = $"{FormatDistance(FirstWarningDistance, _Units, true, true)}";
                    }
                }
                
                return s;
            }
        }
        /// <summary>
        /// Null when the continuous warning is off (distance zero or less), which is how Summary
        /// knows to drop that part.
        /// </summary>
        public string ContWarningFormatted
        {
            get
            {
                return ContWarningDistance > 0 ? FormatDistance(ContWarningDistance, _Units, true, true) : null;
            }
        }
        public string BeeperDistanceFormatted
        {
            get
            {
                return FormatDistance(BeeperDistance, _Units, true, true);
            }
        }
        /// <summary>
        /// For non-metric units, divides by MILE_TO_KM, so 10 becomes about 16.09; metric values
        /// pass through unchanged.
        /// </summary>
        public double BeeperSpeedMetric
        {
            get
            {
                return _Units == UnitsType.Metric ? BeeperSpeed : BeeperSpeed / MILE_TO_KM;
            }
        }
        /// <summary>
        /// Builds "first / continuous / Hidden" with thin spaces around each slash. The continuous
        /// part is left out when ContWarningFormatted is null, and the Hidden label is left out
        /// when HideOnMap is false.
        /// </summary>
        public string Summary
        {
            get
            {
                var s = ContWarningFormatted;
                return string.IsNullOrEmpty(s) ? FirstWarningDistanceFormatted + (HideOnMap ? "\u2009/\u2009" + HiddenOnMapLabel : string.Empty)
                    : FirstWarningDistanceFormatted + "\u2009/\u2009" + s + (HideOnMap ? "\u2009/\u2009" + HiddenOnMapLabel : string.Empty);
            }
        }

        /// <summary>
        /// Creates an inactive profile with no name or codes, zero distances, no relative speed,
        /// and the default icon and colour. Both window positions start at -1, so
        /// DefaultWindowPosition starts true.
        /// </summary>
        public Alert()
        {
            Id = Guid.NewGuid();
            _Name = null;
            Codes = null;
            Active = false;
            _VariableDistanceWarning = false;
            _Priority = AlertPriority.None;
            _VoiceAlert = VoiceAlertType.None;
            _FirstWarningSound = "haydensashi";
            _ContWarningVocal = false;
            _ContWarningSound = "jobro";
            _Condition = null;
            _FirstWarningDistance = 0;
            _FirstWarningRelativeSpeed = double.NegativeInfinity;
            _ContWarningDistance = 0;
            _BeeperDistance = 0;
            _BeeperSpeed = 0;
            _IconIndex = DEFAULT_ICON_KEY;
            _ColorArgb = 0xD0D50000;
            _PopupWindowType = 2;
            _WindowPositionPortrait = -1;
            _WindowPositionLandscape = -1;
            _Units = UnitsType.Metric;
        }

        /// <summary>
        /// Creates an active High-priority profile in variable mode for one code, with distances
        /// set in meters per unit system. The imperial first warning is 804.672 m (2640 ft) and the
        /// continuous warning is 402.336 m (1320 ft). Icon and colour come from POIType for that
        /// code.
        /// </summary>
        public Alert(int code, string name, UnitsType units)
        {
            bool metric = units == UnitsType.Metric;
            Id = Guid.NewGuid();
            _Name = name;
            Codes = new int[] { code };
            Active = true;
            _VariableDistanceWarning = true;
            _Priority = AlertPriority.High;
            _VoiceAlert = VoiceAlertType.AllDistanceLast;
            _FirstWarningSound = "haydensashi";
            _ContWarningVocal = false;
            _ContWarningSound = "jobro";
            _Condition = null;
            _FirstWarningDistance = metric ? 825 : 804.672;
            _FirstWarningRelativeSpeed = double.NegativeInfinity;
            _ContWarningDistance = metric ? CW_DISTANCE_METRIC : 402.336;
            // In imperial units the beeper distance is twice the first warning, read back through
            // FirstWarningDistance after the field was set above, so this line must stay below it:
            // 2 x 804.672 = 1609.344 m.
            _BeeperDistance = metric ? 1600 : FirstWarningDistance * 2;
            // 20 or 10 is in the display unit's speed; see BeeperSpeedMetric.
            _BeeperSpeed = metric ? 20 : 10;
            _IconIndex = POIType.POITypeDefaultIcon(code);
            _ColorArgb = POIType.POITypeDefaultColor(code);
            _PopupWindowType = 2;
            _WindowPositionPortrait = -1;
            _WindowPositionLandscape = -1;
            _Units = units;
        }

        //for sample
        public Alert(string name, UnitsType units)
        {
            // Same values as the code-based constructor, but with no codes, and with the default
            // icon and colour instead of POIType lookups.
            bool metric = units == UnitsType.Metric;
            Id = Guid.NewGuid();
            _Name = name;
            Codes = null;
            Active = true;
            _VariableDistanceWarning = true;
            _Priority = AlertPriority.High;
            _VoiceAlert = VoiceAlertType.AllDistanceLast;
            _FirstWarningSound = "haydensashi";
            _ContWarningVocal = false;
            _ContWarningSound = "jobro";
            _Condition = null;
            _FirstWarningDistance = metric ? 825 : 804.672;
            _FirstWarningRelativeSpeed = double.NegativeInfinity;
            _ContWarningDistance = metric ? CW_DISTANCE_METRIC : 402.336;
            _BeeperDistance = metric ? 1600 : FirstWarningDistance * 2;
            _BeeperSpeed = metric ? 20 : 10;
            _IconIndex = DEFAULT_ICON_KEY;
            _ColorArgb = 0xD0D50000;
            _PopupWindowType = 2;
            _WindowPositionPortrait = -1;
            _WindowPositionLandscape = -1;
            _Units = units;
        }

        /// <summary>
        /// Like the two-argument code constructor but with a caller-chosen priority. A Low priority
        /// turns off the continuous warning and the beeper by zeroing their distances.
        /// </summary>
        public Alert(int code, string name, AlertPriority priority, UnitsType units)
        {
            bool metric = units == UnitsType.Metric;
            Id = Guid.NewGuid();
            _Name = name;
            Codes = new int[] { code };
            Active = true;
            _VariableDistanceWarning = true;
            _Priority = priority;
            _VoiceAlert = VoiceAlertType.AllDistanceLast;
            _FirstWarningSound = "haydensashi";
            _ContWarningVocal = false;
            _ContWarningSound = "jobro";
            _Condition = null;
            _FirstWarningDistance = metric ? 825 : 804.672;
            _FirstWarningRelativeSpeed = double.NegativeInfinity;
            if (priority != AlertPriority.Low)
            {
                _ContWarningDistance = metric ? CW_DISTANCE_METRIC : 402.336;
                _BeeperDistance = metric ? 1600 : FirstWarningDistance * 2;
            }
            else
            {
                _ContWarningDistance = 0;
                _BeeperDistance = 0;
            }
            _BeeperSpeed = metric ? 20 : 10;
            _IconIndex = POIType.POITypeDefaultIcon(code);
            _ColorArgb = POIType.POITypeDefaultColor(code);
            _PopupWindowType = 2;
            _WindowPositionPortrait = -1;
            _WindowPositionLandscape = -1;
            _Units = units;
        }

        /// <summary>
        /// Reads a profile element in the form ToXml writes. Child elements are matched by local
        /// name, so namespaces are ignored and the first match wins. A missing or unparsable
        /// element leaves its field at the type default (false, zero, null) rather than at the
        /// other constructors' defaults. Units are never read from XML; the caller's units are
        /// stored. A null element sets nothing at all.
        /// </summary>
        public Alert(XElement xElement, UnitsType units)
        {
            if (xElement is not null)
            {
                _ = new System.Globalization.DateTimeFormatInfo();
                // A newly constructed NumberFormatInfo has culture-independent defaults with "."
                // as the decimal point, matching the one ToXml formats with, so saved numbers read
                // back the same whatever the current culture.
                System.Globalization.NumberFormatInfo InvariantNfi = new System.Globalization.NumberFormatInfo();

                var si = xElement.Attribute("Id");
                // A saved profile keeps its identity across a load; a missing or malformed
                // attribute gets a fresh Guid instead.
                if (si != null && Guid.TryParse(si.Value, out Guid id))
                {
                    Id = id;
                }
                else
                {
                    Id = Guid.NewGuid();
                }

                var el = xElement.Elements();

                var x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "Name") == 0);
                if (x != null)
                {
                    _Name = x.Value.Trim();
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "Codes") == 0);
                if (x != null)
                {
                    // Goes through CodesString so the same parsing and null-for-blank rule apply;
                    // the empty Codes element that ToXml writes for null Codes reads back as null.
                    CodesString = x.Value.Trim();
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "Active") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim().ToLower();
                    // Any text other than false or 0 (case-insensitive) counts as true, so True
                    // from ToXml and 1 both work, and an empty element is also true.
                    Active = s != "false" && s != "0";
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "VariableDistanceWarning") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim().ToLower();
                    _VariableDistanceWarning = s != "false" && s != "0";
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "VoiceAlert") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    // Numbers outside the enum range, None through AllLimitLast, are ignored and
                    // leave the field at its type default; Priority below is limited the same way,
                    // to None through 3.
                    if (int.TryParse(s, out int i) && i >= (int)VoiceAlertType.None && i <= (int)VoiceAlertType.AllLimitLast)
                    {
                        _VoiceAlert = (VoiceAlertType)i;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "Priority") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (int.TryParse(s, out int i) && i >= (int)AlertPriority.None && i <= 3)
                    {
                        _Priority = (AlertPriority)i;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "FirstWarningSound") == 0);
                if (x != null)
                {
                    // The sounds go through their properties, unlike most fields here, so change
                    // notifications are raised during construction.
                    FirstWarningSound = x.Value.Trim();
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "ContWarningVocal") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim().ToLower();
                    _ContWarningVocal = s != "false" && s != "0";
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "ContWarningSound") == 0);
                if (x != null)
                {
                    ContWarningSound = x.Value.Trim();
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "Condition") == 0);
                if (x != null)
                {
                    Condition = x.Value.Trim();
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "FirstWarningDistance") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    // NumberStyles.Number allows a sign, thousands separators and a decimal point
                    // but no exponent, and the invariant format info fixes "." as the decimal
                    // point.
                    if (double.TryParse(s, System.Globalization.NumberStyles.Number, InvariantNfi, out double d))
                    {
                        _FirstWarningDistance = d;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "FirstWarningRelativeSpeed") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    // ToXml writes negative infinity with the same NumberFormatInfo symbol, so
                    // this exact comparison restores it. Any other unparsable text also falls back
                    // to negative infinity.
                    if(s == InvariantNfi.NegativeInfinitySymbol)
                    {
                        _FirstWarningRelativeSpeed = double.NegativeInfinity;
                    }
                    else if(double.TryParse(s, System.Globalization.NumberStyles.Number, InvariantNfi, out double d))
                    {
                        _FirstWarningRelativeSpeed = d;
                    }
                    else
                    {
                        _FirstWarningRelativeSpeed = double.NegativeInfinity;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "ContWarningDistance") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (double.TryParse(s, System.Globalization.NumberStyles.Number, InvariantNfi, out double d))
                    {
                        _ContWarningDistance = d;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "BeeperDistance") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (double.TryParse(s, System.Globalization.NumberStyles.Number, InvariantNfi, out double d))
                    {
                        _BeeperDistance = d;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "BeeperSpeed") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (double.TryParse(s, System.Globalization.NumberStyles.Number, InvariantNfi, out double d))
                    {
                        _BeeperSpeed = d;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "IconIndex") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (int.TryParse(s, out int i))
                    {
                        _IconIndex = i;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "ColorArgb") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    // Parsed as hex to match ToXml's X8 output; HexNumber does not accept a 0x
                    // prefix.
                    if (uint.TryParse(s, System.Globalization.NumberStyles.HexNumber, InvariantNfi, out uint ui))
                    {
                        _ColorArgb = ui;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "HideOnMap") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim().ToLower();
                    // ToXml writes 1 or 0 here, both of which this rule reads correctly.
                    HideOnMap = s != "false" && s != "0";
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "WarningWindowType") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    // Accepts 0 and 2 through 6. The value 1, and anything else, keeps the current
                    // value, which is the type default 0 here.
                    if (int.TryParse(s, out int i) && i >= 0 && i != 1 && i <= 6)
                    {
                        _PopupWindowType = i;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "WindowPositionPortrait") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (long.TryParse(s, out long l))
                    {
                        _WindowPositionPortrait = l;
                    }
                }

                x = el.FirstOrDefault(x => string.Compare(x.Name.LocalName, "WindowPositionLandscape") == 0);
                if (x != null)
                {
                    string s = x.Value.Trim();
                    if (long.TryParse(s, out long l))
                    {
                        _WindowPositionLandscape = l;
                    }
                }

                // Units come only from the argument, and the stored meter distances are not
                // converted here.
                _Units = units;
            }
        }

        /// <summary>
        /// Copies every stored setting under a fresh Id. Codes is duplicated with ToArray, so
        /// editing one array leaves the other alone. No notifications are raised, and
        /// HasDangerousParameters is not copied.
        /// </summary>
        public Alert(Alert alert)
        {
            Id = Guid.NewGuid();
            _Name = alert.Name;
            Codes = alert.Codes?.ToArray();
            Active = alert.Active;
            _Priority = alert.Priority;
            _VariableDistanceWarning = alert.VariableDistanceWarning;
            _VoiceAlert = alert.VoiceAlert;
            _FirstWarningSound = alert.FirstWarningSound;
            _ContWarningVocal = alert.ContWarningVocal;
            _ContWarningSound = alert.ContWarningSound;
            _Condition = alert.Condition;
            _FirstWarningDistance = alert.FirstWarningDistance;
            _FirstWarningRelativeSpeed = alert.FirstWarningRelativeSpeed;
            _ContWarningDistance = alert.ContWarningDistance;
            _BeeperDistance = alert.BeeperDistance;
            _BeeperSpeed = alert.BeeperSpeed;
            _IconIndex = alert.IconIndex;
            _ColorArgb = alert.ColorArgb;
            _HideOnMap = alert.HideOnMap;
            _PopupWindowType = alert.PopupWindowType;
            _WindowPositionPortrait = alert.WindowPositionPortrait;
            _WindowPositionLandscape = alert.WindowPositionLandscape;
            _Units = alert.Units;
        }

        /// <summary>
        /// False when Codes is null; otherwise a linear search of the array.
        /// </summary>
        public bool AppliedToCode(int code)
        {
            return Codes != null && Codes.Contains(code);
        }

        /// <summary>
        /// Overwrites every setting, Id included, by writing the backing fields directly, so no
        /// unit conversion or clamping runs. Afterwards it raises notifications only for Name,
        /// Summary, IconIndex, ColorArgb, HideOnMap and PopupWindowType.
        /// </summary>
        public void CopyFrom(Alert alert)
        {
            Id = alert.Id;
            _Name = alert.Name;
            Codes = alert.Codes?.ToArray();
            Active = alert.Active;
            _VariableDistanceWarning = alert.VariableDistanceWarning;
            _Priority = alert.Priority;
            _VoiceAlert = alert.VoiceAlert;
            _FirstWarningSound = alert.FirstWarningSound;
            _ContWarningVocal = alert.ContWarningVocal;
            _ContWarningSound = alert.ContWarningSound;
            _Condition = alert.Condition;
            _FirstWarningDistance = alert.FirstWarningDistance;
            _FirstWarningRelativeSpeed = alert.FirstWarningRelativeSpeed;
            _ContWarningDistance = alert.ContWarningDistance;
            _BeeperDistance = alert.BeeperDistance;
            _BeeperSpeed = alert.BeeperSpeed;
            _IconIndex = alert.IconIndex;
            _ColorArgb = alert.ColorArgb;
            _HideOnMap = alert.HideOnMap;
            _PopupWindowType = alert.PopupWindowType;
            _WindowPositionPortrait = alert.WindowPositionPortrait;
            _WindowPositionLandscape = alert.WindowPositionLandscape;
            _Units = alert.Units;

            NotifyPropertyChanged("Name");
            NotifyPropertyChanged("Summary");
            NotifyPropertyChanged("IconIndex");
            NotifyPropertyChanged("ColorArgb");
            NotifyPropertyChanged("HideOnMap");
            NotifyPropertyChanged("PopupWindowType");
        }

        /// <summary>
        /// Copies only the settings named in parameters. When all is false, VoiceAlert, both
        /// sounds, the distances, BeeperSpeed, FirstWarningRelativeSpeed and PopupWindowType are
        /// overwritten only if this profile already has them set (non-None, non-empty, positive,
        /// finite or non-zero). For example, with FirstWarningDistance requested, all false and the
        /// target at 0, the target stays 0. Units is copied without reconverting the meter
        /// distances.
        /// </summary>
        public void CopyFrom(Alert alert, HashSet<string> parameters, bool all)
        {
            if (parameters.Contains("Id"))
            {
                Id = alert.Id;
            }
            if (parameters.Contains("Name"))
            {
                _Name = alert.Name;
            }
            if (parameters.Contains("Codes"))
            {
                Codes = alert.Codes != null ? alert.Codes.ToArray() : null;
            }
            if (parameters.Contains("Active"))
            {
                Active = alert.Active;
            }
            if (parameters.Contains("VariableDistanceWarning"))
            {
                _VariableDistanceWarning = alert.VariableDistanceWarning;
            }
            if (parameters.Contains("Priority"))
            {
                _Priority = alert.Priority;
            }
            if (parameters.Contains("VoiceAlert") && (all || _VoiceAlert != VoiceAlertType.None))
            {
                _VoiceAlert = alert.VoiceAlert;
            }
            if (parameters.Contains("FirstWarningSound") && (all || !string.IsNullOrEmpty(_FirstWarningSound)))
            {
                _FirstWarningSound = alert.FirstWarningSound;
            }
            if (parameters.Contains("ContWarningVocal"))
            {
                _ContWarningVocal = alert._ContWarningVocal;
            }
            if (parameters.Contains("ContWarningSound") && (all || !string.IsNullOrEmpty(_ContWarningSound)))
            {
                _ContWarningSound = alert.ContWarningSound;
            }
            if (parameters.Contains("Condition"))
            {
                _Condition = alert.Condition;
            }
            if (parameters.Contains("FirstWarningDistance") && (all || _FirstWarningDistance > 0))
            {
                _FirstWarningDistance = alert.FirstWarningDistance;
            }
            if (parameters.Contains("FirstWarningRelativeSpeed") && (all || !double.IsInfinity(_FirstWarningRelativeSpeed)))
            {
                _FirstWarningRelativeSpeed = alert.FirstWarningRelativeSpeed;
            }
            if (parameters.Contains("ContWarningDistance") && (all || _ContWarningDistance > 0))
            {
                _ContWarningDistance = alert.ContWarningDistance;
            }
            if (parameters.Contains("BeeperDistance") && (all || _BeeperDistance > 0))
            {
                _BeeperDistance = alert.BeeperDistance;
            }
            if (parameters.Contains("BeeperSpeed") && (all || _BeeperSpeed > 0))
            {
                _BeeperSpeed = alert.BeeperSpeed;
            }
            if (parameters.Contains("IconIndex"))
            {
                _IconIndex = alert.IconIndex;
            }

            if (parameters.Contains("ColorArgb"))
            {
                _ColorArgb = alert.ColorArgb;
            }

            if (parameters.Contains("HideOnMap"))
            {
                _HideOnMap = alert.HideOnMap;
            }

            if (parameters.Contains("PopupWindowType") && (all || _PopupWindowType != 0))
            {
                _PopupWindowType = alert.PopupWindowType;
            }
            
            // Window positions are copied only when the popup types match after the step above.
            // The WindowPosition key below copies both positions regardless of popup type.
            if(_PopupWindowType == alert.PopupWindowType)
            {
                if (parameters.Contains("WindowPositionPortrait"))
                {
                    _WindowPositionPortrait = alert.WindowPositionPortrait;
                }
                if (parameters.Contains("WindowPositionLandscape"))
                {
                    _WindowPositionLandscape = alert.WindowPositionLandscape;
                }
            }

            if(parameters.Contains("Units"))
            {
                _Units = alert.Units;
            }
            if (parameters.Contains("WindowPosition"))
            {
                _WindowPositionPortrait = alert.WindowPositionPortrait;
                _WindowPositionLandscape = alert.WindowPositionLandscape;
            }
            
            NotifyPropertyChanged("Name");
            NotifyPropertyChanged("Summary");
            NotifyPropertyChanged("IconIndex");
            NotifyPropertyChanged("ColorArgb");
            NotifyPropertyChanged("HideOnMap");
            NotifyPropertyChanged("PopupWindowType");
        }

        /// <summary>
        /// Resets both orientations to -1, and raises DefaultWindowPosition only if it was false
        /// before, that is, when at least one position had been saved.
        /// </summary>
        public void SetDefaultWindowPosition()
        {
            bool f = _WindowPositionPortrait >= 0 || _WindowPositionLandscape >= 0;
            _WindowPositionPortrait = -1;
            _WindowPositionLandscape = -1;
            if (f)
            {
                NotifyPropertyChanged("DefaultWindowPosition");
            }
        }

        /// <summary>
        /// Applies the same rounding as the Units setter, but for the current units, pulling freely
        /// entered distances onto steps. For example, in variable metric mode 830 m gives 830 /
        /// 27.78 = 29.88, x27.78 / 25 = 33.2, which rounds to 33, so 825 m.
        /// </summary>
        public void SetFriendlyDistanceValues()
        {
            //convert distances
            if(_VariableDistanceWarning)
            {
                double dMetric = FirstWarningDistance / (_Units == UnitsType.Metric ? 27.77777777777778 : 26.822400000000002);
                switch (_Units)
                {
                    case UnitsType.Imperial1:
                        FirstWarningDistance = Math.Round(dMetric * 88 / 50) * 50 / METERS_TO_FEET;
                        break;
                    case UnitsType.Imperial2:
                        FirstWarningDistance = Math.Round(dMetric * (88d / 3) / 20) * 20 / METERS_TO_YARDS;
                        break;
                    default:
                        FirstWarningDistance = Math.Round(dMetric * 27.77777777777778 / 25) * 50 / 2;
                        break;
                }
            }
            else
            {
                // Fixed mode snaps to the coarse step, so in metric 437 m becomes 450 m.
                FirstWarningDistance = StickDistanceToMarkerMetric(FirstWarningDistance, _Units, false);
            }

            ContWarningDistance = StickDistanceToMarkerMetric(ContWarningDistance, _Units, _VariableDistanceWarning);
            BeeperDistance = StickDistanceToMarkerMetric(BeeperDistance, _Units, _VariableDistanceWarning);

            if (ContWarningDistance > FirstWarningDistance)
            {
                ContWarningDistance = FirstWarningDistance;
            }

            if (BeeperDistance > FirstWarningDistance && !_VariableDistanceWarning)
            {
                BeeperDistance = FirstWarningDistance;
            }
        }

        /// <summary>
        /// Converts meters to this profile's display unit: feet for Imperial1, yards for Imperial2,
        /// and unchanged otherwise.
        /// </summary>
        public double FromMetricDistance(double x)
        {
            switch (Units)
            {
                case UnitsType.Imperial1:
                    return x * METERS_TO_FEET;
                case UnitsType.Imperial2:
                    return x * METERS_TO_YARDS;
                default:
                    return x;
            }
        }

        /// <summary>
        /// Inverse of FromMetricDistance; the static overload does the same for an explicit units
        /// value.
        /// </summary>
        public double ToMetricDistance(double x)
        {
            switch (Units)
            {
                case UnitsType.Imperial1:
                    return x / METERS_TO_FEET;
                case UnitsType.Imperial2:
                    return x / METERS_TO_YARDS;
                default:
                    return x;
            }
        }

        /// <summary>
        /// Writes one tab-indented element named after the runtime type, with any generic arity
        /// after a backtick cut off, so a subclass writes its own name. Numbers use a
        /// culture-independent NumberFormatInfo so the XML constructor reads them back. Name and
        /// Condition sit in CDATA, and booleans come out as True or False except HideOnMap, which
        /// is written as 1 or 0. Null Codes gives an empty element.
        /// </summary>
        public string ToXml()
        {
            var nfi = new System.Globalization.NumberFormatInfo();

            var ss = GetType().Name;
            int i = ss.IndexOf('`');
            if (i > 0)
                ss = ss.Substring(0, i);
            
            return string.Format(nfi, "\t<{0} Id=\"{1}\">" +
                "\r\n\t\t<Name><![CDATA[{2}]]></Name>" +
                "\r\n\t\t<Codes>{3}</Codes>" +
                "\r\n\t\t<Active>{4}</Active>" +
                "\r\n\t\t<VariableDistanceWarning>{5}</VariableDistanceWarning>" +
                "\r\n\t\t<Priority>{6}</Priority>" +
                "\r\n\t\t<VoiceAlert>{7}</VoiceAlert>" +
                "\r\n\t\t<FirstWarningSound>{8}</FirstWarningSound>" +
                "\r\n\t\t<ContWarningVocal>{9}</ContWarningVocal>" +
                "\r\n\t\t<ContWarningSound>{10}</ContWarningSound>" +
                "\r\n\t\t<Condition><![CDATA[{11}]]></Condition>" +
                "\r\n\t\t<FirstWarningDistance>{12}</FirstWarningDistance>" +
                "\r\n\t\t<FirstWarningRelativeSpeed>{13}</FirstWarningRelativeSpeed>" +
                "\r\n\t\t<ContWarningDistance>{14}</ContWarningDistance>" +
                "\r\n\t\t<BeeperDistance>{15}</BeeperDistance>" +
                "\r\n\t\t<BeeperSpeed>{16}</BeeperSpeed>" +
                "\r\n\t\t<IconIndex>{17}</IconIndex>" +
                "\r\n\t\t<ColorArgb>{18:X8}</ColorArgb>" +
                "\r\n\t\t<HideOnMap>{19}</HideOnMap>" +
                "\r\n\t\t<WarningWindowType>{20}</WarningWindowType>" +
                "\r\n\t\t<WindowPositionPortrait>{21}</WindowPositionPortrait>" +
                "\r\n\t\t<WindowPositionLandscape>{22}</WindowPositionLandscape>" +
                "\r\n\t</{0}>",
            ss, Id, Name, CodesString, Active, VariableDistanceWarning, (int)Priority, (int)VoiceAlert, FirstWarningSound, ContWarningVocal, ContWarningSound, Condition, FirstWarningDistance, FirstWarningRelativeSpeed, ContWarningDistance, BeeperDistance, BeeperSpeed, IconIndex, ColorArgb, HideOnMap ? 1 : 0, PopupWindowType, WindowPositionPortrait, WindowPositionLandscape);
            
        }

        /// <summary>
        /// True if any of these holds: considerActive is set and the profile is inactive; codes
        /// contains a code missing from Codes, with null Codes counted as empty; the first warning
        /// distance is zero; or there is neither a first sound nor a voice and the continuous
        /// warning has no distance or no sound. For example, codes [5, 7] against Codes [5] leave 7
        /// after Except, so the result is true.
        /// </summary>
        public bool CheckDangerousParameters(bool considerActive, int[] codes)
        {
            return (considerActive && !Active) ||
                (codes != null && codes.Except(Codes ?? Array.Empty<int>()).Any()) ||
                FirstWarningDistance == 0 ||
                ((string.IsNullOrEmpty(FirstWarningSound) && VoiceAlert == VoiceAlertType.None)
                    && (ContWarningDistance == 0 || string.IsNullOrEmpty(ContWarningSound)));
        }

        /// <summary>
        /// Empty override: this profile does nothing when the data context changes.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
        }
        #region Static
        /// <summary>
        /// Integer absolute value used by the marker-proximity tests in StickDistanceToMarker.
        /// </summary>
        protected static int Abs(int x)
        {
            if (x < 0)
                return -x;
            return x;
        }

        /// <summary>
        /// These null-tolerant helpers fall back to defaults when no alert is given: variable
        /// distance on, a first warning of 800 m or 804.672 m, a continuous warning of 400 m or
        /// 402.336 m, not silent, and Medium priority.
        /// </summary>
        public static bool VarDistanceWarning(Alert alert)
        {
            return alert == null || alert.VariableDistanceWarning;
        }

        public static double FirstWarningDistanceMetric(Alert alert, UnitsType units)
        {
            if(alert != null)
                return alert.FirstWarningDistance;
            return units == UnitsType.Metric ? FW_DISTANCE_METRIC : 804.672;
        }

        public static double ContWarningDistanceMetric(Alert alert, UnitsType units)
        {
            if (alert != null)
                return alert.ContWarningDistance;
            return units == UnitsType.Metric ? CW_DISTANCE_METRIC : 402.336;
        }

        public static bool IsSilent(Alert alert)
        {
            return alert != null && alert.VoiceAlert == VoiceAlertType.None;
        }

        public static AlertPriority GetPriority(Alert alert)
        {
            return alert != null ? alert.Priority : AlertPriority.Medium;
        }

        /// <summary>
        /// DescriptionItems is laid out in groups of three per units value, each holding the short
        /// distance, long distance and speed labels, with seconds at index 9. This picks 3 x
        /// (int)units + 2, so the enum's numeric values must follow the group order.
        /// </summary>
        public static string SpeedUnitsLabel(UnitsType units)
        {
            return DescriptionItems[3 * (int)units + 2];
        }

        /// <summary>
        /// Adds an explicit + for zero and positive values, since F0 already prints the minus sign
        /// for negatives; 12.6 gives +13 and -4.2 gives -4.
        /// </summary>
        public static string FormatSpeedExcess(double excess, UnitsType units)
        {
            if(excess < 0)
            {
                return $"{excess:F0}\u200A{SpeedUnitsLabel(units)}";
            }
            else
            {
                return $"+{excess:F0}\u200A{SpeedUnitsLabel(units)}";
            }
        }

        /// <summary>
        /// Same as FormatSpeedExcess, but returns null for negative infinity, the no-speed marker.
        /// </summary>
        public static string FormatRelativeSpeed(double speed, UnitsType units)
        {
            if (double.IsNegativeInfinity(speed))
            {
                return null;
            }
            else if (speed < 0)
            {
                return $"{speed:F0}\u200A{SpeedUnitsLabel(units)}";
            }
            else
            {
                return $"+{speed:F0}\u200A{SpeedUnitsLabel(units)}";
            }
        }

        /// <summary>
        /// Prints no sign, unlike the other speed formatters.
        /// </summary>
        public static string FormatBeeperSpeed(double speed, UnitsType units)
        {
            return $"{speed:F0}\u200A{SpeedUnitsLabel(units)}";
        }

        /// <summary>
        /// Takes meters. Metric shows whole meters, or kilometers with two decimals when shortened
        /// and at least 1000, so 1250 gives 1.25 km. Imperial rounds to feet first and prints mile
        /// fractions for exactly 660, 1320, 2640, 3960, 5280 and 6600 ft.
        /// StickDistanceToMarkerMetric snaps nearby values to meter amounts that round to these
        /// foot counts.
        /// </summary>
        public static string FormatDistance(double distance, UnitsType units, bool showUnits, bool shortened = true)
        {
            string s;
            if (units == UnitsType.Metric)
            {
                if (shortened && distance >= 1000)
                    s = $"{(distance / 1000):F2}\u200A{DescriptionItems[1]}";
                else if (showUnits)
                    s = $"{distance:F0}\u200A{DescriptionItems[0]}";
                else
                    s = $"{distance:F0}";
            }
            else
            {
                // The fraction test uses feet for both imperial modes. The yard markers 220, 440,
                // 880, 1320, 1760 and 2200 are the same lengths, so they land on these cases too.
                int d = (int)Math.Round(distance * METERS_TO_FEET);
                switch (d)
                {
                    case 660:
                        s = "⅛" + (showUnits ? $"\u2009{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    case 1320:
                        s = "¼" + (showUnits ? $"\u2009{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    case 2640:
                        s = "½" + (showUnits ? $"\u2009{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    case 3960:
                        s = "¾" + (showUnits ? $"\u2009{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    case 5280:
                        s = "1" + (showUnits ? $"\u200A{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    case 6600:
                        s = "1¼" + (showUnits ? $"\u2009{DescriptionItems[3 * (int)units + 1]}" : "");
                        break;
                    default:
                        // Below half a mile, Imperial1 shows whole feet. From half a mile up, the
                        // shortened form prints miles with two decimals using floating division
                        // (3281 ft gives 0.62 mi). The long form splits a mile or more with
                        // integer division and remainder, so 5577 ft gives 1 mi 297 ft.
                        if (units == UnitsType.Imperial1)
                        {
                            if (d < 2640)
                            {
                                s = $"{d}" + (showUnits ? $"\u200A{DescriptionItems[3]}" : "");
                            }
                            else if (shortened)
                            {
                                s = $"{(d / FEET_IN_MILE):F2}" + (showUnits ? $"\u200A{DescriptionItems[4]}" : "");
                            }
                            else if (d >= 5280)
                            {
                                s = $"{d / 5280}" + $"\u200A{DescriptionItems[4]}" + $"\u2009{d % 5280}" + $"\u200A{DescriptionItems[3]}";
                            }
                            else
                            {
                                s = $"{d}\u200A{DescriptionItems[3]}";
                            }
                        }
                        else
                        {
                            // Imperial2 repeats the scheme in yards, with half a mile at 880 yd;
                            // 1000 m rounds to 1094 yd, which shortened is 0.62 mi.
                            int dy = (int)Math.Round(distance * METERS_TO_YARDS);
                            if (dy < 880)
                            {
                                s = $"{dy}" + (showUnits ? $"\u200A{DescriptionItems[6]}" : "");
                            }
                            else if (shortened)
                            {
                                s = $"{(dy / YARDS_IN_MILE):F2}" + (showUnits ? $"\u200A{DescriptionItems[7]}" : "");
                            }
                            else if (dy >= 1760)
                            {
                                s = $"{dy / 1760}" + $"\u200A{DescriptionItems[7]}" + $"\u2009{dy % 1760}" + $"\u200A{DescriptionItems[6]}";
                            }
                            else
                            {
                                s = $"{dy}\u200A{DescriptionItems[6]}";
                            }
                        }
                        break;
                }
            }

            return s;
        }

        /// <summary>
        /// Doubles the distance, caps it at the unit's maximum in meters, then snaps the result. In
        /// metric, 600 m gives 1200 m, and 1200 m doubles to 2400, which is capped to 2000.
        /// </summary>
        public static double UpperRangeLimitMetric(double distance, UnitsType units, bool smallStep)
        {
            double d = distance * 2;
            if (units == UnitsType.Metric)
            {
                if (d > MAX_DISTANCE_METRIC)
                {
                    d = MAX_DISTANCE_METRIC;
                }
            }
            else
            {
                if (d > 2011.6800000000003)
                {
                    d = 2011.6800000000003;
                }
            }
            return StickDistanceToMarkerMetric(d, units, smallStep);
        }

        /// <summary>
        /// Integer counterpart working in the display unit. A doubled value above the cap returns
        /// the cap without snapping; any other value goes through StickDistanceToMarker, so 1700 ft
        /// doubles to 3400 and stays 3400 with step 100.
        /// </summary>
        public static int UpperRangeLimit(int distance, UnitsType units, bool smallStep)
        {
            int d = distance * 2;
            switch (units)
            {
                case UnitsType.Imperial1:
                    return d > MAX_DISTANCE_IMPERIAL_FEET_INT ? MAX_DISTANCE_IMPERIAL_FEET_INT : StickDistanceToMarker(d, units, smallStep);
                case UnitsType.Imperial2:
                    return d > MAX_DISTANCE_IMPERIAL_YARDS_INT ? MAX_DISTANCE_IMPERIAL_YARDS_INT : StickDistanceToMarker(d, units, smallStep);
                default:
                    return d > MAX_DISTANCE_METRIC_INT ? MAX_DISTANCE_METRIC_INT : StickDistanceToMarker(d, units, smallStep);
            }
        }

        /// <summary>
        /// Rounds meters to the step of the given unit: the step is halved when smallStep is set,
        /// except that Imperial2 uses 20 yd in place of 50. The result is capped at the maximum,
        /// and for imperial units a value within one step of a mile-fraction marker snaps to that
        /// marker's exact meter amount. Math.Round's default rounds exact halves to even.
        /// </summary>
        public static double StickDistanceToMarkerMetric(double distance, UnitsType units, bool smallStep)
        {
            double dst;
            if (units == UnitsType.Metric)
            {
                double step = smallStep ? DISTANCE_STEP_METRIC / 2 : DISTANCE_STEP_METRIC;
                dst = Math.Round(distance / step) * step;
                if (dst > MAX_DISTANCE_METRIC)
                {
                    dst = MAX_DISTANCE_METRIC;
                }
            }
            else if (units == UnitsType.Imperial1)
            {
                double step = smallStep ? DISTANCE_STEP_IMPERIAL_FEET / 2 : DISTANCE_STEP_IMPERIAL_FEET;
                // For example, with Imperial1 and the coarse step, 400 m is 1312.3 ft, and /100
                // rounds to 13, giving 1300 ft. Being within 100 ft of 1320, it becomes 402.336 m,
                // which FormatDistance shows as a quarter mile.
                dst = Math.Round(distance / step * METERS_TO_FEET) * step / METERS_TO_FEET;
                if (dst > 2011.6800000000003)
                {
                    dst = 2011.6800000000003;
                }
                // distance is reused for the rounded value in feet, so the marker tests compare
                // the snapped value, not the raw input.
                distance = dst * METERS_TO_FEET;
                if (Math.Abs(distance - 660) < step)
                {
                    dst = 201.16800000000003;
                }
                else if (Math.Abs(distance - 1320) < step)
                {
                    dst = 402.33600000000007;
                }
                else if (Math.Abs(distance - 2640) < step)
                {
                    dst = 804.6720000000001;
                }
                else if (Math.Abs(distance - 3960) < step)
                {
                    dst = 1207.008;
                }
                else if (Math.Abs(distance - FEET_IN_MILE) < step)
                {
                    dst = 1609.3440000000003;
                }
            }
            else
            {
                // For example, with Imperial2 and the coarse step, 500 m is 546.8 yd, and /50
                // rounds to 11, giving 550 yd or 502.92 m. No marker is within 50 yd, so that
                // value is kept.
                double step = smallStep ? 20 : DISTANCE_STEP_IMPERIAL_YARDS;
                dst = Math.Round(distance / step * METERS_TO_YARDS) * step / METERS_TO_YARDS;
                if (dst > 2011.6800000000003)
                {
                    dst = 2011.6800000000003;
                }
                distance = dst * METERS_TO_YARDS;
                if (Math.Abs(distance - 220) < step)
                {
                    dst = 201.16800000000003;
                }
                else if (Math.Abs(distance - 440) < step)
                {
                    dst = 402.33600000000007;
                }
                else if (Math.Abs(distance - 880) < step)
                {
                    dst = 804.6720000000001;
                }
                else if (Math.Abs(distance - 1320) < step)
                {
                    dst = 1207.0080000000003;
                }
                else if (Math.Abs(distance - YARDS_IN_MILE) < step)
                {
                    dst = 1609.3440000000003;
                }
            }

            return dst;
        }

        /// <summary>
        /// Integer version working in the display unit. It rounds half up through the remainder
        /// rather than calling Math.Round, so with the metric step of 50, 1274 gives 1250 and 1275
        /// gives 1300.
        /// </summary>
        public static int StickDistanceToMarker(int distance, UnitsType units, bool smallStep)
        {
            int dst;
            if (units == UnitsType.Metric)
            {
                int step = smallStep ? DISTANCE_STEP_METRIC_INT / 2 : DISTANCE_STEP_METRIC_INT;
                int rest = distance % step;
                dst = ((distance / step) + (rest >= step / 2 ? 1 : 0)) * step;
                if (dst > MAX_DISTANCE_METRIC_INT)
                {
                    dst = MAX_DISTANCE_METRIC_INT;
                }
            }
            else if (units == UnitsType.Imperial1)
            {
                int step = smallStep ? DISTANCE_STEP_IMPERIAL_FEET_INT / 2 : DISTANCE_STEP_IMPERIAL_FEET_INT;
                // Past one mile the grid restarts at 5280 ft, so steps count from the mile: 5430
                // with step 100 is 150 over, which rounds up to 200, giving 5480.
                if (distance > 5280)
                {
                    distance -= 5280;
                    int rest = distance % step;
                    dst = (distance / step + (rest >= step / 2 ? 1 : 0)) * step;
                    dst += 5280;
                    // distance is restored so the marker tests below compare the caller's value.
                    distance += 5280;
                }
                else
                {
                    int rest = distance % step;
                    dst = (distance / step + (rest >= step / 2 ? 1 : 0)) * step;
                }

                if (dst > MAX_DISTANCE_IMPERIAL_FEET_INT)
                {
                    dst = MAX_DISTANCE_IMPERIAL_FEET_INT;
                }

                // A value within one step of a mile-fraction marker or of the maximum snaps onto
                // it, overriding the rounding, so 1290 with step 100 becomes 1320.
                if (Abs(distance - 660) < step)
                {
                    dst = 660;
                }
                else if (Abs(distance - 1320) < step)
                {
                    dst = 1320;
                }
                else if (Abs(distance - 2640) < step)
                {
                    dst = 2640;
                }
                else if (Abs(distance - 3960) < step)
                {
                    dst = 3960;
                }
                else if (Abs(distance - 5280) < step)
                {
                    dst = 5280;
                }
                else if (Abs(distance - MAX_DISTANCE_IMPERIAL_FEET_INT) < step)
                {
                    dst = MAX_DISTANCE_IMPERIAL_FEET_INT;
                }
            }
            else
            {
                int step = smallStep ? 20 : DISTANCE_STEP_IMPERIAL_YARDS_INT;
                // Same scheme in yards, with the mile at 1760 yd and a step of 50, or 20 when
                // smallStep is set.
                if (distance > 1760)
                {
                    distance -= 1760;
                    int rest = distance % step;
                    dst = (distance / step + (rest >= step / 2 ? 1 : 0)) * step;
                    dst += 1760;
                    distance += 1760;
                }
                else
                {
                    int rest = distance % step;
                    dst = (distance / step + (rest >= step / 2 ? 1 : 0)) * step;
                }

                if (dst > MAX_DISTANCE_IMPERIAL_YARDS_INT)
                {
                    dst = MAX_DISTANCE_IMPERIAL_YARDS_INT;
                }

                if (Abs(distance - 220) < step)
                {
                    dst = 220;
                }
                else if (Abs(distance - 440) < step)
                {
                    dst = 440;
                }
                else if (Abs(distance - 880) < step)
                {
                    dst = 880;
                }
                else if (Abs(distance - 1320) < step)
                {
                    dst = 1320;
                }
                else if (Abs(distance - 1760) < step)
                {
                    dst = 1760;
                }
                else if (Abs(distance - MAX_DISTANCE_IMPERIAL_YARDS_INT) < step)
                {
                    dst = MAX_DISTANCE_IMPERIAL_YARDS_INT;
                }
            }

            return dst;
        }

        public static double ToMetricDistance(double x, UnitsType units)
        {
            switch (units)
            {
                case UnitsType.Imperial1:
                    return x / METERS_TO_FEET;
                case UnitsType.Imperial2:
                    return x / METERS_TO_YARDS;
                default:
                    return x;
            }
        }

        /// <summary>
        /// Divides by MILE_TO_KM for non-metric units and is the inverse of FromMetricSpeed, so 10
        /// becomes about 16.09 and converts back to 10.
        /// </summary>
        public static double ToMetricSpeed(double x, UnitsType units)
        {
            return units == UnitsType.Metric ? x : x / MILE_TO_KM;
        }

        public static double FromMetricSpeed(double x, UnitsType units)
        {
            return units == UnitsType.Metric ? x : x * MILE_TO_KM;
        }

        /// <summary>
        /// Both imperial maxima are 2011.68 m, the same length as 6600 ft or 2200 yd, matching
        /// MaxDistance's display-unit values.
        /// </summary>
        public static double MaxDistanceMetric(UnitsType units)
        {
            switch (units)
            {
                case UnitsType.Imperial1:
                    return 2011.6800000000003;
                case UnitsType.Imperial2:
                    return 2011.6800000000003;
                default:
                    return MAX_DISTANCE_METRIC;
            }
        }

        public static int MaxDistance(UnitsType units)
        {
            switch (units)
            {
                case UnitsType.Imperial1:
                    return MAX_DISTANCE_IMPERIAL_FEET_INT;
                case UnitsType.Imperial2:
                    return MAX_DISTANCE_IMPERIAL_YARDS_INT;
                default:
                    return MAX_DISTANCE_METRIC_INT;
            }
        }

        /// <summary>
        /// A position packs two ints into one long, y in the high 32 bits and x in the low 32.
        /// MakePositionXY(100, 200) gives (200 &lt;&lt; 32) + 100, from which GetPositionX masks
        /// back 100 and GetPositionY shifts out 200.
        /// </summary>
        public static int GetPositionX(long position)
        {
            return (int)(position & 0x00000000FFFFFFFF);
        }

        public static int GetPositionY(long position)
        {
            return (int)(position >> 32);
        }

        public static long MakePositionXY(int x, int y)
        {
            return ((long)y << 32) + x;
        }

        #endregion
    }
}
