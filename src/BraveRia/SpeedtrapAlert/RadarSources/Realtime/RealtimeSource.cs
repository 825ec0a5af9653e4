using System.Globalization;
using BraveRia.SpeedtrapAlert.Communication;

namespace BraveRia.SpeedtrapAlert.RadarSources.Realtime
{
    /// <summary>
    /// Crowd-reported POIs around the car, asked of the API server as the car moves:
    /// GET https://{APIHost}/v1/poi/realtime?lon=..&amp;lat=..&amp;range=small|med|large[&amp;region=ru],
    /// answered with a GeoJSON FeatureCollection. Each answer replaces the previous set; nothing is
    /// cached.
    /// </summary>
    public class RealtimeSource : RadarSource
    {
        protected string _Location;
        protected bool _UseRuMirror;

        /// <summary>
        /// Until a request has succeeded, the tracking asks for the large range.
        /// </summary>
        public bool FirstRealtimeRequestSuccess { get; set; }

        protected override string SourceUrl => $"https://{APIHost}/v1/poi/realtime?{_Location}" + (_UseRuMirror ? "&region=ru" : "");

        public RealtimeSource()
        {
            SourceType = RadarSourceType.RealtimeVer2;
            DBFormat = RadarSourceFormat.GeoJson;
            ShowProgress = ShowCommunicationProgress.Never;
            Active = true;
        }

        /// <summary>
        /// Position in degrees and the range name of the next request.
        /// </summary>
        public void SetLocationRange(double longitude, double latitude, string rangeName)
        {
            _Location = string.Format(CultureInfo.InvariantCulture, "lon={0:F6}&lat={1:F6}&range={2}", longitude, latitude, rangeName);
        }

        public void SetRUMirror(bool useRuMirror)
        {
            _UseRuMirror = useRuMirror;
        }

        public override void CompleteCommunication(CommunicationStatus status, long size)
        {
            if (status == CommunicationStatus.Success)
                FirstRealtimeRequestSuccess = true;

            base.CompleteCommunication(status, size);
        }
    }
}
