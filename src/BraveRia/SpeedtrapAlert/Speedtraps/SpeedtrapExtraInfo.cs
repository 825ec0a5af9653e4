using System.Collections.Generic;
using BraveRia.Spherical;

namespace BraveRia.SpeedtrapAlert.Speedtraps;

/// <summary>
/// The extra attributes of a speedtrap, the FileRecordExtra part of its cache record and the
/// tails that record announces (pair id, schedules, geometry, device model).
/// </summary>
public class SpeedtrapExtraInfo
{
    /// <summary>
    /// Speed limit for afterburner cameras; 0 when there is none.
    /// </summary>
    public double Speed2 { get; set; }
    public double HalfWidth { get; set; }
    public double Offset { get; set; }
    public double Range { get; set; }
    public double Sector { get; set; }
    /// <summary>
    /// Direction of the second camera of a pair in radians; negative when there is none.
    /// </summary>
    public double SecondDirection { get; set; } = -1;
    /// <summary>
    /// Length of the average speed section in metres; 0 when the speedtrap is no section.
    /// </summary>
    public double SectionLength { get; set; }
    /// <summary>
    /// SpeedtrapFlags bits.
    /// </summary>
    public uint Flags { get; set; }
    public string PairSpeedtrapId { get; set; }
    public long OSMWayId { get; set; }
    public bool RearFacing { get; set; }
    /// <summary>
    /// ViolationType bits given by the database.
    /// </summary>
    public uint Violations { get; set; }
    public int DeviceId { get; set; }
    public string DeviceModel { get; set; }
    public List<SpeedtrapScheduleItem> Schedules { get; set; }
    public int GeometryType { get; set; }
    public IList<CartesianValue> Geometry { get; set; }
}
