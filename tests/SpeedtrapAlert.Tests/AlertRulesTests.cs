/*
 * Tests of AlertsManager's alert rules and POI types: each test loads both lists from the app's
 * isolated storage, or from the region's defaults when the files are missing, then checks how
 * AssignRadarTypes gives speedtraps their alert, status and count, how saved lists read back and
 * how damaged files are refused. The constructor and Dispose both delete the two files, and
 * LoadManager always loads the POI types before the alert list. POIType.POITypeNames is static, so
 * the constructor sets it again for every test.
 */
using System.IO.IsolatedStorage;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.POI;
using BraveRia.SpeedtrapAlert.Speedtraps;
using SpeedtrapAlertAndroid;
using Xunit;

namespace SpeedtrapAlert.Tests;

/// <summary>
/// The alert rules and POI types of AlertsManager, kept in the app's isolated storage. Each test
/// starts and ends without the two files.
/// </summary>
public class AlertRulesTests : IDisposable
{
    /// <summary>
    /// A source stub whose settable ActiveSpeedtraps lets the tests read how many of its speedtraps
    /// AssignRadarTypes counted as active; DefaultRadarType 1 is what a speedtrap of type 0 takes.
    /// </summary>
    internal class Database : IRadarSourceBase
    {
        public RadarSourceType SourceType => RadarSourceType.Personal;
        public int Order { get; set; }
        public int ActiveSpeedtraps { get; set; }
        public int TotalSpeedtraps { get; set; }
        public int DefaultRadarType { get; set; } = 1;
        public bool AllowsReporting => true;
    }

    public AlertRulesTests()
    {
        POIType.POITypeNames = POITypeNames.International;
        // Without the files, the loads fall back to the region's defaults, as the first test
        // expects French names for FR.
        DeleteFiles();
    }

    public void Dispose() => DeleteFiles();

    static void DeleteFiles()
    {
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        foreach (var name in new[] { AlertsManager.ALERTSLIST_FILENAME, AlertsManager.POITYPES_FILENAME })
            if (store.FileExists(name))
                store.DeleteFile(name);
    }

    static void WriteFile(string name, string text)
    {
        using var store = IsolatedStorageFile.GetUserStoreForApplication();
        // FileMode.Create truncates an existing file, so the text written is the file's whole
        // content.
        using var writer = new StreamWriter(store.OpenFile(name, FileMode.Create, FileAccess.Write));
        writer.Write(text);
    }

    static AlertsManager LoadManager(string region, string language)
    {
        var manager = new AlertsManager { RegionSystem = new RegionSystemBase { Region = region, Language = language, Units = UnitsType.Metric } };
        Assert.True(manager.LoadPOITypes());
        Assert.True(manager.LoadAlertsList());
        return manager;
    }

    [Fact]
    public void DefaultRulesOfTheRegionGiveEachCodeItsAlert()
    {
        var manager = LoadManager("FR", "fr");
        var redlight = new Speedtrap { Id = "r", SpeedtrapType = 3, Source = new Database() };
        // SpeedtrapType keeps its default 0 here, and the shared source makes both speedtraps
        // count toward one ActiveSpeedtraps.
        var untyped = new Speedtrap { Id = "u", Source = redlight.Source };

        manager.AssignRadarTypes([redlight, untyped]);

        Assert.Equal("Radar de feu rouge", redlight.Alert.Name);
        Assert.Equal(AlertPriority.Medium, redlight.Alert.Priority);
        Assert.Equal(VoiceAlertType.NameAndDistance, redlight.Alert.VoiceAlert);
        Assert.Equal(425d, redlight.Alert.FirstWarningDistance);
        Assert.Equal(150d, redlight.Alert.BeeperDistance);
        Assert.Null(redlight.Alert.FirstWarningSound);
        Assert.Equal(SpeedtrapStatus.Enabled, redlight.Status);
        Assert.Equal(8u, redlight.Violations);
        // Type 0 takes the database's default type 1, whose French alert also covers 100030.
        Assert.Equal(1, untyped.SpeedtrapType);
        Assert.Equal([1, 100030], untyped.Alert.Codes);
        Assert.Equal(AlertPriority.High, untyped.Alert.Priority);
        // Both speedtraps are enabled, so the source counts 2.
        Assert.Equal(2, redlight.Source.ActiveSpeedtraps);

        // Deleted again so the German load reads its own defaults and nothing the French one may
        // have left.
        DeleteFiles();
        var other = LoadManager("DE", "de");
        var alert = other.Alerts.First(a => a.AppliedToCode(3));
        Assert.Equal("Redlight camera", alert.Name);
        Assert.Equal(825d, alert.FirstWarningDistance);
        Assert.Equal(1600d, alert.BeeperDistance);
        Assert.Equal("haydensashi", alert.FirstWarningSound);
    }

