/*
 * Checks speedtraps against the binary cache, their schedules and the warnings built on them. A
 * round trip through Speedtrap.WriteBinary and ReadBinary must restore every member. The raw bytes
 * are also read to pin the record layout: each record starts with its Int32 length, followed by
 * the header, the id and the fixed record. The schedule tests change the static
 * Speedtrap.UseSchedules and SpeedtrapScheduleItem.IsWorkday, so each one restores them in a
 * finally block to keep other tests unaffected. The last test pins the priority figures, progress,
 * sort order and popup flags of SpeedtrapWarning.
 */
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// Speedtraps in the binary cache, their schedules, and the warnings built on them.
/// </summary>
public class SpeedtrapTests
{
    static Speedtrap Plain() => new() { Id = "p", Latitude = -33.9, Longitude = 151.2, SpeedtrapType = 1, Private = true };

    [Fact]
    public void SpeedtrapsSurviveTheCache()
    {
        var source = new AlertRulesTests.Database();
        var section = new Speedtrap
        {
            Id = "sec-1", Latitude = 48.85, Longitude = 2.35, QuadKey = 0x1234_5678_9abcL, SpeedtrapType = 100010, Direction = 90, DirType = 1,
            SpeedLimit = 110, Description = "Tunnel d'Orléans", Zone = "A", SpeakDescription = 2, Own = true, Likes = 3, Dislikes = 1, Reliability = 0.5,
            Violations = 2, Source = source,
            ExtraInfo = new SpeedtrapExtraInfo
            {
                Speed2 = 90, SectionLength = 1500, SecondDirection = Math.PI / 2, Flags = (uint)SpeedtrapFlags.AvgControlStart, PairSpeedtrapId = "sec-2",
                OSMWayId = 42, RearFacing = true, Violations = 2, DeviceId = 7, DeviceModel = "Mesta", GeometryType = 2,
                Schedules = [SpeedtrapScheduleItem.CreateFromString("weekly;2025-06-02 07:30;3;speedlimit;30")],
                Geometry = [new CartesianValue(48.85, 2.35, true), new CartesianValue(48.86, 2.37, true)]
            }
        };
        var plain = Plain();
        plain.Source = source;
        var stream = new MemoryStream();

        Speedtrap.WriteBinary(stream, [section, plain]);
        stream.Position = 0;
        var read = Speedtrap.ReadBinary(stream, source);

        // Strict equivalence compares every public member in depth, so any field of Speedtrap or
        // its ExtraInfo that the format loses, schedules and geometry included, fails here.
        Assert.Equivalent(new[] { section, plain }, read, true);
        Assert.True(read[0].IsSectionCameraStart);
        Assert.Equal(1500d, read[0].SectionLength);
        // The plain record is header, id and FileRecord, with Lat at offset 16 of FileRecord.
        byte[] bytes = stream.ToArray();
        // The first record starts at offset 0 and begins with its own length, so that Int32 is
        // also the offset of the second record.
        int second = BitConverter.ToInt32(bytes, 0);
        // The plain speedtrap has no extra info, so its length is just the header, the single byte
        // of id "p" and the fixed record.
        Assert.Equal(Speedtrap.HEADER_SIZE + 1 + Speedtrap.RECORD_SIZE, BitConverter.ToInt32(bytes, second));
        Assert.Equal(-33.9, BitConverter.ToDouble(bytes, second + Speedtrap.HEADER_SIZE + 1 + 16));
    }

    [Fact]
    public void CacheSkipsRecordsOfAnotherIdTypeAndRefusesACutOne()
    {
        var stream = new MemoryStream();
        Speedtrap.WriteBinary(stream, [new Speedtrap { Id = "old" }, Plain()]);
        byte[] bytes = stream.ToArray();
        // Zeroes the Int32 at offset 4 of the first record, its id type here. The reader must then
        // step over that record by its length and return only the second.
        BitConverter.TryWriteBytes(bytes.AsSpan(4), 0);

        var read = Speedtrap.ReadBinary(new MemoryStream(bytes), null);

        Assert.Equal("p", Assert.Single(read).Id);
        // Dropping the last byte leaves the second record short, and the reader throws rather than
        // return a partial list.
        Assert.Throws<EndOfStreamException>(() => Speedtrap.ReadBinary(new MemoryStream(bytes[..^1]), null));
    }

