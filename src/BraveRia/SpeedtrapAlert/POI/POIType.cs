/*
 * Models one point-of-interest type: a numeric code, a display name, an icon index, an ARGB
 * colour, bit sets of parameters and violations, and several visibility flags. An instance can be
 * built empty, from a type code (icon and colour then come from the static default tables below),
 * from an XML element in the shape ToXml writes, or as a copy. CopyFrom overwrites an existing
 * instance in place. Name, IconIndex, ColorArgb and HideOnMap notify bound views when they change;
 * the other properties do not. Static helpers resolve localized names through the shared
 * POITypeNames table and map codes to default colours and icons, optionally per region.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

using BraveRia.Mvvm;

namespace BraveRia.SpeedtrapAlert.POI
{
    public class POIType : ViewModelBase
    {
        /// <summary>
        /// Shared table from type code to a map of language tag to display name, read here only by
        /// POITypeName. Because it is static, all instances use one table. POITypeName dereferences
        /// it directly, so it has to be assigned before any name lookup.
        /// </summary>
        public static Dictionary<int, Dictionary<string, string>> POITypeNames;
        public static string HiddenOnMapLabel;

        protected string _Name;
        /// <summary>
        /// Gets or sets type name
        /// </summary>
        public string Name
        {
            get => _Name;
            set
            {
                // The change test limits notifications to real changes, so assigning the current
                // name again, null included, raises no event. IconIndex, ColorArgb and HideOnMap
                // follow the same pattern.
                if (value != _Name)
                {
                    _Name = value;
                    NotifyPropertyChanged(nameof(Name));
                }
            }
        }

        /// <summary>
        /// Constructors that take a code fill this from the one-argument POITypeDefaultIcon. The
        /// XML path accepts any int, negatives included.
        /// </summary>
        protected int _IconIndex;
        /// <summary>
        /// Gets or sets type icon index
        /// </summary>
        public int IconIndex
        {
            get => _IconIndex;
            set
            {
                if (value != _IconIndex)
                {
                    _IconIndex = value;
                    NotifyPropertyChanged(nameof(IconIndex));
                }
            }
        }

        /// <summary>
        /// Packed ARGB value. ToXml writes it as eight hex digits and the XML constructor reads it
        /// back with a hex parse.
        /// </summary>
        protected uint _ColorArgb;
        /// <summary>
        /// Gets or sets type color as ARGB
        /// </summary>
        public uint ColorArgb
        {
            get => _ColorArgb;
            set
            {
                if (value != _ColorArgb)
                {
                    _ColorArgb = value;
                    NotifyPropertyChanged(nameof(ColorArgb));
                }
            }
        }

        /// <summary>
        /// Kept separately from Hidden. Both are written by ToXml, but only HideOnMap raises change
        /// notifications.
        /// </summary>
        protected bool _HideOnMap;
        /// <summary>
        /// Gets or sets HideOnMap flag
        /// </summary>
        public bool HideOnMap
        {
            get => _HideOnMap;
            set
            {
                if (value != _HideOnMap)
                {
                    _HideOnMap = value;
                    NotifyPropertyChanged(nameof(HideOnMap));
                }
            }
        }

        /// <summary>
        /// Gets or sets type code
        /// </summary>
        public int Code { get; set; }

        /// <summary>
        /// Gets or sets POI parameters
        /// </summary>
        public uint Parameters { get; set; }

        /// <summary>
        /// Gets or sets POI violations
        /// </summary>
        public uint Violations { get; set; }

        /// <summary>
        /// Gets or sets <b>true</b> when POI type is hidden
        /// </summary>
        public bool Hidden { get; set; }

        /// <summary>
        /// Gets or sets Disabled flag
        /// </summary>
        public bool Disabled { get; set; }

        /// <summary>
        /// Reports and sets the Realtime bit of Parameters, with TemporaryPOI excluded. For that
        /// code the getter returns false whatever the bit holds, and the setter clears the bit even
        /// when true is assigned.
        /// </summary>
        public bool AllowedAsRealtime
        {
            get => Code != (int)POITypeCode.TemporaryPOI && (Parameters & ((uint)POIParameters.Realtime)) > 0;

            set
            {
                // Every other case, including assigning false or a TemporaryPOI code, clears only
                // the Realtime bit and leaves the rest of Parameters untouched.
                if (value == true && Code != (int)POITypeCode.TemporaryPOI)
                    Parameters |= (uint)POIParameters.Realtime;
                else
                    Parameters &= ~(uint)POIParameters.Realtime;
            }
        }

        /// <summary>
        /// Builds an empty type with Code -1, no name and zero bit sets. The colour literal equals
        /// the fallback that POITypeDefaultColor returns for unlisted codes.
        /// </summary>
        public POIType()
        {
            Code = -1;
            Name = null;
            Parameters = 0;
            Violations = 0;
            Hidden = false;
            HideOnMap = false;
            Disabled = false;
            IconIndex = 0;
            ColorArgb = 0xd0d50000;
        }

        public POIType(POITypeCode code, string name)
        {
            Code = (int)code;
            Name = name;
            Parameters = 0;
            // Violations defaults to the single Speed flag here, whereas the parameterless
            // constructor leaves it at 0.
            Violations = (uint)ViolationType.Speed;
            Hidden = false;
            HideOnMap = false;
            Disabled = false;

            // Icon and colour come from the one-argument default tables, so no region-specific
            // icon is applied by this constructor.
            IconIndex = POITypeDefaultIcon((int)code);
            ColorArgb = POITypeDefaultColor((int)code);

            // Average-speed flags are ORed in by code: SectionCamera gets AverageSpeedGeneric, and
            // SectionStart, SectionMid, SectionFinish and SectionSpeedFinish get
            // AverageSpeedDirected. For example, a SectionMid type starts with Parameters equal to
            // just the AverageSpeedDirected bit.
            if (code == POITypeCode.SectionCamera)
                Parameters |= (uint)POIParameters.AverageSpeedGeneric;

            if (code == POITypeCode.SectionStart || code == POITypeCode.SectionMid || code == POITypeCode.SectionFinish || code == POITypeCode.SectionSpeedFinish)
                Parameters |= (uint)POIParameters.AverageSpeedDirected;
        }

        /// <summary>
        /// Same steps as the two-argument constructor, except that the caller's violation bit set
        /// is stored as given.
        /// </summary>
        public POIType(POITypeCode code, string name, uint violation)
        {
            Code = (int)code;
            Name = name;
            Parameters = 0;
            Violations = violation;
            Hidden = false;
            HideOnMap = false;
            Disabled = false;

            IconIndex = POITypeDefaultIcon((int)code);
            ColorArgb = POITypeDefaultColor((int)code);

            if (code == POITypeCode.SectionCamera)
                Parameters |= (uint)POIParameters.AverageSpeedGeneric;

            // This list also includes SectionSpeedStart, so the two code-based constructors give
            // that code different Parameters: 0 in the two-argument form, AverageSpeedDirected
            // here.
            if (code == POITypeCode.SectionStart || code == POITypeCode.SectionMid || code == POITypeCode.SectionFinish || code == POITypeCode.SectionSpeedStart
                    || code == POITypeCode.SectionSpeedFinish)
                Parameters |= (uint)POIParameters.AverageSpeedDirected;
        }

        /// <summary>
        /// Parses a type from an element shaped like ToXml's output. Missing or unparsable parts
        /// keep the defaults assigned first, so a partial or empty element still yields an object.
        /// </summary>
        public POIType(XElement xElement)
        {
            // Defaults mirror the parameterless constructor. HideOnMap is not assigned here, so it
            // keeps its field default of false unless the element sets it.
            Code = -1;
            Name = null;
            Parameters = 0;
            Violations = 0;
            Hidden = false;
            Disabled = false;
            IconIndex = 0;
            ColorArgb = 0xd0d50000;

            // A null element skips parsing entirely, but the code-dependent flag additions at the
            // end still run against the default Code.
            if (xElement != null)
            {
                // A fresh NumberFormatInfo, rather than the current culture's, is passed to the
                // hex parse of ColorArgb.
                NumberFormatInfo nfi = new NumberFormatInfo();

                // Code comes from an attribute, and every other field comes from a child element.
                // A missing or non-integer Code leaves -1.
                XAttribute xa = xElement.Attribute("Code");
                if (xa != null)
                {
                    if (int.TryParse(xa.Value, out int intValue))
                        Code = intValue;
                }

                var childs = xElement.Elements();
                // Each field takes the first child whose local name matches case-sensitively,
                // ignoring the namespace. Later duplicates are skipped.
                var xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "Name") == 0);
                if (xe != null)
                    Name = xe.Value.Trim();

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "Parameters") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim();
                    // Decimal digits only. A negative or non-numeric text fails TryParse, and
                    // Parameters stays 0.
                    if (uint.TryParse(str, out uint uintValue) && uintValue >= 0)
                        Parameters = uintValue;
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "Violations") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim();
                    if (uint.TryParse(str, out uint uintValue) && uintValue >= 0)
                        Violations = uintValue;
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "Hidden") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim().ToLower();
                    // Only "false" or "0", after trimming and lower-casing, mean false. Anything
                    // else, including "True", "yes" or an empty element, sets the flag. ToXml
                    // writes 1 or 0, which round-trips; Disabled and HideOnMap below use the same
                    // rule.
                    Hidden = !((str == "false") || (str == "0"));
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "Disabled") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim().ToLower();
                    Disabled = !((str == "false") || (str == "0"));
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "HideOnMap") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim().ToLower();
                    HideOnMap = !((str == "false") || (str == "0"));
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "IconIndex") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim();
                    // Any int is accepted, negatives included. Non-integer text keeps the index at
                    // 0.
                    if (int.TryParse(str, out int intValue))
                        IconIndex = intValue;
                }

                xe = childs.FirstOrDefault((x) => string.Compare(x.Name.LocalName, "ColorArgb") == 0);
                if (xe != null)
                {
                    string str = xe.Value.Trim();
                    // The value is hexadecimal without a 0x prefix, as ToXml's X8 output gives.
                    // For example, "D0D50000" parses to 0xd0d50000. An unparsable value keeps the
                    // default colour.
                    if (uint.TryParse(str, NumberStyles.HexNumber, nfi, out uint uintValue))
                        ColorArgb = uintValue;
                }
            }

            // These flags are ORed in after parsing, so a mobile average-speed type carries its
            // flag even if the stored Parameters lacked it, and existing bits are kept. Unlike the
            // code-based constructors, this path tests the mobile codes rather than the Section
            // codes.
            if (Code == (int)POITypeCode.MobileCamera2)
                Parameters |= (uint)POIParameters.AverageSpeedGeneric;

            if (Code == (int)POITypeCode.MobileSectionStart || Code == (int)POITypeCode.MobileSectionFinish || Code == (int)POITypeCode.MobileSectionMid)
                Parameters |= (uint)POIParameters.AverageSpeedDirected;
        }

        /// <summary>
        /// Copies every field by value. The notifying properties' backing fields are assigned
        /// directly, so no notifications fire, and a null argument throws on the first read.
        /// </summary>
        public POIType(POIType poi)
        {
            _Name = poi.Name;
            _IconIndex = poi.IconIndex;
            _ColorArgb = poi.ColorArgb;
            Code = poi.Code;
            Parameters = poi.Parameters;
            Violations = poi.Violations;
            Hidden = poi.Hidden;
            Disabled = poi.Disabled;
            HideOnMap = poi.HideOnMap;
        }

        public string ToXml()
        {
            // The element name is the runtime type name, so a subclass writes its own tag. A
            // generic type name such as "Foo`1" is cut at the backtick to "Foo".
            string typeName = this.GetType().Name;

            int tldPos = typeName.IndexOf('`');
            if (tldPos > 0)
                typeName = typeName.Substring(0, tldPos);

            // Output is one tab-indented fragment with CRLF line ends and no XML declaration. The
            // name sits in CDATA (a null name gives an empty section), booleans are written as 1
            // or 0, and the colour as eight uppercase hex digits, all matching what the XML
            // constructor parses.
            string str =  $"\t<{typeName} Code=\"{Code}\">\r\n" +
                          $"\t\t<Name><![CDATA[{Name}]]></Name>\r\n" +
                          $"\t\t<Parameters>{Parameters}</Parameters>\r\n" +
                          $"\t\t<Violations>{Violations}</Violations>\r\n" +
                          $"\t\t<Hidden>{(Hidden ? '1' : '0')}</Hidden>\r\n" +
                          $"\t\t<HideOnMap>{(HideOnMap ? '1' : '0')}</HideOnMap>\r\n" +
                          $"\t\t<Disabled>{(Disabled ? '1' : '0')}</Disabled>\r\n" +
                          $"\t\t<IconIndex>{IconIndex}</IconIndex>\r\n" +
                          $"\t\t<ColorArgb>{ColorArgb:X8}</ColorArgb>\r\n" +
                           "\t</" + typeName + ">";

            return str;
        }

        /// <summary>
        /// Overwrites this instance with another's values while keeping its identity and
        /// subscribers. All fields are written first, then notifications are raised for the four
        /// bindable properties, so listeners see a fully updated object. Code, Parameters,
        /// Violations, Hidden and Disabled change without notification.
        /// </summary>
        public void CopyFrom(POIType poi)
        {
            _Name = poi.Name;
            _IconIndex = poi.IconIndex;
            _ColorArgb = poi.ColorArgb;
            Code = poi.Code;
            Parameters = poi.Parameters;
            Violations = poi.Violations;
            Hidden = poi.Hidden;
            HideOnMap = poi.HideOnMap;
            Disabled = poi.Disabled;

            // These notifications fire unconditionally, even for values that did not actually
            // change.
            NotifyPropertyChanged(nameof(Name));
            NotifyPropertyChanged(nameof(IconIndex));
            NotifyPropertyChanged(nameof(ColorArgb));
            NotifyPropertyChanged(nameof(HideOnMap));
        }

        /// <summary>
        /// No context change affects this type, so the override does nothing.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
        }

        /// <summary>
        /// Looks up a localized name through a fallback chain: the exact tag, then the part before
        /// the first '-', then "en", then an empty string. With names only for "de" and "en",
        /// "de-AT" misses and returns the "de" name, while "fr-FR" falls through to the "en" name.
        /// An unknown type code returns "" at once.
        /// </summary>
        public static string POITypeName(int typeCode, string lang)
        {
            if (POITypeNames.TryGetValue(typeCode, out Dictionary<string, string> names))
            {
                if (!names.ContainsKey(lang))
                {
                    string str;

                    // A tag starting with '-' has no language part, so pos 0 goes straight to
                    // "en". A tag without '-' is retried unchanged, which repeats the failed
                    // lookup and then moves on to "en".
                    int pos = lang.IndexOf('-');
                    if (pos < 0)
                        str = lang;
                    else if (pos > 0)
                        str = lang.Substring(0, pos);
                    else
                        str = "en";

                    // A miss leaves name null. The final assignment to "" is what makes the result
                    // an empty string when no "en" entry exists either.
                    if (!names.TryGetValue(str, out string name))
                    {
                        if (!names.TryGetValue("en", out name))
                            name = "";
                    }

                    return name;
                }
                else
                {
                    // An exact match whose value is null or empty is replaced by the "en" entry.
                    // That entry is read with the indexer, so this branch expects "en" to be
                    // present.
                    string typeName = names[lang];
                    if (string.IsNullOrEmpty(typeName))
                        typeName = names["en"];

                    return typeName;
                }
            }
            else
                return "";
        }

        /// <summary>
        /// Maps a type code to its default ARGB colour. Several codes share a value, and any code
        /// not listed in the switch gets the fallback at the end.
        /// </summary>
        public static uint POITypeDefaultColor(int typeCode)
        {
            switch (typeCode)
            {
                    case (int)POITypeCode.TemporaryPOI:
                        return 0xd09e9e9e;

                    case (int)POITypeCode.MobileCamera1:
                    case (int)POITypeCode.FixedCameraWithIndicent:
                        return 0xd0d50000;

                    case (int)POITypeCode.FixedCamera:
                        return 0xd0b71c1c;
                    case (int)POITypeCode.MobileCamera2:
                    case (int)POITypeCode.MobileSectionStart:
                    case (int)POITypeCode.MobileSectionMid:
                    case (int)POITypeCode.MobileSectionFinish:
                        return 0xd09c27b0;
                    case (int)POITypeCode.FixedCameraWithIndicentSurv:
                        return 0xd0304ffe;

                    case (int)POITypeCode.TrafficLightWithCameraRedOnly:
                        return 0xd0d50000;

                    case (int)POITypeCode.MobileSpeedControl:
                    case (int)POITypeCode.TrafficLightAndMobileCamera:
                    case (int)POITypeCode.PedestrianWayAndMobileCamera:
                    case (int)POITypeCode.DemoMode:
                        return 0xd0ff5722;

                    case (int)POITypeCode.PoliceCam:
                        return 0xd0d50000;
                    case (int)POITypeCode.FixedSpeedLimit:
                        return 0xd0b71c1c;

                    case (int)POITypeCode.PedestrianWay:
                        return 0xd0b71c1c;

                    case (int)POITypeCode.TrafficLight:
                        return 0xd0d50000;
                    case (int)POITypeCode.TrafficLightWarning:
                    case (int)POITypeCode.FixedCameraWithIndicent2:
                        return 0xd0b71c1c;

                    case (int)POITypeCode.TrafficLightWithCamera:
                    case (int)POITypeCode.TrafficLightGroup:
                        return 0xd0d50000;

                    case (int)POITypeCode.NightSpeedLimit:
                        return 0xd0d50000;

                    case (int)POITypeCode.RailwayCrossing:
                        return 0xd0d50000;
                    case (int)POITypeCode.RailwayCrossingWarning:
                        return 0xd0b71c1c;

                    case (int)POITypeCode.Point:
                        return 0xd000acc1;
                    case (int)POITypeCode.Line:
                        return 0xd0b71c1c;

                    case (int)POITypeCode.SectionStart:
                    case (int)POITypeCode.SectionSpeedLimitStart:
                    case (int)POITypeCode.SectionAccident:
                        return 0xd000acc1;
                    case (int)POITypeCode.SectionMid:
                    case (int)POITypeCode.SectionFinish:
                    case (int)POITypeCode.SectionSpeedStart:
                    case (int)POITypeCode.SectionSpeedFinish:
                        return 0xd0304ffe;
                    case (int)POITypeCode.SectionCamera:
                        return 0xd0b71c1c;
                    case (int)POITypeCode.SectionSpeedCameraStart:
                    case (int)POITypeCode.SectionSpeedCameraFinish:
                        return 0xd0304ffe;
                    case (int)POITypeCode.SectionSpeedControlAverageSpeedCamera:
                    case (int)POITypeCode.SectionAverageSpeedCamera:
                        return 0xd09e9e9e;

                    case (int)POITypeCode.Indicent:
                    case (int)POITypeCode.Accident:
                    case (int)POITypeCode.Construction:
                    case (int)POITypeCode.TrafficJam:
                        return 0xd0304ffe;
                    case (int)POITypeCode.SuspiciousLane:
                        return 0xd09c27b0;

                    case (int)POITypeCode.WeatherTemp:
                        return 0xd0304ffe;
                    case (int)POITypeCode.WeatherCloud1:
                        return 0xd0f57c00;
                    case (int)POITypeCode.WeatherWind:
                    case (int)POITypeCode.WeatherCloud2:
                    case (int)POITypeCode.WeatherRain:
                    case (int)POITypeCode.WeatherSnow:
                    case (int)POITypeCode.WeatherChange:
                        return 0xd0546e7a;

                    case (int)POITypeCode.Fine:
                    case (int)POITypeCode.FineProCam:
                        return 0xd0b71c1c;
                    case (int)POITypeCode.LimitChangeStart:
                    case (int)POITypeCode.LimitChangeFinish:
                        return 0xd0304ffe;
                    case (int)POITypeCode.LimitViolationStart:
                        return 0xd0388e3c;
                    case (int)POITypeCode.LimitViolation:
                        return 0xd0f57c00;
                    case (int)POITypeCode.SpeedCut:
                        return 0xd09e9e9e;
                    case (int)POITypeCode.Violation:
                        return 0xd0546e7a;

                    case (int)POITypeCode.TraffiPrediction:
                    case (int)POITypeCode.UserDirectory1:
                    case (int)POITypeCode.UserDirectory2:
                        return 0xd0f57c00;
            }

            return 0xd0d50000;
        }

        /// <summary>
        /// Default icon index per type code, with no regional variants. Unlisted codes get 10, and
        /// TemporaryPOI gets -2, the only negative value in the table.
        /// </summary>
        public static int POITypeDefaultIcon(int typeCode)
        {
            switch (typeCode)
            {
                case (int)POITypeCode.TemporaryPOI:
                    return -2;

                case (int)POITypeCode.MobileCamera1:
                case (int)POITypeCode.MobileCamera2:
                    return 10;

                case (int)POITypeCode.FixedCamera:
                    return 21;
                case (int)POITypeCode.FixedCameraWithIndicent:
                    return 31;
                case (int)POITypeCode.FixedCameraWithIndicent2:
                    return 31;
                case (int)POITypeCode.FixedCameraWithIndicentSurv:
                    return 4000;

                case (int)POITypeCode.PoliceCam:
                case (int)POITypeCode.FixedSpeedLimit:
                    return 200;

                case (int)POITypeCode.PedestrianWay:
                    return 10;

                case (int)POITypeCode.TrafficLightWithCamera:
                    return 500;
                case (int)POITypeCode.TrafficLight:
                case (int)POITypeCode.TrafficLightWarning:
                    return 10;
                case (int)POITypeCode.TrafficLightGroup:
                    return 510;

                case (int)POITypeCode.NightSpeedLimit:
                    return 13;

                case (int)POITypeCode.MobileSpeedControl:
                    return 2600;

                case (int)POITypeCode.RailwayCrossing:
                    return 700;

                case (int)POITypeCode.RailwayCrossingWarning:
                    return 701;

                case (int)POITypeCode.TrafficLightWithCameraRedOnly:
                    return 10;
                case (int)POITypeCode.MobileSectionStart:
                case (int)POITypeCode.MobileSectionMid:
                case (int)POITypeCode.MobileSectionFinish:
                case (int)POITypeCode.TrafficLightAndMobileCamera:
                case (int)POITypeCode.PedestrianWayAndMobileCamera:
                    return 10;

                case (int)POITypeCode.DemoMode:
                    return 10;

                case (int)POITypeCode.Point:
                    return 2000;
                case (int)POITypeCode.Line:
                    return 2010;

                case (int)POITypeCode.SectionStart:
                case (int)POITypeCode.SectionFinish:
                    return 2400;
                case (int)POITypeCode.SectionSpeedStart:
                    return 2410;
                case (int)POITypeCode.SectionSpeedFinish:
                    return 2421;
                    
                case (int)POITypeCode.SectionMid:
                    return 2030;
                
                case (int)POITypeCode.SectionSpeedLimitStart:
                    return 2040;
                
                case (int)POITypeCode.SectionCamera:
                    return 2200;
                case (int)POITypeCode.SectionSpeedCameraStart:
                    return 2300;
                case (int)POITypeCode.SectionSpeedCameraFinish:
                    return 2500;
                case (int)POITypeCode.SectionSpeedControlAverageSpeedCamera:
                case (int)POITypeCode.SectionAverageSpeedCamera:
                    return 3000;
                case (int)POITypeCode.SectionAccident:
                    return 2400;

                case (int)POITypeCode.Indicent:
                case (int)POITypeCode.Construction:
                case (int)POITypeCode.SuspiciousLane:
                    return 4000;
                case (int)POITypeCode.Accident:
                    return 4010;
                case (int)POITypeCode.TrafficJam:
                    return 4030;

                case (int)POITypeCode.WeatherTemp:
                    return 5000;
                case (int)POITypeCode.WeatherWind:
                    return 5010;
                case (int)POITypeCode.WeatherCloud1:
                    return 5020;
                case (int)POITypeCode.WeatherCloud2:
                    return 5030;
                case (int)POITypeCode.WeatherRain:
                    return 5040;
                case (int)POITypeCode.WeatherSnow:
                    return 5050;
                case (int)POITypeCode.WeatherChange:
                case (int)POITypeCode.TraffiPrediction:
                    return 5100;
                case (int)POITypeCode.Fine:
                    return 5200;
                case (int)POITypeCode.FineProCam:
                    return 5210;
                case (int)POITypeCode.LimitChangeStart:
                case (int)POITypeCode.LimitChangeFinish:
                    return 5220;
                case (int)POITypeCode.LimitViolationStart:
                    return 5250;
                case (int)POITypeCode.LimitViolation:
                case (int)POITypeCode.Violation:
                    return 5260;
                case (int)POITypeCode.SpeedCut:
                    return 5400;
                case (int)POITypeCode.UserDirectory1:
                    return 6010;
                case (int)POITypeCode.UserDirectory2:
                    return 6020;
            }

            return 10;
        }

        /// <summary>
        /// Regional variant of the icon table. The region is matched exactly and case-sensitively
        /// against "FR", "RU", "GB" and "IT", and null matches none of them; a few codes then
        /// return a region-specific index. For an unmatched region each case takes its non-regional
        /// branch, which is not always the one-argument table's value: the mobile-camera group
        /// returns 13 here but 10 there.
        /// </summary>
        public static int POITypeDefaultIcon(int typeCode, string region)
        {
            bool isFR = false;
            bool isRU = false;
            bool isGB = false;
            bool isIT = false;

            switch (region)
            {
                case "FR": isFR = true; break;
                case "RU": isRU = true; break;
                case "GB": isGB = true; break;
                case "IT": isIT = true; break;
            }

            switch (typeCode)
            {
                case (int)POITypeCode.TemporaryPOI:
                    return -2;

                // MobileCamera1 varies only for FR (11) and IT (15). Every other region, RU and GB
                // included, gets 10.
                case (int)POITypeCode.MobileCamera1:
                    {
                        if (isFR)
                            return 11;

                        if (isIT)
                            return 15;

                        return 10;
                    }
                // At most one region flag can be set, so the order of the checks does not matter.
                // RU explicitly keeps 10, while any unmatched region gets 13. For example,
                // MobileCamera2 returns 14 for "GB" and 13 for "DE".
                case (int)POITypeCode.MobileCamera2:
                case (int)POITypeCode.MobileSectionStart:
                case (int)POITypeCode.MobileSectionMid:
                case (int)POITypeCode.MobileSectionFinish:
                case (int)POITypeCode.TrafficLightAndMobileCamera:
                case (int)POITypeCode.PedestrianWayAndMobileCamera:
                case (int)POITypeCode.DemoMode:
                    {
                        if (isFR)
                            return 11;

                        if (isGB)
                            return 14;

                        if (isRU)
                            return 10;

                        if (isIT)
                            return 15;

                        return 13;
                    }
                case (int)POITypeCode.FixedCamera:
                    return 21;
                case (int)POITypeCode.FixedCameraWithIndicent:
                    return 31;
                case (int)POITypeCode.FixedCameraWithIndicent2:
                    return 31;
                case (int)POITypeCode.FixedCameraWithIndicentSurv:
                    return 4000;

                case (int)POITypeCode.PoliceCam:
                case (int)POITypeCode.FixedSpeedLimit:
                    return 200;

                case (int)POITypeCode.PedestrianWay:
                    return isFR ? 11 : 10;

                case (int)POITypeCode.TrafficLightWithCamera:
                    return 500;
                // Traffic lights vary in three regions: FR gives 11, RU 12, GB 13, and any other
                // region 10.
                case (int)POITypeCode.TrafficLight:
                case (int)POITypeCode.TrafficLightWarning:
                    {
                        if (isFR)
                            return 11;

                        if (isRU)
                            return 12;

                        if (isGB)
                            return 13;

                        return 10;
                    }
                case (int)POITypeCode.TrafficLightGroup:
                    return 510;

                case (int)POITypeCode.NightSpeedLimit:
                    return 13;

                case (int)POITypeCode.MobileSpeedControl:
                    return 2600;

                case (int)POITypeCode.RailwayCrossing:
                    return 700;

                case (int)POITypeCode.RailwayCrossingWarning:
                    return 701;

                // Same rule as MobileCamera1: FR gives 11, IT gives 15, and any other region 10.
                case (int)POITypeCode.TrafficLightWithCameraRedOnly:
                    if (isFR)
                        return 11;

                    if (isIT)
                        return 15;

                    return 10;

                case (int)POITypeCode.Point:
                    return 2000;
                case (int)POITypeCode.Line:
                    return 2010;

                case (int)POITypeCode.SectionStart:
                case (int)POITypeCode.SectionFinish:
                    return 2400;
                case (int)POITypeCode.SectionSpeedStart:
                    return 2410;
                case (int)POITypeCode.SectionSpeedFinish:
                    return 2421;

                case (int)POITypeCode.SectionMid:
                    return 2030;

                case (int)POITypeCode.SectionSpeedLimitStart:
                    return 2040;

                // Two section codes each vary for one region: SectionCamera gives 2201 in FR, and
                // SectionSpeedCameraStart gives 2302 in RU.
                case (int)POITypeCode.SectionCamera:
                    return isFR ? 2201 : 2200;
                case (int)POITypeCode.SectionSpeedCameraStart:
                    return isRU ? 2302 : 2300;
                case (int)POITypeCode.SectionSpeedCameraFinish:
                    return 2500;
                case (int)POITypeCode.SectionSpeedControlAverageSpeedCamera:
                case (int)POITypeCode.SectionAverageSpeedCamera:
                    // Nested conditional: FR gives 3001, GB gives 3003, and any other region 3000.
                    return isFR ? 3001 : isGB ? 3003 : 3000;

                case (int)POITypeCode.SectionAccident:
                    return 2400;

                case (int)POITypeCode.Indicent:
                case (int)POITypeCode.Construction:
                case (int)POITypeCode.SuspiciousLane:
                    return 4000;
                case (int)POITypeCode.Accident:
                    return 4010;
                case (int)POITypeCode.TrafficJam:
                    return 4030;

                case (int)POITypeCode.WeatherTemp:
                    return 5000;
                case (int)POITypeCode.WeatherWind:
                    return 5010;
                case (int)POITypeCode.WeatherCloud1:
                    return 5020;
                case (int)POITypeCode.WeatherCloud2:
                    return 5030;
                case (int)POITypeCode.WeatherRain:
                    return 5040;
                case (int)POITypeCode.WeatherSnow:
                    return 5050;
                case (int)POITypeCode.WeatherChange:
                case (int)POITypeCode.TraffiPrediction:
                    return 5100;
                case (int)POITypeCode.Fine:
                    return 5200;
                case (int)POITypeCode.FineProCam:
                    return 5210;
                case (int)POITypeCode.LimitChangeStart:
                case (int)POITypeCode.LimitChangeFinish:
                    return 5220;
                case (int)POITypeCode.LimitViolationStart:
                    return 5250;
                case (int)POITypeCode.LimitViolation:
                case (int)POITypeCode.Violation:
                    return 5260;
                case (int)POITypeCode.SpeedCut:
                    return 5400;
                case (int)POITypeCode.UserDirectory1:
                    return 6010;
                case (int)POITypeCode.UserDirectory2:
                    return 6020;
            }

            // Unlisted codes fall back to 10, the same as in the one-argument overload.
            return 10;
        }
    }
}
