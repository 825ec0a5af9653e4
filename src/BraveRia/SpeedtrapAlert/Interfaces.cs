/*
 * Shared contracts of the speedtrap core: interfaces to track average-speed sections, describe a
 * radar source and format values for a region, plus enums for location providers, POI type codes,
 * unit systems and violation flags. IAverageSpeedCounter keys every section by a string id, so
 * starting, reading, stopping and display ordering all go through the same id. IRegionSystem pairs
 * unit-label properties with Format methods that take a raw double and a delimiter, and
 * ConvertAndFormat variants that take no NumberFormatInfo or smallUnits flag.
 */
using System.Globalization;
using System.Net.Http;
using BraveRia.Spherical;

namespace BraveRia.SpeedtrapAlert
{
    public interface IAverageSpeedCounter
    {
        /// <summary>
        /// Reads back a section under the id given to StartAverageSpeedSection.
        /// </summary>
        AverageSpeedSection GetAverageSpeedSection(string id);
        AverageSpeedSection StartAverageSpeedSection(string id, AleLocation location, double totalDistance);
        bool StopAverageSpeedSection(string id);
        /// <summary>
        /// Unlike the other members it takes a location, not a section id.
        /// </summary>
        void ResetGlobalAverageSpeed(AleLocation location);
        void DisplaySectionFirst(string id);
    }

    public interface IRadarSourceBase
    {
        /// <summary>
        /// Only SourceType and AllowsReporting are read-only; the order and the three counts can be
        /// set by callers.
        /// </summary>
        RadarSourceType SourceType { get; }
        int Order { get; set; }
        int ActiveSpeedtraps { get; set; }
        int TotalSpeedtraps { get; set; }
        int DefaultRadarType { get; set; }
        bool AllowsReporting { get; }
    }

    /// <summary>
    /// Unknown is last (3), so an unset LocationProviderType value reads as Cellular, not Unknown.
    /// </summary>
    public enum LocationProviderType
    {
        Cellular,
        Satellite,
        WiFi,
        Unknown
    }

    public interface IRegionSystem
    {
        string Region { get; set; }
        string Language { get; set; }
        UnitsType Units { get; set; }
        string SpeedUnits { get; }
        string SmallDistanceUnits { get; }
        string LargeDistanceUnits { get; }
        string TimeUnits { get; }
        /// <summary>
        /// Only this formatter takes a NumberFormatInfo and a smallUnits flag, matching the
        /// SmallDistanceUnits and LargeDistanceUnits labels.
        /// </summary>
        string FormatDistance(NumberFormatInfo numberFormat, double distance, bool shorten, bool smallUnits, char delimiter);
        string FormatSpeed(double speed, char delimiter);
        /// <summary>
        /// The delimiter defaults to a space only here; every other formatter needs it passed.
        /// </summary>
        string FormatTime(double totalSeconds, bool shorten, char delimiter = ' ');
        string ConvertAndFormatDistance(double distance, bool shorten, char delimiter);
        string ConvertAndFormatSpeed(double speed, char delimiter);
    }

    /// <summary>
    /// The negatives Eraser (-2) and NotSpecified (-1) sit below Undefined (0), which is the
    /// default; 1 to 5 are the base camera kinds, and extended kinds start at 100001 in blocks
    /// spaced by ten or more, such as sections 100010 to 100016 and tunnels 100020 to 100021.
    /// </summary>
    public enum POITypeCode
    {
        Eraser = -2,
        NotSpecified = -1,

        Undefined = 0,
        FixedSpeedCamera = 1,
        RedlightAndSpeedCamera = 2,
        RedlightCamera = 3,
        SectionCamera = 4,
        PossibleMobileSpeedCamera = 5,
        VariableSpeedCamera = 100001,

        SectionStart = 100010,
        SectionFinish = 100011,
        SectionMid = 100012,
        SectionVirtualFinish = 100013,
        SectionSpeed = 100014,
        SectionSpeedStart = 100015,
        SectionSpeedFinish = 100016,

        TunnelSpeedCamera = 100020,
        TunnelExitSpeedCamera = 100021,

        RadarDiscriminant = 100030,

        MultifunctionRadar = 100040,
        RadarUrbain = 100041,
        RadarUrbainRedlight = 100042,
        RadarAutonome = 100050,
        RadarDeChantier = 100051,
        Gatso = 100060,
        StrelkaST = 100070,
        StrelkaVideo = 100071,

