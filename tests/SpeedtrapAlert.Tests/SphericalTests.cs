/*
 * Checks the spherical geometry helpers: distance, bearing and travel between fixes,
 * point-in-convex-polygon tests and inflation, quad keys of grid tiles, deviation from a section,
 * cyclic bearing arithmetic, a trend line, and sunrise and sunset. Bearings and offsets are in
 * radians, so degrees go through DEG, and distances are in metres on a sphere of radius 6.371e6.
 */
using BraveRia.AleStats;
using BraveRia.SpeedtrapAlert;
using BraveRia.Spherical;
using BraveRia.Spherical.Grid;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class SphericalTests
{
    private const double DEG = Math.PI / 180;

    /// <summary>
    /// A satellite fix with 5 m accuracy.
    /// </summary>
    private static AleLocation Fix(double latitude, double longitude) => new(latitude, longitude, 5, LocationProviderType.Satellite);

    /// <summary>
    /// half is in degrees, so the square spans twice half in both latitude and longitude around the
    /// centre.
    /// </summary>
    private static List<CartesianValue> Square(double latitude, double longitude, double half) =>
    [
        // The map's viewport order: near left, far left, far right, near right.
        new(latitude - half, longitude - half, true), new(latitude + half, longitude - half, true),
        new(latitude + half, longitude + half, true), new(latitude - half, longitude + half, true),
    ];

    [Fact]
    public void DistanceAndBearingBetweenTwoFixes()
    {
        AleLocation munich = Fix(48.137, 11.575), berlin = Fix(52.52, 13.405);

        // About 504 km, checked to the nearest metre; the bearing comes back in radians, about
        // 14.22° east of north.
        Assert.Equal(504338, munich.DistanceTo(berlin), 0);
        Assert.Equal(14.2245, munich.BearingTo(berlin) / DEG, 3);
        // Declination and RightAscension give back the latitude and longitude in degrees.
        Assert.Equal(52.52, berlin.Declination, 9);
        Assert.Equal(13.405, berlin.RightAscension, 9);

        // Travelling the measured distance along the measured bearing lands within 1 cm of Berlin,
        // so PointTo and DistanceTo agree on the sphere.
        var reached = munich.PointTo(munich.DistanceTo(berlin), munich.BearingTo(berlin), 6.371e6);
        Assert.True(reached.DistanceTo(berlin) < 0.01);
    }

    [Fact]
    public void ContentAreaHoldsPointsInsideItAndNoneOutside()
    {
        var viewPort = Square(48, 11, 0.01);
        var area = new List<CartesianValue>();
        // Only the far edge moves out, by 0.02°.
        viewPort.InflateConvex([0, 0.02 * DEG, 0, 0], area);

        // Offsets follow the edges in vertex order, so index 1 is the edge from far left to far
        // right. Moved 0.02° out, the far edge lies at 48.03°, which takes in 48.02 but not 48.04,
        // while the unmoved side edges still leave out 11.02.
        Assert.True(new CartesianValue(48, 11, true).InsideConvex(viewPort));
        Assert.False(new CartesianValue(48.02, 11, true).InsideConvex(viewPort));
        Assert.True(new CartesianValue(48.02, 11, true).InsideConvex(area));
        Assert.False(new CartesianValue(48.04, 11, true).InsideConvex(area));
        Assert.False(new CartesianValue(48, 11.02, true).InsideConvex(area));

        // Reversing the corners flips the winding; InsideConvex gives the same answers either way.
        viewPort.Reverse();
        Assert.True(new CartesianValue(48, 11, true).InsideConvex(viewPort));
        Assert.False(new CartesianValue(48.02, 11, true).InsideConvex(viewPort));
    }

    [Fact]
    public void PointKeyMaskedToALevelIsTheTileThatCoversIt()
    {
        var point = new CartesianValue(48.137, 11.575, true);
        // Keys at the finest level, one for the centre and one for a point 1° further north.
        long key = new SphereGridTile(point, SphereGridHelper.MAX_LEVEL).QuadKey;
        long farKey = new SphereGridTile(new CartesianValue(49.137, 11.575, true), SphereGridHelper.MAX_LEVEL).QuadKey;

        var tiles = SphereGridTile.CoverPolygonByTiles(Square(48.137, 11.575, 0.01), 12);
        // Masking a fine key to level 12 gives the key of the level-12 tile holding that point.
        // The centre's masked key must therefore be among the tiles covering the square, and the
        // far point's must not.
        long mask = SphereGridHelper.QuadKeyMask(12);

        Assert.All(tiles, t => Assert.Equal(12, t.Level));
        Assert.Contains(key & mask, tiles.Select(t => t.QuadKey));
        Assert.DoesNotContain(farKey & mask, tiles.Select(t => t.QuadKey));
        Assert.Equal(new SphereGridTile(point, 12).QuadKey, key & mask);

        // A higher ratio gives a finer level, and a larger first argument gives a coarser one.
        Assert.True(SphereGridHelper.LevelForCircleToTriangleRatio(0.001, 64) > SphereGridHelper.LevelForCircleToTriangleRatio(0.001, 16));
        Assert.True(SphereGridHelper.LevelForCircleToTriangleRatio(0.001, 16) > SphereGridHelper.LevelForCircleToTriangleRatio(0.01, 16));
    }

    [Fact]
    public void SectionDeviationIsNegativeOffTheSection()
    {
        AleLocation start = Fix(48, 11), end = Fix(48, 11.01);
        // Halfway along the section, then 10 m off at a right angle to its bearing.
        var beside = start.PointTo(start.DistanceTo(end) / 2, start.BearingTo(end), 6.371e6)
            .PointTo(10, start.BearingTo(end) - Math.PI / 2, 6.371e6);

        // The deviation is an angular distance in radians, 10 m over the radius. Points past
        // either end, east of the end or west of the start, come out negative.
        Assert.Equal(10 / 6.371e6, beside.TestSection(start, end), 9);
        Assert.True(Fix(48, 11.02).TestSection(start, end) < 0);
        Assert.True(Fix(48, 10.99).TestSection(start, end) < 0);
    }

    [Fact]
    public void BearingsWrapAroundNorth()
    {
        // The difference runs from the receiver to the argument the short way across north, so its
        // sign gives the turn: 350 to 10 is +20, 10 to 350 is -20.
        Assert.Equal(20, 350d.BearingsDiff(10, true), 9);
        Assert.Equal(-20, 10f.BearingsDiff(350, true), 4);
        Assert.Equal(Math.PI / 2, (1.5 * Math.PI).OppositeBearing(), 9);
        // The cyclic mean of 350° and 10° is north, not the arithmetic 180°; comparing through
        // BearingsDiff accepts either 0 or 2π.
        Assert.Equal(0, 0d.BearingsDiff(new[] { 350 * DEG, 10 * DEG }.AverageCyclic(0, 2 * Math.PI)), 9);

        // The asserted slope 1 and intercept 10 fit the values placed at x = 0, 2 and 4.
        double slope = new[] { 10d, 12, 14 }.TrendLine(v => v, out double intercept, 2);
        Assert.Equal(1, slope, 9);
        Assert.Equal(10, intercept, 9);
    }

    [Fact]
    public void SunriseAndSunsetInClockTimeOrPolarDayAndNight()
    {
        // At 23:00 on 21 June at UTC+2, the nearest pair is that same day's, given as clock times
        // at that offset; the ranges allow a few minutes.
        var (sunrise, sunset) = Fix(48.137, 11.575).NearestSunriseSunset(new DateTimeOffset(2024, 6, 21, 23, 0, 0, TimeSpan.FromHours(2)));
        Assert.InRange(sunrise, new DateTime(2024, 6, 21, 5, 9, 0), new DateTime(2024, 6, 21, 5, 16, 0));
        Assert.InRange(sunset, new DateTime(2024, 6, 21, 21, 13, 0), new DateTime(2024, 6, 21, 21, 20, 0));

        var tromso = Fix(69.65, 18.96);
        // Under polar day sunrise is MinValue and sunset MaxValue, so every time lies between
        // them; under polar night the two are swapped and none does.
        Assert.Equal((DateTime.MinValue, DateTime.MaxValue), tromso.NearestSunriseSunset(new DateTimeOffset(2024, 6, 21, 12, 0, 0, TimeSpan.FromHours(2))));
        Assert.Equal((DateTime.MaxValue, DateTime.MinValue), tromso.NearestSunriseSunset(new DateTimeOffset(2024, 12, 21, 12, 0, 0, TimeSpan.FromHours(1))));
    }
}
