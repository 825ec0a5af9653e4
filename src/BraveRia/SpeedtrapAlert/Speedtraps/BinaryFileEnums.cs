namespace BraveRia.SpeedtrapAlert.Speedtraps
{
    /// <summary>
    /// Type of extra block, if extra data attribute is set in the record header
    /// </summary>
    public enum BinaryFileExtraBlockTypes
    {
        /// <summary>
        /// Stored in the file, so the numbers must stay fixed.
        /// </summary>
        None = 0,           // Reserved
        Schedule = 1        // Speedtrap schedule block
    }

    /// <summary>
    /// Speedtraps time schedule periods
    /// </summary>
    public enum Periods
    {
        /// <summary>
        /// Stored in FileRecordSchedule.Period. Workdays and Holidays are decided at run time by a
        /// WorkdayOrHoliday delegate.
        /// </summary>
        None = 0,
        Daily = 1,
        Weekly = 2,
        Workdays = 3,
        Holidays = 4
    }

    /// <summary>
    /// Speedtraps time schedule determined properties codes
    /// </summary>
    public enum PropertyCodes
    {
        /// <summary>
        /// Selects which property a schedule entry sets. Activity uses PropertyIntValue and
        /// SpeedLimit uses PropertyDoubleValue.
        /// </summary>
        None = 0,
        Activity = 1, // Parameters: activity flag
        SpeedLimit = 2, // Parameters: speed limit
    }

    /// <summary>
    /// Flags of speedtrap entity
    /// </summary>
    public enum SpeedtrapFlags
    {
        /// <summary>
        /// Warn only for violations of passing in bus lane
        /// </summary>
        BusLane = 1,

        /// <summary>
        /// Warn only for violations of passing a stop line on a red light
        /// </summary>
        TrafficLights = 2,

        /// <summary>
        /// Registers traffic violations facing driver 
        /// </summary>
        RearFacing = 4,

        /// <summary>
        /// Warn only for traffic violations on a crosswalk
        /// </summary>
        Crosswalk = 8,

        /// <summary>
        /// Flag to don't draw OSM icon as on the way
        /// </summary>
        WaySide = 16,

        /// <summary>
        /// Valid only in zone - its name lists in align - filed of structure Speedtrap
        /// </summary>
        RectangleZone = 32,

        /// <summary>
        /// Start of avarage speed section
        /// Used only in extended speedtrap information
        /// </summary>
        AvgControlStart = 64,

        /// <summary>
        /// Finish of avarage speed section
        /// Used only in extended speedtrap information
        /// </summary>
        AvgControlEnd = 128,

        /// <summary>
        /// Speed limit varies according to VMS on the roadside
        /// </summary>
        VarSpeed = 256,

        /// <summary>
        /// Warn only for parking violations
        /// </summary>
        Parking = 512,

        /// <summary>
        /// Warn only for rode lines violations
        /// </summary>
        RoadMarking = 1024,

        /// <summary>
        /// Means doesn't emit radio wave
        /// </summary>
        NoRadioEmission = 2048
    }

    /// <summary>
    /// Why a speedtrap is not alerted. Enabled (0) is the only active state.
    /// </summary>
    public enum SpeedtrapStatus
    {
        Enabled = 0,
        DisabledByType = 1,
        DisabledByAlert = 2,
        DisabledByDatabase = 3
    }
}
