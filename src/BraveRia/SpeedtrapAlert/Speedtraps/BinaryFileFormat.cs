using System;
using System.Runtime.InteropServices;

namespace BraveRia.SpeedtrapAlert.Speedtraps
{
    /// <summary>
    /// Binary record header v4
    /// Minimal - can be used to skip unknown records and/or when only local DB required
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FileRecordHeader // v4
    {
        #region Formal header - 8 byte
        /// <summary>
        /// Record size
        /// </summary>
        [FieldOffset(0)]
        public int RecordSize; // v4
        #endregion

        #region Optional header - record id & length
        /// <summary>
        /// Speedtrap ID type
        /// </summary>
        [FieldOffset(4)]
        public int IdType; // v4

        /// <summary>
        /// Legacy Speedtrap ID
        /// </summary>
        [FieldOffset(8)]
        public Guid LegacyId; // v4

        /// <summary>
        /// Speedtrap ID length
        /// </summary>
        [FieldOffset(8)]
        public int IdLength; // v4

        #endregion

        #region Other
        /// <summary>
        /// True if settings extra data in record body
        /// </summary>
        [FieldOffset(12)]
        public short HasExtraData; // v4
        #endregion
    };

    /// <summary>
    /// Binary record body v4
    /// Main record attributes
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FileRecord // v4
    {
        #region Common attributes
        /// <summary>
        /// Double binary representation of zoom-independent quad key
        /// </summary>
        [FieldOffset(0)]
        public long QuadKey;

        /// <summary>
        /// Longitude in decimal degrees
        /// </summary>
        [FieldOffset(8)]
        public double Lon;

        /// <summary>
        /// Latitude in decimal degrees
        /// </summary>
        [FieldOffset(16)]
        public double Lat;

        /// <summary>
        /// Speedtrap type (POI type code)
        /// </summary>
        [FieldOffset(24)]
        public int SpeedtrapType;

        /// <summary>
        /// Direction of observation in decimal degrees
        /// </summary>
        [FieldOffset(28)]
        public double Dir;

        /// <summary>
        /// Directionality type
        /// </summary>
        [FieldOffset(36)]
        public int DirType;

        /// <summary>
        /// Speedlimit
        /// </summary>
        [FieldOffset(40)]
        public double Speedlimit;
        #endregion

        #region Aux attributes
        /// <summary>
        /// VoiceDescriptionType constant of additional voice description
        /// </summary>
        [FieldOffset(48)]
        public int SpeakDescription;

        /// <summary>
        /// Odd value is own speedtrap
        /// </summary>
        [FieldOffset(52)]
        public int Own;

        /// <summary>
        /// Odd value isn't upload speedtrap
        /// </summary>
        [FieldOffset(56)]
        public int Private;
        #endregion

        #region User voting attributes
        /// <summary>
        /// Number of a positive feedback
        /// </summary>
        [FieldOffset(60)]
        public int Likes;

        /// <summary>
        /// Number of a negative feedback
        /// </summary>
        [FieldOffset(64)]
        public int Dislikes;

        /// <summary>
        /// Calculated speedtrap reliability [-1 .. 1] (eg (likes-dislikes)/(likes+dislikes)) 
        /// </summary>
        [FieldOffset(68)]
        public double Reliability;
        #endregion

        #region Coupling attributes
        /// <summary>
        /// Length of string with speedtrap description
        /// </summary>
        [FieldOffset(76)]
        public int DescriptionLength;

        /// <summary>
        /// Length of string with checked zone name
        /// </summary>
        [FieldOffset(80)]
        public int ZoneLength;
        #endregion
    };

    /// <summary>
    /// One schedule entry of 36 bytes. SchedulesCount in FileRecordExtra says how many follow.
    /// Offsets are fixed by the file format, so changing any of them breaks reading existing files.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FileRecordSchedule // v4
    {
        [FieldOffset(0)]
        public Periods Period; // v4

        [FieldOffset(4)]
        public PropertyCodes PropertyCode; // v4

        /// <summary>
        /// TimeStart and Duration are 64-bit values, and their unit is fixed by whoever writes the
        /// file.
        /// </summary>
        [FieldOffset(8)]
        public long TimeStart; // v4

        [FieldOffset(16)]
        public long Duration; // v4

        [FieldOffset(24)]
        public double PropertyDoubleValue; // v4

        [FieldOffset(32)]
        public int PropertyIntValue; // v4
    }

