/*
 * Tracks how many text-to-speech utterances are in progress and raises SpeechEnded when that count
 * falls back to zero. AudioSystem handles this in OnSpeechEnded to shorten its queue and release
 * focus and SCO.
 */
using System;
using System.Threading;
using Android.Media;
using Android.Runtime;
using Android.Speech.Tts;

namespace SpeedtrapAlertAndroid.Audio
{
    public struct UsageKind
    {
        public AudioUsageKind Kind { get; set; }
        public float Volume { get; set; }
    }

    public class SpeechProgressListener : UtteranceProgressListener
    {
        public event EventHandler? SpeechEnded;

        /// <summary>
        /// Raised on each start and lowered on each done, error or stop. It changes only through
        /// Interlocked, so callbacks on different threads don't lose counts.
        /// </summary>
        protected int UtteranceCount;

        public override void OnDone(string? utteranceId)
        {
            // A finished "#SILENCE#" utterance (AudioSystem.SILENCE_UTTERANCE_ID) still lowers the
            // count but raises no event, so the silent lead-in doesn't end the speech.
            if (Interlocked.Decrement(ref UtteranceCount) <= 0)
                if(utteranceId != "#SILENCE#")
                    RaiseSpeechEndedEvent();
        }

        public override void OnError(string? utteranceId)
        {
            if (Interlocked.Decrement(ref UtteranceCount) <= 0)
                RaiseSpeechEndedEvent();
        }

        public override void OnError(string? utteranceId, [GeneratedEnum] TextToSpeechError errorCode)
        {
            base.OnError(utteranceId, errorCode);
            if (Interlocked.Decrement(ref UtteranceCount) <= 0)
                RaiseSpeechEndedEvent();
        }

        public override void OnStart(string? utteranceId)
        {
            // If stray end callbacks pushed the count below zero, a start resets it to 1. For
            // example, from -2 Increment gives -1, so the count becomes 1.
            if(Interlocked.Increment(ref UtteranceCount) <= 0)
                UtteranceCount = 1;
        }

        public override void OnStop(string? utteranceId, bool interrupted)
        {
            base.OnStop(utteranceId, interrupted);
            if (Interlocked.Decrement(ref UtteranceCount) <= 0)
                RaiseSpeechEndedEvent();
        }

        protected void RaiseSpeechEndedEvent()
        {
            SpeechEnded?.Invoke(this, EventArgs.Empty);
        }
    }
}
