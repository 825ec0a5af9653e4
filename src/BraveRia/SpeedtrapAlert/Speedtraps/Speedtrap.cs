using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert.Alerts;

namespace BraveRia.SpeedtrapAlert.Speedtraps;

/// <summary>
/// One camera or other POI of a radar source. Position is in degrees, Direction in degrees and
/// SecondDir in radians. Sources fill it from their data or from the binary cache; the alerts
/// manager assigns Alert, Status, HideOnMap and Violations, the detection sets Distance.
/// </summary>
public class Speedtrap : IQuadKeyIdentified, IComparable<Speedtrap>
{
    /// <summary>
    /// Bytes of each record part in the cache, as the FileRecord* structs document them. The header
    /// is RecordSize, IdType, IdLength and HasExtraData; RecordSize counts the whole record.
    /// </summary>
    public const int HEADER_SIZE = 14;
    public const int RECORD_SIZE = 84;
    public const int RECORD_EXTRA_SIZE = 156;
    /// <summary>
    /// IdType of a record whose id follows the header as IdLength bytes of UTF-8 text. Records of
    /// any other id type are skipped on reading.
    /// </summary>
    public const int ID_TYPE_TEXT = 1;
    const int GEOMETRY_POINT_SIZE = 3 * sizeof(double);

    /// <summary>
    /// When false, schedules neither switch speedtraps off nor change their speed limit.
    /// </summary>
    public static bool UseSchedules { get; set; } = true;
    /// <summary>
    /// Sources building speedtraps of type 4 (SectionCamera) give them SectionStart instead.
    /// </summary>
    public static bool TreatIGO4AsSectionStart { get; set; }

    protected double _SpeedLimit;

