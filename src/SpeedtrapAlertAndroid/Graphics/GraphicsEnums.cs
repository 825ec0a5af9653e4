/*
 * Enums for map graphics: which graphic setting changed, marker size, and bit flags that modify a
 * speedtrap marker.
 */
namespace SpeedtrapAlertAndroid.Graphics
{
    public enum GraphicSystemChange
    {
        Nothing = 0,
        Marker = 1,
        Pictogram = 2,
        Color = 3,
        All = 10
    }

    public enum MarkerSizeType
    {
        Normal = 0,
        Small = 1,
        UltraSmall = 2
    }

    /// <summary>
    /// Powers of two except that 128 is skipped; Realtime (2) is in neither All nor AllButSection.
    /// </summary>
    public enum SpeedtrapMarkerModification
    {
        None = 0,
        Shared = 1,
        Realtime = 2,
        Liked = 4,
        Disliked = 8,
        SectionStart = 16,
        SectionFinish = 32,
        SectionStartFinish = 64,
        DoubleSens = 256,
        Scheduled = 512,
        Discriminant = 1024,
        NoStop = 2048,
        VarSpeed = 4096,
        All = Shared | Liked | Disliked | SectionStart | SectionFinish | SectionStartFinish | DoubleSens | Scheduled | Discriminant | NoStop | VarSpeed,
        /// <summary>
        /// All minus the three section bits 16, 32 and 64.
        /// </summary>
        AllButSection = Shared | Liked | Disliked | DoubleSens | Scheduled | Discriminant | NoStop | VarSpeed
    }
}