    /// <summary>
    /// Binary record body v4
    /// Extra attributes
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct FileRecordExtra // v4
    {
        #region Range attributes
        /// <summary>
        /// Speedlimit for afterburner cameras
        /// </summary>
        [FieldOffset(0)]
        public double Speed2; // v3

        /// <summary>
        /// Width of control zone
        /// </summary>
        [FieldOffset(8)]
        public double HalfWidth; // v3

        /// <summary>
        /// Offset of control zone from C point, which opposite to direction
        /// </summary>
        [FieldOffset(16)]
        public double Offset; // v3

        /// <summary>
        /// Range of control (where it's gave a warning)
        /// </summary>
        [FieldOffset(24)]
        public double Range; // v3
        #endregion

        #region Control camera attributes
        /// <summary>
        /// AngleOfPassing parameter of non-circular control cameras
        /// </summary>
        [FieldOffset(32)]
        public double Sector; // v3

        /// <summary>
        /// Direction for second camera of pair
        /// </summary>
        [FieldOffset(40)]
        public double SecondDirection; // v3

        /// <summary>
        /// Length of average control section
        /// </summary>
        [FieldOffset(48)]
        public double SectionLength; // v3

        /// <summary>
        /// 4 bytes dummy for previous versions compatibility
        /// </summary>
        [FieldOffset(56)]
        public int IgnoreTurnsDummy; // v3

        /// <summary>
        /// Flags of speedtrap entity [see SpeedtrapFlags]
        /// </summary>
        [FieldOffset(60)]
        public uint Flags; // v3
        #endregion

        #region Future use attributes
        /// <summary>
        /// Binary representation of uuid of pair POI by formal 32 bit segments
        /// </summary>
        [FieldOffset(64)]
        public Guid LegacyPairSpeedtrap;

        /// <summary>
        /// Size of pair POI id for stand-along pair having POI types SectionStart
        /// </summary>
        [FieldOffset(64)]
        public int PairSpeedtrapLength;

        /// <summary>
        /// Dummy
        /// </summary>
        [FieldOffset(68)]
        public int Reserved1;

        /// <summary>
        /// Future use ...
        /// </summary>
        [FieldOffset(72)]
        public UInt64 Reserved2;
        #endregion

        #region OSM attributes
        /// <summary>
        /// The fields from here on were added in v4 after the v3 block. The struct ends at byte
        /// 156, after DeviceModelLength.
        /// </summary>
        [FieldOffset(80)]
        public Int64 OSMWayId;
        #endregion

        #region Traffic monitoring attributes
        [FieldOffset(88)]
        public Int32 RearFacing;
        #endregion

        #region Speed check attributes
        /// <summary>
        /// Holds ViolationType bits.
        /// </summary>
        [FieldOffset(92)]
        public UInt32 Violations;
        #endregion

        #region Weigh-In-Motion: device and schedule
        [FieldOffset(96)]
        public Int32 DeviceId;
        /// <summary>
        /// Number of FileRecordSchedule entries that follow the record.
        /// </summary>
        [FieldOffset(100)]
        public Int32 SchedulesCount;
        #endregion

        #region POI geometry
        [FieldOffset(104)]
        public Int32 GeometryType;
        /// <summary>
        /// Size in bytes of the geometry data that follows.
        /// </summary>
        [FieldOffset(108)]
        public Int32 GeometrySize;
        #endregion

        #region Dummy attributes for future use
        /// <summary>
        /// Reserved slots keep the offsets of later fields stable. Don't reuse them without
        /// changing the layout.
        /// </summary>
        [FieldOffset(112), Obsolete("Reserved for future use; 12/2025")]
        public double Dummy1;
        [FieldOffset(120), Obsolete("Reserved for future use; 12/2025")]
        public double Margin;
        [FieldOffset(128), Obsolete("Reserved for future use; 12/2025")]
        public double Dummy3;
        [FieldOffset(136), Obsolete("Reserved for future use; 12/2025")]
        public short SecondaryTrack;
        [FieldOffset(138), Obsolete("Reserved for future use; 12/2025")]
        public short Dummy4a;
        [FieldOffset(140), Obsolete("Reserved for future use; 12/2025")]
        public Int32 Dummy4b;
        [FieldOffset(144), Obsolete("Reserved for future use; 12/2025")]
        public double Dummy5;
        /// <summary>
        /// Byte length of a device model string that follows the record.
        /// </summary>
        [FieldOffset(152)]
        public Int32 DeviceModelLength;
        #endregion
    };

    /// <summary>
    /// Speedtrap with long quad key
    /// </summary>
    public interface IQuadKeyIdentified : BraveRia.Spherical.IGeoCoordinate
    {
        /// <summary>
        /// Zoom independent quad key
        /// </summary>
        long QuadKey { get; set; }
    }

    /// <summary>
    /// Group speedtraps by X-Y tiles
    /// </summary>
    public interface ISpeedtrapsStorage
    {
        /// <summary>
        /// True if high density by Y dimension, false - by X
        /// </summary>
        bool HighDensity { get; }

        /// <summary>
        /// Dictionary with tile keys as key and list of speedtraps in the tile as value
        /// </summary>
        /// <param name="zoom">"Web Mercator" map zoom or 0 for zoom-independent wourld</param>
        /// <returns>Dictionary with tile keys as key and list of speedtraps in the tile as value</returns>
        System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Speedtrap>> GroupSpeedtrapsByMapTiles(int zoom);

        /// <summary>
        /// Dictionary with sphere tile keys as key and list of speedtraps in the tile as value
        /// </summary>
        /// <param name="quadKeyMask">Tiles size</param>
        /// <returns>Dictionary with tile keys as key and list of speedtraps in the tile as value</returns>
        System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<Speedtrap>> GroupSpeedtrapsBySphereTiles(long quadKeyMask);

        /// <summary>
        /// Iterate speedtrap storage
        /// </summary>
        /// <param name="iterator">Iterator</param>
        void IterateSpeedtraps(Func<Speedtrap, bool> iterator);
    }

    /// <summary>
    /// Returns true when the given time counts as a workday or holiday for schedule periods. The
    /// choice between the two depends on the caller.
    /// </summary>
    public delegate Boolean WorkdayOrHoliday(DateTime time);
}