    public string Id { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public long QuadKey { get; set; }
    public IRadarSourceBase Source { get; set; }
    /// <summary>
    /// POITypeCode value; 0 is unset and takes the source's DefaultRadarType.
    /// </summary>
    public int SpeedtrapType { get; set; }
    public Alert Alert { get; set; }
    public SpeedtrapStatus Status { get; set; }
    public bool HideOnMap { get; set; }
    public uint Violations { get; set; }
    public double Direction { get; set; }
    public double OppositeDirection => (Direction + 180) % 360;
    /// <summary>
    /// 0 omnidirectional, 1 one way, above 1 both ways.
    /// </summary>
    public int DirType { get; set; }
    public double SecondDir => ExtraInfo != null ? ExtraInfo.SecondDirection : -1;
    public bool RearFacing => ExtraInfo != null && ExtraInfo.RearFacing;
    public double SectionLength => ExtraInfo != null ? ExtraInfo.SectionLength : 0;
    public bool IsSectionCameraStart => SpeedtrapType == (int)POITypeCode.SectionStart || SpeedtrapType == (int)POITypeCode.SectionSpeedStart || HasFlags(SpeedtrapFlags.AvgControlStart);
    public bool IsSectionCamera => SpeedtrapType == (int)POITypeCode.SectionCamera || (SpeedtrapType >= (int)POITypeCode.SectionStart && SpeedtrapType <= (int)POITypeCode.SectionSpeedFinish)
                                    || HasFlags(SpeedtrapFlags.AvgControlStart | SpeedtrapFlags.AvgControlEnd);
    public IList<CartesianValue> GeometryPath => ExtraInfo?.Geometry;
    /// <summary>
    /// The database limit, or the one of a speed limit schedule in force now.
    /// </summary>
    public double SpeedLimit
    {
        get => ScheduleInForce(PropertyCodes.SpeedLimit, DateTime.Now)?.PropertyDoubleValue ?? _SpeedLimit;
        set => _SpeedLimit = value;
    }
    public string Description { get; set; }
    /// <summary>
    /// VoiceDescriptionType constant: 2 and 4 have Description spoken.
    /// </summary>
    public int SpeakDescription { get; set; }
    public bool Own { get; set; }
    /// <summary>
    /// True while the speedtrap is not uploaded.
    /// </summary>
    public bool Private { get; set; }
    public string Zone { get; set; }
    public SpeedtrapExtraInfo ExtraInfo { get; set; }
    /// <summary>
    /// Metres to the speedtrap; negative once passed, infinite when unknown.
    /// </summary>
    public double Distance { get; set; } = double.PositiveInfinity;
    public AlertPriority Priority => Alert.GetPriority(Alert);
    public bool IsRealtime { get; set; }
    /// <summary>
    /// UTC time of the realtime report.
    /// </summary>
    public DateTime Lifetime { get; set; }
    public int Likes { get; set; }
    public int Dislikes { get; set; }
    /// <summary>
    /// [-1 .. 1], (likes - dislikes) / (likes + dislikes).
    /// </summary>
    public double Reliability { get; set; }
    public IList<string> Comments { get; set; }
    public string CommentsFormatted => Comments != null ? string.Join("\n", Comments) : null;
    public bool AllowFeedbackFromMap => Source != null && Source.AllowsReporting && !Private;
    public bool IsActive => IsActiveAt(DateTime.Now);
    public bool IsScheduled => ExtraInfo?.Schedules != null && ExtraInfo.Schedules.Count > 0;

    bool HasFlags(SpeedtrapFlags flags) => ExtraInfo != null && (ExtraInfo.Flags & (uint)flags) != 0;

    /// <summary>
    /// Enabled, and with UseSchedules on, not switched off by an activity schedule at that time. An
    /// activity entry in force decides; outside every entry the speedtrap is active unless one of
    /// its entries is the time it is active.
    /// </summary>
    public bool IsActiveAt(DateTime time)
    {
        if (Status != SpeedtrapStatus.Enabled)
            return false;
        if (!UseSchedules || !IsScheduled)
            return true;

        var item = ScheduleInForce(PropertyCodes.Activity, time);
        if (item != null)
            return item.PropertyIntValue != 0;

        return !ExtraInfo.Schedules.Exists(s => s.PropertyCode == PropertyCodes.Activity && s.PropertyIntValue != 0);
    }

    protected SpeedtrapScheduleItem ScheduleInForce(PropertyCodes propertyCode, DateTime time)
    {
        if (!UseSchedules || !IsScheduled)
            return null;

        return ExtraInfo.Schedules.Find(s => s.PropertyCode == propertyCode && InForce(s, time));
    }

    /// <summary>
    /// The entry's window is its start time of day (and weekday for Weekly) on the latest day not
    /// after the given time, lasting Duration. Workdays and Holidays test that day with
    /// SpeedtrapScheduleItem.IsWorkday, or take Monday to Friday as workdays when it is not set.
    /// </summary>
    static bool InForce(SpeedtrapScheduleItem item, DateTime time)
    {
        DateTime start = time.Date + item.TimeStart.TimeOfDay;
        if (item.Period == Periods.Weekly)
            start = start.AddDays(-(((int)time.DayOfWeek - (int)item.TimeStart.DayOfWeek + 7) % 7));
        if (start > time)
            start = start.AddDays(item.Period == Periods.Weekly ? -7 : -1);

        if (item.Period == Periods.Workdays || item.Period == Periods.Holidays)
        {
            bool workday = SpeedtrapScheduleItem.IsWorkday != null ? SpeedtrapScheduleItem.IsWorkday(start)
                                                                    : start.DayOfWeek != DayOfWeek.Saturday && start.DayOfWeek != DayOfWeek.Sunday;
            if (workday != (item.Period == Periods.Workdays))
                return false;
        }
        else if (item.Period == Periods.None)
            return false;

        return time < start + item.Duration;
    }

    /// <summary>
    /// One line per schedule entry: shortFormat gets {0} the start and {1} the end as DateTime,
    /// {2} the speed limit and {3} speedUnits, both empty for an activity entry.
    /// </summary>
    public string SchedulesFormatted(string shortFormat, string speedUnits)
    {
        if (!IsScheduled)
            return null;

        var sb = new StringBuilder();
        foreach (var item in ExtraInfo.Schedules)
        {
            if (sb.Length > 0)
                sb.Append('\n');
            bool limit = item.PropertyCode == PropertyCodes.SpeedLimit;
            sb.AppendFormat(shortFormat, item.TimeStart, item.TimeUntil, limit ? item.PropertyDoubleValue.ToString("F0") : "", limit ? speedUnits : "");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Higher priority first, then by quad key and id, so a tile's list keeps a stable order.
    /// </summary>
    public int CompareTo(Speedtrap other)
    {
        if (other == null)
            return -1;
        if (Priority != other.Priority)
            return other.Priority.CompareTo(Priority);
        if (QuadKey != other.QuadKey)
            return QuadKey.CompareTo(other.QuadKey);
        return string.CompareOrdinal(Id, other.Id);
    }

    #region Binary cache
    /// <summary>
    /// Writes one record per speedtrap: header, id, FileRecord, description, zone name, and with
    /// ExtraInfo the FileRecordExtra followed by the pair id, the schedules, the geometry (X, Y, Z
    /// doubles per point) and the device model. Texts are UTF-8, their lengths byte counts.
    /// </summary>
    public static void WriteBinary(Stream stream, IEnumerable<Speedtrap> speedtraps)
    {
        foreach (var speedtrap in speedtraps)
            stream.Write(speedtrap.ToRecord());
    }

    /// <summary>
    /// Reads the records that WriteBinary wrote, to the end of the stream, and gives each
    /// speedtrap the source. A record cut short throws EndOfStreamException.
    /// </summary>
    public static List<Speedtrap> ReadBinary(Stream stream, IRadarSourceBase source)
    {
        var speedtraps = new List<Speedtrap>();
        byte[] size = new byte[sizeof(int)];
        while (stream.ReadAtLeast(size, size.Length, false) == size.Length)
        {
            int recordSize = BitConverter.ToInt32(size);
            if (recordSize < HEADER_SIZE)
                throw new InvalidDataException("Speedtrap record size " + recordSize);

            byte[] bytes = new byte[recordSize];
            size.CopyTo(bytes, 0);
            stream.ReadExactly(bytes, size.Length, recordSize - size.Length);

            var speedtrap = FromRecord(bytes);
            if (speedtrap != null)
            {
                speedtrap.Source = source;
                speedtraps.Add(speedtrap);
            }
        }

        return speedtraps;
    }

    protected byte[] ToRecord()
    {
        byte[] id = TextBytes(Id), description = TextBytes(Description), zone = TextBytes(Zone);
        var header = new FileRecordHeader
        {
            IdType = ID_TYPE_TEXT,
            IdLength = id.Length,
            HasExtraData = (short)(ExtraInfo != null ? BinaryFileExtraBlockTypes.Schedule : BinaryFileExtraBlockTypes.None)
        };
        var record = new FileRecord
        {
            QuadKey = QuadKey,
            Lon = Longitude,
            Lat = Latitude,
            SpeedtrapType = SpeedtrapType,
            Dir = Direction,
            DirType = DirType,
            Speedlimit = _SpeedLimit,
            SpeakDescription = SpeakDescription,
            Own = Own ? 1 : 0,
            Private = Private ? 1 : 0,
            Likes = Likes,
            Dislikes = Dislikes,
            Reliability = Reliability,
            DescriptionLength = description.Length,
            ZoneLength = zone.Length
        };

        using var body = new MemoryStream();
        body.Write(StructBytes(ref header, HEADER_SIZE));
        body.Write(id);
        body.Write(StructBytes(ref record, RECORD_SIZE));
        body.Write(description);
        body.Write(zone);
        if (ExtraInfo != null)
            WriteExtra(body, ExtraInfo);

        byte[] bytes = body.ToArray();
        BitConverter.TryWriteBytes(bytes, bytes.Length);
        return bytes;
    }

    static void WriteExtra(MemoryStream body, SpeedtrapExtraInfo extraInfo)
    {
        byte[] pair = TextBytes(extraInfo.PairSpeedtrapId), deviceModel = TextBytes(extraInfo.DeviceModel);
        var schedules = extraInfo.Schedules ?? [];
        var geometry = extraInfo.Geometry ?? [];
        var extra = new FileRecordExtra
        {
            Speed2 = extraInfo.Speed2,
            HalfWidth = extraInfo.HalfWidth,
            Offset = extraInfo.Offset,
            Range = extraInfo.Range,
            Sector = extraInfo.Sector,
            SecondDirection = extraInfo.SecondDirection,
            SectionLength = extraInfo.SectionLength,
            Flags = extraInfo.Flags,
            PairSpeedtrapLength = pair.Length,
            OSMWayId = extraInfo.OSMWayId,
            RearFacing = extraInfo.RearFacing ? 1 : 0,
            Violations = extraInfo.Violations,
            DeviceId = extraInfo.DeviceId,
            SchedulesCount = schedules.Count,
            GeometryType = extraInfo.GeometryType,
            GeometrySize = geometry.Count * GEOMETRY_POINT_SIZE,
            DeviceModelLength = deviceModel.Length
        };
        body.Write(StructBytes(ref extra, RECORD_EXTRA_SIZE));
        body.Write(pair);

        foreach (var item in schedules)
        {
            var schedule = new FileRecordSchedule
            {
                Period = item.Period,
                PropertyCode = item.PropertyCode,
                TimeStart = item.TimeStart.Ticks,
                Duration = item.Duration.Ticks,
                PropertyDoubleValue = item.PropertyDoubleValue,
                PropertyIntValue = item.PropertyIntValue
            };
            body.Write(StructBytes(ref schedule, SpeedtrapScheduleItem.BinaryRecordSize));
        }

        var writer = new BinaryWriter(body);
        foreach (var point in geometry)
        {
            writer.Write(point.X);
            writer.Write(point.Y);
            writer.Write(point.Z);
        }
        writer.Flush();

        body.Write(deviceModel);
    }

    /// <summary>
    /// Null for a record of an unknown id type.
    /// </summary>
    protected static Speedtrap FromRecord(byte[] bytes)
    {
        int position = 0;
        var header = ReadStruct<FileRecordHeader>(bytes, ref position, HEADER_SIZE);
        if (header.IdType != ID_TYPE_TEXT)
            return null;

        var speedtrap = new Speedtrap { Id = ReadText(bytes, ref position, header.IdLength) };
        var record = ReadStruct<FileRecord>(bytes, ref position, RECORD_SIZE);
        speedtrap.QuadKey = record.QuadKey;
        speedtrap.Longitude = record.Lon;
        speedtrap.Latitude = record.Lat;
        speedtrap.SpeedtrapType = record.SpeedtrapType;
        speedtrap.Direction = record.Dir;
        speedtrap.DirType = record.DirType;
        speedtrap._SpeedLimit = record.Speedlimit;
        speedtrap.SpeakDescription = record.SpeakDescription;
        speedtrap.Own = (record.Own & 1) != 0;
        speedtrap.Private = (record.Private & 1) != 0;
        speedtrap.Likes = record.Likes;
        speedtrap.Dislikes = record.Dislikes;
        speedtrap.Reliability = record.Reliability;
        speedtrap.Description = ReadText(bytes, ref position, record.DescriptionLength);
        speedtrap.Zone = ReadText(bytes, ref position, record.ZoneLength);

        if (header.HasExtraData == (short)BinaryFileExtraBlockTypes.Schedule)
        {
            speedtrap.ExtraInfo = ReadExtra(bytes, ref position);
            speedtrap.Violations = speedtrap.ExtraInfo.Violations;
        }

        return speedtrap;
    }

    static SpeedtrapExtraInfo ReadExtra(byte[] bytes, ref int position)
    {
        var extra = ReadStruct<FileRecordExtra>(bytes, ref position, RECORD_EXTRA_SIZE);
        var extraInfo = new SpeedtrapExtraInfo
        {
            Speed2 = extra.Speed2,
            HalfWidth = extra.HalfWidth,
            Offset = extra.Offset,
            Range = extra.Range,
            Sector = extra.Sector,
            SecondDirection = extra.SecondDirection,
            SectionLength = extra.SectionLength,
            Flags = extra.Flags,
            PairSpeedtrapId = ReadText(bytes, ref position, extra.PairSpeedtrapLength),
            OSMWayId = extra.OSMWayId,
            RearFacing = extra.RearFacing != 0,
            Violations = extra.Violations,
            DeviceId = extra.DeviceId,
            GeometryType = extra.GeometryType
        };

        if (extra.SchedulesCount > 0)
        {
            extraInfo.Schedules = new List<SpeedtrapScheduleItem>(extra.SchedulesCount);
            for (int i = 0; i < extra.SchedulesCount; i++)
            {
                var schedule = ReadStruct<FileRecordSchedule>(bytes, ref position, SpeedtrapScheduleItem.BinaryRecordSize);
                extraInfo.Schedules.Add(new SpeedtrapScheduleItem
                {
                    Period = schedule.Period,
                    PropertyCode = schedule.PropertyCode,
                    TimeStart = new DateTime(schedule.TimeStart),
                    Duration = new TimeSpan(schedule.Duration),
                    PropertyDoubleValue = schedule.PropertyDoubleValue,
                    PropertyIntValue = schedule.PropertyIntValue
                });
            }
        }

        if (extra.GeometrySize > 0)
        {
            extraInfo.Geometry = new List<CartesianValue>(extra.GeometrySize / GEOMETRY_POINT_SIZE);
            for (int end = position + extra.GeometrySize; position < end; position += GEOMETRY_POINT_SIZE)
            {
                var point = new CartesianValue();
                point.SetCartesian(BitConverter.ToDouble(bytes, position), BitConverter.ToDouble(bytes, position + sizeof(double)), BitConverter.ToDouble(bytes, position + 2 * sizeof(double)));
                extraInfo.Geometry.Add(point);
            }
        }

        extraInfo.DeviceModel = ReadText(bytes, ref position, extra.DeviceModelLength);
        return extraInfo;
    }

    /// <summary>
    /// The first size bytes of the struct, in the layout its FieldOffsets give.
    /// </summary>
    static ReadOnlySpan<byte> StructBytes<T>(ref T value, int size) where T : struct =>
        MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref value, 1)).Slice(0, size);

    static T ReadStruct<T>(byte[] bytes, ref int position, int size) where T : struct
    {
        byte[] buffer = new byte[Unsafe.SizeOf<T>()];
        Array.Copy(bytes, position, buffer, 0, size);
        position += size;
        return MemoryMarshal.Read<T>(buffer);
    }

    static byte[] TextBytes(string text) => string.IsNullOrEmpty(text) ? [] : Encoding.UTF8.GetBytes(text);

    static string ReadText(byte[] bytes, ref int position, int length)
    {
        string text = length > 0 ? Encoding.UTF8.GetString(bytes, position, length) : null;
        position += length;
        return text;
    }
    #endregion
}
