/*
 * Checks that the bundled resources match what the app expects: every raw sound parses as a PCM
 * wave with data, and resource ids used as bare numbers still map to the expected layouts and
 * drawables. NameOf maps an id back to its field name in a generated resource class, and both
 * tests read files under Resources beside the test binaries.
 */
using System.Reflection;
using System.Xml.Linq;
using BraveRia.Media;
using SpeedtrapAlertAndroid;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class ResourcesTests
{
    private static readonly string ResourcesDir = Path.Combine(AppContext.BaseDirectory, "Resources");

    /// <summary>
    /// Single throws if no int field, or more than one, holds the id, so a renumbered or shared id
    /// fails the test.
    /// </summary>
    private static string NameOf(Type kind, int id) =>
        kind.GetFields(BindingFlags.Public | BindingFlags.Static).Single(f => f.FieldType == typeof(int) && (int)f.GetValue(null)! == id).Name;

    [Fact]
    public void EverySoundLoadsAsPcmWave()
    {
        foreach (FieldInfo sound in typeof(Resource.Raw).GetFields())
        {
            // Each Resource.Raw field name is expected to have a matching raw/<name>.wav file, and
            // a missing file throws.
            using var reader = new BinaryReader(File.OpenRead(Path.Combine(ResourcesDir, "raw", sound.Name + ".wav")));
            var wave = new WaveFile(reader);

            // A format code of 1 marks uncompressed PCM in the WAVE fmt chunk.
            Assert.Equal(1, wave.FmtCode);
            Assert.Contains(wave.BitDepth, new short[] { 8, 16 });
            Assert.True(wave.DataSize > 0, sound.Name);
            Assert.Equal(wave.DataSize, wave.Data.Length);
        }
    }

    [Fact]
    public void HardCodedIdsKeepTheirResources()
    {
        // AvgSpeedActivity and BeeperActivity set their layouts by number, GraphicSystem its bitmaps.
        string avgSpeed = NameOf(typeof(Resource.Layout), 0x7f0c0024);
        string beeper = NameOf(typeof(Resource.Layout), 0x7f0c0025);
        XNamespace android = "http://schemas.android.com/apk/res/android";
        // Joins every element's android:id into one string, so the asserts below match by
        // substring.
        string IdsOf(string layout) => string.Join(" ", XDocument.Load(Path.Combine(ResourcesDir, "layout", layout + ".xml"))
            .Descendants().Select(e => (string)e.Attribute(android + "id")));

        Assert.Contains("@+id/avgspeed_radiogroup_reset", IdsOf(avgSpeed));
        Assert.Contains("@+id/beeper_freq_bar", IdsOf(beeper));
        Assert.Equal("modifier_shared", NameOf(typeof(Resource.Drawable), 2131231117));
        Assert.Equal("priority_0", NameOf(typeof(Resource.Drawable), 2131230887));
        Assert.Equal("pictogram_2040", NameOf(typeof(Resource.Drawable), 2131231230));
        // This drawable is checked by its file name, not by id.
        Assert.True(File.Exists(Path.Combine(ResourcesDir, "drawable", "marker_5400.png")));
    }
}
