namespace BraveRia.SpeedtrapAlert.Communication
{
    /// <summary>
    /// Base client type
    /// </summary>
    public enum CommunicationClientType
    {
        /// <summary>
        /// Values are grouped by decade per backend: 1–10 server, 20s Firebase, 30s Google Drive,
        /// 40+ other. Keep new values inside their group.
        /// </summary>
        Unknown = 0,

        // Server side supported clients (Client-Server)
        RadarSource = 1, // Get speedtraps database
        POIFeedback = 2, // Send POI feedback
        ReportRealtimePOI = 3, // Send realtime speedtrap notifications
        RadarSync = 4, // sync

        SendPushChannel = 10, // Send push channel

        // Firebase side supported clients (Client-Firebase)
        UploadTrack = 20, // Upload track
        RemoveTrack = 21, // Remove track

        // Google Drive side supported clients (Client-Google-Drive)
        RoadNetworkFileList = 30, // Get road network files list
        DownloadOSM = 31, // Get road network file

        // Other
        POITypesList = 40, // Get top types list
        Telemetry = 50
    }

    /// <summary>
    /// Communication operation status
    /// </summary>
    public enum CommunicationStatus
    {
        /// <summary>
        /// Started and Progress are intermediate states. Success, Cancelled and Failed end an
        /// operation.
        /// </summary>
        Started,
        Progress,
        Success,
        Cancelled,
        Failed
    }

    /// <summary>
    /// WebClientProgressState communication action types
    /// </summary>
    public enum WebClientAction
    {
        Download,
        Upload
    }

    /// <summary>
    /// Controll displaying communication process
    /// </summary>
    public enum ShowCommunicationProgress
    {
        /// <summary>
        /// The Once variants show progress a single time, and the Always variants show it on every
        /// run. The Indeterminate variants show no percentage.
        /// </summary>
        Never,
        OnceIndeterminate,
        AlwaysIndeterminate,
        Once,
        Always,
        /// <summary>
        /// Progress on the client's own progress bar, with no other progress shown.
        /// </summary>
        ProgressBarWhenUnspecified
    }
}
