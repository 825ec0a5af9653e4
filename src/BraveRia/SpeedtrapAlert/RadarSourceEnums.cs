namespace BraveRia.SpeedtrapAlert
{
    /// <summary>
    /// Radarsource type
    /// </summary>
    public enum RadarSourceType
    {
        /// <summary>
        /// Undefined
        /// </summary>
        None = 0,

        /// <summary>
        /// Personal online radarsource
        /// </summary>
        Personal = 1,

        /// <summary>
        /// Online databese sources
        /// </summary>
        Online = 2,

        /// <summary>
        /// OneDrive file source
        /// </summary>
        OneDrive = 3,

        /// <summary>
        /// Google Drive file source
        /// </summary>
        GDrive = 4,

        /// <summary>
        /// Device storage file source
        /// </summary>
        DeviceStorage = 5,

        /// <summary>
        /// User file source
        /// </summary>
        FileStorage = 6,

        /// <summary>
        /// User file source funtined to .ZIP archive
        /// </summary>
        FileStorageZip = 7,

        /// <summary>
        /// User realtime source
        /// </summary>
        RealtimeVer1 = 0x000A,

        /// <summary>
        /// User realtime source
        /// </summary>
        RealtimeVer2 = 0x000B,

        /// <summary>
        /// Speedcam Online -> source RUS
        /// </summary>
        SpeedcamOnlineRusIgo8ExVer1 = 0x0064,

        /// <summary>
        /// Speedcam Online -> source KZ
        /// </summary>
        SpeedcamOnlineKzIgo8ExVer1 = 0x0065,

        /// <summary>
        /// Speedcam Online -> source AZ
        /// </summary>
        SpeedcamOnlineAzIgo8ExVer1 = 0x0066,

        /// <summary>
        /// Speedcam Online -> source GE
        /// </summary>
        SpeedcamOnlineGeIgo8ExVer1 = 0x0067,

        /// <summary>
        /// Additonal radar source - rus only fro Russia & post-sov countries
        /// </summary>
        RusAdditionalGeoJson = 0xC8,

        /// <summary>
        /// France radarsource - MultiRadars.com
        /// </summary>
        FranceGeoJson = 0x12C,

        /// <summary>
        /// France radarsource - CommunautéWaze.com
        /// </summary>
        FranceOfflineRealtimesGeoJson = 0x12D,

        /// <summary>
        /// Italy radarsource - Tutor.net
        /// </summary>
        ItalyGeoJson = 0x136,

        /// <summary>
        /// Belgium radarsource - Bip-Radars
        /// </summary>
        BelgiumGeoJson = 0x190,

        /// <summary>
        /// Israel radarsource - Gozali.me
        /// </summary>
        IsraelGeoJson = 0x1F4,

        /// <summary>
        /// PocketGPSWorld.com UK radarsources
        /// </summary>
        PocketGPSWorldUK = 0x258,

        /// <summary>
        /// PocketGPSWorld.com EU radarsources
        /// </summary>
        PocketGPSWorldEU = 0x259,

        /// <summary>
        /// PocketGPSWorld.com AUS & NZ radarsources
        /// </summary>
        PocketGPSWorldAusNz = 0x25A,

        /// <summary>
        /// Reserved max value
        /// </summary>
        MaxValue = 0x3E8
    }
}

namespace BraveRia.SpeedtrapAlert.RadarSources
{
    /// <summary>
    /// Radarsource file format
    /// </summary>
    public enum RadarSourceFormat
    {
        /// <summary>
        /// Defined by <see cref="RadarSourceType"/>
        /// </summary>
        DefinedBySourceType,

        /// <summary>
        /// Igo8 compatible CSV file
        /// </summary>
        Igo8,

        /// <summary>
        /// GarminCSV compatible CSV file
        /// </summary>
        GarminCSV,

        /// <summary>
        /// Tomtom OV2
        /// </summary>
        TomtomOv2,

        /// <summary>
        /// Microsoft GPX
        /// </summary>
        Gpx,

        /// <summary>
        /// ANY KML
        /// </summary>
        Kml,

        /// <summary>
        /// Navitel EXT
        /// </summary>
        Navitel,

        /// <summary>
        /// GeoJSON for Open source
        /// </summary>
        GeoJson,

        /// <summary>
        /// EXCAM (RussianCARDriveOnline)
        /// </summary>
        ExCam
    }

    /// <summary>
    /// RadarSource chnaged
    /// </summary>
    public enum RadarSourceChangedValues
    {
        /// <summary>
        /// Tells listeners which group of source properties changed. All asks them to refresh
        /// everything.
        /// </summary>
        All = 0,
        Statistics = 1,
        Activation = 2,
        Communication = 3,
        Summary = 4
    }

    /// <summary>
    /// Various RadarSource statuses
    /// </summary>
    public enum RadarSourceStatus
    {
        /// <summary>
        /// No any activities with source OR just processed by the user
        /// </summary>
        Ready = 0,

        /// <summary>
        /// Downloading
        /// </summary>
        Downloading = 1,

        /// <summary>
        /// Download and merge (only for some Online sources - other leave as busy)
        /// </summary>
        Updating = 2,

        /// <summary>
        /// Source specific busy status
        /// </summary>
        Busy = 3
    }

    /// <summary>
    /// How often a source refreshes. Start means refresh at launch.
    /// </summary>
    public enum RadarSourceUpdate
    {
        None,
        Start,
        Daily,
        TwiceWeek,
        Weekly,
        Monthly
    }
}
