/*
 * Measures what share of the time since a start point the app spent in the background, and posts
 * one telemetry entry per reset cycle. StartBackground and StopBackground bracket each background
 * stretch and add it to a running total. InBackground divides that total, plus any stretch still
 * open, by the time elapsed. Send queues an authenticated POST on the given communication system,
 * and the completion handler marks the entry sent or returns it to NotSent. Tries run out after
 * five counted calls until ResetState restores them.
 */
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.Dto;
using System;
using System.Net.Http;

namespace BraveRia.SpeedtrapAlert.Telemetry
    {
    public class TelemetrySystem
        {
        protected DateTime startTime;
        protected TimeSpan backgroundTime;
        /// <summary>
        /// DateTime.MinValue marks that no background stretch is currently open.
        /// </summary>
        protected DateTime backgroundStart;
        protected Status status;
        /// <summary>
        /// Remaining send tries, set to five by the constructor and ResetState.
        /// </summary>
        protected int attempts;

        public TelemetrySystem(DateTime start)
            {
            startTime = start;
            backgroundTime = TimeSpan.Zero;
            backgroundStart = DateTime.MinValue;
            attempts = 5;
            }

        /// <summary>
        /// Returns a fraction. Example: 100 s since start, with 20 s already totalled and an open
        /// stretch of 10 s, gives 30 / 100 = 0.3.
        /// </summary>
        public float InBackground
            {
            get
                {
                DateTime now = DateTime.UtcNow;
                TimeSpan elapsed = now.Subtract(startTime);
                // Guards the division below against a zero elapsed span.
                if (elapsed == TimeSpan.Zero)
                    return 0;

                TimeSpan background = backgroundTime;
                DateTime backgroundStartTime = backgroundStart;
                if (backgroundStartTime != DateTime.MinValue)
                    background += now.Subtract(backgroundStartTime);

                return (float)(background / elapsed);
                }
            }

        public bool CanSend
            {
            get
                {
                return status == Status.NotSent && attempts > 0;
                }
            }

        public void StartBackground()
            {
            backgroundStart = DateTime.UtcNow;
            }

        public void StopBackground()
            {
            
            // A call without an open stretch leaves the total unchanged.
            if (backgroundStart != DateTime.MinValue)
                {
                backgroundTime = backgroundTime.Add(DateTime.UtcNow.Subtract(backgroundStart));
                backgroundStart = DateTime.MinValue;
                }
            }

        public void Send(PostTelemetry dto, CommunicationSystemBase commSystem, string apiHost)
            {
            // Short-circuiting means tries are counted only while status is NotSent, so calls made
            // during a send in flight or after success use none.
            if (status != Status.NotSent || attempts-- <= 0)
                {
                return;
                }

            status = Status.Sending;

            var client = new SimpleCommClient()
                {
                Method = HttpMethod.Post,
                AuthRequired = true,
                CommClientType = CommunicationClientType.Telemetry,
                ShowProgress = ShowCommunicationProgress.Never,
                RequestData = dto.Serialize(),
                Url = "https://" + apiHost + "/v1/telemetry/entry"
                };
            client.OperationCompleted += OnPostTelemetryCompleted;
            commSystem.AddClient(client);
            }

        public void ResetState(DateTime start, bool background)
            {
            startTime = start;
            backgroundTime = TimeSpan.Zero;
            // With background true, the first stretch opens at the new start time.
            backgroundStart = background ? start : DateTime.MinValue;
            status = Status.NotSent;
            attempts = 5;
            }

        protected void OnPostTelemetryCompleted(object sender, WebClientOperationCompletedEventArgs e)
            {
            (sender as SimpleCommClient).OperationCompleted -= OnPostTelemetryCompleted;
            // A failure returns the status to NotSent, so a later Send can retry while tries
            // remain.
            status = (e.CompleteStatus == CommunicationStatus.Success) ? Status.Sent : Status.NotSent;
            }

        protected enum Status
            {
            NotSent,
            Sending,
            Sent
            }
        }
    }