    [Fact]
    public void DisabledTypesAndAlertsDecideTheSpeedtrapStatus()
    {
        var manager = LoadManager("DE", "de");
        manager.POITypes[3].Disabled = true;
        manager.POITypes[100500].Disabled = true;
        manager.Alerts.First(a => a.AppliedToCode(100400)).Active = false;
        manager.Alerts.RemoveAll(a => a.AppliedToCode(100500));
        var source = new Database();
        // One source for all four, so ActiveSpeedtraps sums over them.
        Speedtrap Trap(int type) => new() { SpeedtrapType = type, Source = source };
        var typeDisabled = Trap(3);
        var alertOff = Trap(100400);
        var noAlert = Trap(100500);
        var unknown = Trap(999);

        // Four cases: type 3 disabled, alert of 100400 switched off, 100500 disabled with its
        // alert removed, 999 known to neither list.
        manager.AssignRadarTypes([typeDisabled, alertOff, noAlert, unknown]);

        // A disabled type that still has an alert reads DisabledByAlert, the same as a
        // switched-off alert; only a speedtrap with no alert at all gets DisabledByType.
        Assert.Equal(SpeedtrapStatus.DisabledByAlert, typeDisabled.Status);
        Assert.Equal(SpeedtrapStatus.DisabledByAlert, alertOff.Status);
        Assert.Null(noAlert.Alert);
        Assert.Equal(SpeedtrapStatus.DisabledByType, noAlert.Status);
        // Unknown code 999 stays enabled and is the one speedtrap counted, so ActiveSpeedtraps is
        // 1.
        Assert.Equal(SpeedtrapStatus.Enabled, unknown.Status);
        Assert.Equal(2u, unknown.Violations);
        Assert.Equal(1, source.ActiveSpeedtraps);
        Assert.True(manager.AlertIsDisabled(100400));
        Assert.True(manager.POITypeIsDisabled(3));
        // Having no alert for 999 does not make AlertIsDisabled report it.
        Assert.False(manager.AlertIsDisabled(999));
    }

    [Fact]
    public void SavedRulesReadBackWithTheUsersChanges()
    {
        var manager = LoadManager("DE", "de");
        var alert = manager.Alerts.First(a => a.AppliedToCode(3));
        alert.FirstWarningDistance = 600;
        alert.VoiceAlert = VoiceAlertType.OnlyName;
        alert.Active = false;
        // The codes are reordered so the reload can show that their order is kept.
        alert.Codes = [3, 2];
        manager.POITypes[100400].Name = "Mobile";
        manager.POITypes[100400].Disabled = true;
        Assert.True(manager.SaveAlertsList());
        Assert.True(manager.SavePOITypes());

        // Loaded as FR, yet the saved German lists come back: files on disk take precedence over
        // the region's defaults.
        var reloaded = LoadManager("FR", "fr");

        Assert.Equal(manager.Alerts.Select(a => a.Id), reloaded.Alerts.Select(a => a.Id));
        var read = reloaded.Alerts.Single(a => a.Id == alert.Id);
        Assert.Equal(600d, read.FirstWarningDistance);
        Assert.Equal(VoiceAlertType.OnlyName, read.VoiceAlert);
        Assert.Equal([3, 2], read.Codes);
        // The saved Active false makes code 3's alert disabled after the reload.
        Assert.True(reloaded.AlertIsDisabled(3));
        Assert.Equal("Mobile", reloaded.POITypes[100400].Name);
        Assert.True(reloaded.POITypeIsDisabled(100400));
        Assert.Equal(manager.POITypes.Keys, reloaded.POITypes.Keys);
    }

    [Fact]
    public void DamagedFilesLeaveTheListsUnloaded()
    {
        // Truncated XML fails the POI types load; the alert file below is well-formed, but its
        // root is Alerts, and that load fails too.
        WriteFile(AlertsManager.POITYPES_FILENAME, "<Contents><POIType Code=\"1\"><Name>");
        WriteFile(AlertsManager.ALERTSLIST_FILENAME, "<?xml version=\"1.0\"?><Alerts></Alerts>");
        var manager = new AlertsManager { RegionSystem = new RegionSystemBase { Region = "DE", Language = "de" } };

        Assert.False(manager.LoadPOITypes());
        Assert.Null(manager.POITypes);
        Assert.False(manager.LoadAlertsList());
        Assert.Null(manager.Alerts);
        // With Alerts null after the failed load, saving reports failure as well.
        Assert.False(manager.SaveAlertsList());

        // Inside a sound file, values out of range keep the field's default.
        WriteFile(AlertsManager.ALERTSLIST_FILENAME, "<Contents><Alert Id=\"bad\"><Codes>3</Codes><Priority>4</Priority>" +
                  "<VoiceAlert>9</VoiceAlert><WarningWindowType>1</WarningWindowType><FirstWarningDistance>x</FirstWarningDistance></Alert></Contents>");

        Assert.True(manager.LoadAlertsList());
        var alert = Assert.Single(manager.Alerts);
        Assert.True(alert.AppliedToCode(3));
        // "bad" is no Guid, so the alert is given a new, non-empty one.
        Assert.NotEqual(Guid.Empty, alert.Id);
        // Priority 4, VoiceAlert 9 and the text "x" each fall back, to Low, None and 0;
        // WarningWindowType 1 leaves PopupWindowType at 0.
        Assert.Equal(AlertPriority.Low, alert.Priority);
        Assert.Equal(VoiceAlertType.None, alert.VoiceAlert);
        Assert.Equal(0, alert.PopupWindowType);
        Assert.Equal(0d, alert.FirstWarningDistance);
    }
}