        DistanceCamera = 100200,
        ObligatoryStopCamera = 100201,
        OvertakeCamera = 100202,
        BusLaneControl = 100203,
        ZTLCamera = 100204,
        StopAndParkingCamera = 100205,
        CrosswalkCamera = 100206,
        RadarDeCovoiturage = 100207,

        RailwayCross = 100220,
        PoliceStation = 100230,
        TrafficCamera = 100240,

        WeighInMotion = 100250,

        FakeSpeedCamera = 100300,
        ActiveFakeSpeedCamera = 100301,

        RadarMobile = 100400,
        RadarMobileSurPont = 100401,
        HiddenMobileRadar = 100402,
        NotConstantPoliceLocation = 100403, // location of police car with speedcamera or speeding car
        SectionSpeedMobile = 100404,

        Pedestrians = 100500,
        SpeedLimitSign = 100501,
        SpeedBump = 100502,
        BadRoad = 100503,
        DangerousTurn = 100504,
        DangerousCrossroads = 100505,
        BlackSpot = 100510,
        Zone20 = 100520,
        Zone30 = 100521,
        ResidentalArea = 100522,
        SchoolSpeedZone = 100523,
        TollRoad = 100525,
        OtherDanger = 100526,
        AgglomerationEntry = 100540,
        ProximityAlert = 100590,

        Accident = 100600,
        ObjectOnRoad = 100601,
        Roadworks = 100602,

        // Codes from 200000 on are the further kinds that POIType's tables name, in blocks
        // clear of the codes above.
        TemporaryPOI = 200000,

        MobileCamera1 = 200010,
        MobileCamera2 = 200011,
        MobileSectionStart = 200012,
        MobileSectionMid = 200013,
        MobileSectionFinish = 200014,
        MobileSpeedControl = 200015,

        FixedCamera = 200020,
        FixedCameraWithIndicent = 200021,
        FixedCameraWithIndicent2 = 200022,
        FixedCameraWithIndicentSurv = 200023,
        FixedSpeedLimit = 200024,
        PoliceCam = 200025,

        PedestrianWay = 200030,
        PedestrianWayAndMobileCamera = 200031,

        TrafficLight = 200040,
        TrafficLightWarning = 200041,
        TrafficLightWithCamera = 200042,
        TrafficLightWithCameraRedOnly = 200043,
        TrafficLightGroup = 200044,
        TrafficLightAndMobileCamera = 200045,

        NightSpeedLimit = 200050,

        RailwayCrossing = 200060,
        RailwayCrossingWarning = 200061,

        Point = 200100,
        Line = 200101,

        SectionSpeedLimitStart = 200110,
        SectionAccident = 200111,
        SectionSpeedCameraStart = 200112,
        SectionSpeedCameraFinish = 200113,
        SectionSpeedControlAverageSpeedCamera = 200114,
        SectionAverageSpeedCamera = 200115,

        Indicent = 200200,
        Construction = 200201,
        TrafficJam = 200202,
        SuspiciousLane = 200203,

        WeatherTemp = 200300,
        WeatherCloud1 = 200301,
        WeatherWind = 200302,
        WeatherCloud2 = 200303,
        WeatherRain = 200304,
        WeatherSnow = 200305,
        WeatherChange = 200306,

        Fine = 200400,
        FineProCam = 200401,
        LimitChangeStart = 200402,
        LimitChangeFinish = 200403,
        LimitViolationStart = 200404,
        LimitViolation = 200405,
        SpeedCut = 200406,
        Violation = 200407,

        TraffiPrediction = 200500,

        UserDirectory1 = 200600,
        UserDirectory2 = 200601,

        DemoMode = 200900,
    }

    /// <summary>
    /// Metric is 0, the value of an unset UnitsType field.
    /// </summary>
    public enum UnitsType
    {
        Metric,
        Imperial1,
        Imperial2
    }

    /// <summary>
    /// Flags enum: each value above zero is its own power of two, so kinds combine with |;
    /// NotSpecified is 0, the empty set, so test it with == because HasFlag(NotSpecified) is true
    /// for every value.
    /// </summary>
    [System.Flags]
    public enum ViolationType
    {
        NotSpecified = 0,
        NoViolation = 1,
        Speed = 2,
        Position = 4,
        Pass = 8,
        Priority = 16,
        Parking = 32,
        /// <summary>
        /// AllViolation = 2|4|8|16|32 = 62 and leaves out NoViolation (1), so (v &amp;
        /// AllViolation) != 0 means at least one real violation bit is set.
        /// </summary>
        AllViolation = Speed | Position | Pass | Priority | Parking
    }
}
