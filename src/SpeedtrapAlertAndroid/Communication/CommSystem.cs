/*
 * Adapts the shared communication base to Android. File sources get an Android context and a
 * main-looper Handler before they are registered, and progress reports from the base are raised as
 * a Visualization event.
 */
using System;
using BraveRia.SpeedtrapAlert.Communication;
using Android.Content;
using Android.OS;

namespace SpeedtrapAlertAndroid.Communication
{
    /// <summary>
    /// Carries one progress report: the client, its status, the current action, the bytes received
    /// so far and the total expected.
    /// </summary>
    public class CommSystemVisualizationEventArgs
    {
        public ICommunicationClient? Client { get; set; }
        public CommunicationStatus Status { get; set; }
        public WebClientAction Action { get; set; }
        public long BytesReceived { get; set; }
        public long BytesTotal { get; set; }
    }

    public class CommunicationSystem : CommunicationSystemBase
    {
        public event EventHandler<CommSystemVisualizationEventArgs>? Visualization;

        /// <summary>
        /// Context and Handler are set before the base AddClient registers the source. The int
        /// returned is whatever the base method returns.
        /// </summary>
        public int AddClient(SpeedtrapAlertAndroid.FileRadarSource.FileSourceBase source, Context context)
        {
#pragma warning disable CA1416 // Validate platform compatibility
            source.Context = context;
            source.Handler = new Handler(Looper.MainLooper);
#pragma warning restore CA1416 // Validate platform compatibility
            return AddClient((ICommunicationClient)source);
        }

        /// <summary>
        /// Always returns 0 after raising the event. Event handlers run synchronously on the thread
        /// that called Visualize.
        /// </summary>
        public override int Visualize(ICommunicationClient client, CommunicationStatus status, WebClientAction action, long received, long total)
        {
            RaiseVisualizationEvent(client, status, action, received, total);
            return 0;
        }

        protected void RaiseVisualizationEvent(ICommunicationClient client, CommunicationStatus status, WebClientAction action, long received, long total)
        {
            Visualization?.Invoke(this, new CommSystemVisualizationEventArgs(){ Client = client, Status = status, Action = action, BytesReceived = received, BytesTotal = total });
        }
    }
}