    [Fact]
    public void ScheduleSwitchesTheSpeedtrapOnlyInsideItsWindow()
    {
        // Fields are period, start, duration in hours, action and value: this window runs from
        // 22:00 to 02:00 and so crosses midnight.
        var night = new Speedtrap { ExtraInfo = new() { Schedules = [SpeedtrapScheduleItem.CreateFromString("daily;22:00;4;active;1")] } };
        var monday = new DateTime(2025, 6, 2);
        try
        {
            Assert.True(night.IsActiveAt(monday.AddHours(23)));
            // 25.5 hours after Monday's midnight is 01:30 on Tuesday, still inside the window
            // begun on Monday night.
            Assert.True(night.IsActiveAt(monday.AddHours(25.5)));
            Assert.False(night.IsActiveAt(monday.AddHours(12)));

            // UseSchedules is static, hence the reset in finally; with it off, the noon check
            // outside the window counts as active.
            Speedtrap.UseSchedules = false;
            Assert.True(night.IsActiveAt(monday.AddHours(12)));
            // The status turns the speedtrap off even at 23:00.
            night.Status = SpeedtrapStatus.DisabledByType;
            Assert.False(night.IsActiveAt(monday.AddHours(23)));
        }
        finally
        {
            Speedtrap.UseSchedules = true;
        }
    }

    [Fact]
    public void SchedulePeriodsPickTheirDays()
    {
        Speedtrap Scheduled(string line) => new() { ExtraInfo = new() { Schedules = [SpeedtrapScheduleItem.CreateFromString(line)] } };
        var monday = new DateTime(2025, 6, 2);
        // Starting on Tuesday 3 June, it repeats on Tuesdays: 09:00 Tuesday falls in its 08:00 to
        // 10:00 window, 09:00 Monday does not.
        var weekly = Scheduled("weekly;2025-06-03 08:00;2;active;1");
        var workdays = Scheduled("workdays;08:00;2;active;1");
        var pausedOnHolidays = Scheduled("holidays;08:00;10;active;0");
        var holiday = SpeedtrapScheduleItem.IsWorkday;
        try
        {
            Assert.True(weekly.IsActiveAt(monday.AddDays(1).AddHours(9)));
            Assert.False(weekly.IsActiveAt(monday.AddHours(9)));

            Assert.True(workdays.IsActiveAt(monday.AddHours(9)));
            // Five days after Monday is Saturday, which the default IsWorkday does not count.
            Assert.False(workdays.IsActiveAt(monday.AddDays(5).AddHours(9)));
            // IsWorkday is a static delegate, and this makes Monday a holiday. The holidays
            // schedule below relies on it, so the swap comes before those checks and is undone in
            // finally.
            SpeedtrapScheduleItem.IsWorkday = t => t.Date != monday;
            Assert.False(workdays.IsActiveAt(monday.AddHours(9)));

            // Value 0 on a holiday switches the speedtrap off from 08:00 to 18:00, so 09:00 is off
            // and 20:00, past the window, is on.
            Assert.False(pausedOnHolidays.IsActiveAt(monday.AddHours(9)));
            Assert.True(pausedOnHolidays.IsActiveAt(monday.AddHours(20)));
        }
        finally
        {
            SpeedtrapScheduleItem.IsWorkday = holiday;
        }
    }

    [Fact]
    public void WarningsRankByAlertSpokenDescriptionAndOverspeed()
    {
        var now = DateTime.Now;
        var near = new SpeedtrapWarning { Id = "a", Speedtrap = new Speedtrap { Alert = new Alert(1, "Fixed", UnitsType.Metric), Distance = 250 }, DetectedAt = 1000 };
        var spoken = new SpeedtrapWarning
        {
            Id = "b",
            Speedtrap = new Speedtrap { Alert = new Alert(3, "Red", AlertPriority.Medium, UnitsType.Metric), Distance = 600, Description = "School", SpeakDescription = 2 }
        };
        var section = new SpeedtrapWarning
        {
            Id = "c",
            Speedtrap = new Speedtrap { Distance = 100, ExtraInfo = new() { SectionLength = 2000 } },
            Section = new AverageSpeedSection { Id = "s" },
            DistanceLeft = 500
        };

        // 21 for a plain alert 250 m ahead and 41 for a Medium-priority one whose description is
        // spoken; an overspeed of High raises the first to 27.
        Assert.Equal(21f, near.Priority(now));
        Assert.Equal(41f, spoken.Priority(now));
        near.SpeedLimit = 50;
        near.OverspeedAlert = AlertLevel.High;
        Assert.Equal(27f, near.Priority(now));

        Assert.Equal(0.25f, near.Progress);
        // The section's figure matches DistanceLeft 500 over SectionLength 2000.
        Assert.Equal(0.25f, section.Progress);
        var warnings = new List<SpeedtrapWarning> { section, spoken, near };
        // The order comes from SpeedtrapWarning's own comparison, not from Priority: near, with
        // the lowest figure, still sorts first.
        warnings.Sort();
        Assert.Equal([near, spoken, section], warnings);

        Assert.True(near.Visualize);
        // The Alert is reached through the speedtrap, so changing its window type changes the
        // warning's flags at once.
        near.Speedtrap.Alert.PopupWindowType = (int)WarningWindowType.None;
        Assert.True(near.NoPopup);
        Assert.False(near.Visualize);
    }
}
