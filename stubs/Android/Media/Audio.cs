// Stand-in for the Android platform: sound (Android.Media), speech (Android.Speech.Tts) and the call state
// (Android.Telephony). Nothing is heard: tracks keep their data, state and volume and write what they play to
// the log; the audio manager keeps stream volumes, focus, mode and the Bluetooth SCO link, whose changes it
// broadcasts; the speech engine writes what it speaks to the log and reports each utterance's start and end.
using System.Collections.Concurrent;
using Android.Content;
using Android.Media;
using Android.OS;
using Android.Runtime;
using Android.StandIn;

namespace Android.Media
{
    /// <summary>
    /// Imitates Android's audio, speech and call-state classes without producing any sound.
    /// Builders copy their settings into fixed attribute and format objects, which AudioTrack and
    /// TextToSpeech keep. The audio manager guards its volume table and focus stack with locks. The
    /// speech engine feeds a blocking queue that one background thread drains, so utterances run
    /// one at a time in the order they were queued.
    /// </summary>
    public enum AudioUsageKind
    {
        Unknown = 0,
        Media = 1,
        VoiceCommunication = 2,
        VoiceCommunicationSignalling = 3,
        Alarm = 4,
        Notification = 5,
        NotificationRingtone = 6,
        NotificationEvent = 10,
        AssistanceNavigationGuidance = 12,
        Game = 14,
    }

    public enum AudioContentType
    {
        Unknown = 0,
        Speech = 1,
        Music = 2,
    }

    public enum AudioFocus
    {
        Gain = 1,
        GainTransient = 2,
        GainTransientMayDuck = 3,
        Loss = -1,
    }

    public enum AudioFocusRequest
    {
        Failed = 0,
        Granted = 1,
    }

    public enum Mode
    {
        Normal = 0,
        Ringtone = 1,
        InCall = 2,
        InCommunication = 3,
    }

    public enum ScoAudioState
    {
        Error = -1,
        Disconnected = 0,
        Connected = 1,
        Connecting = 2,
    }

    [Flags]
    public enum VolumeNotificationFlags
    {
        ShowUi = 1,
        PlaySound = 4,
    }

    public enum Encoding
    {
        Pcm16bit = 2,
        Pcm8bit = 3,
    }

    [Flags]
    public enum ChannelOut
    {
        Mono = 4,
        Stereo = 12,
    }

    public enum AudioTrackMode
    {
        Static = 0,
        Stream = 1,
    }

    public enum AudioTrackState
    {
        Uninitialized = 0,
        Initialized = 1,
        NoStaticData = 2,
    }

    public enum PlayState
    {
        Stopped = 1,
        Paused = 2,
        Playing = 3,
    }

    public enum TrackStatus
    {
        Success = 0,
        Error = -1,
        ErrorBadValue = -2,
        ErrorInvalidOperation = -3,
    }

    public sealed class AudioAttributes : Java.Lang.Object
    {
        private AudioAttributes()
        {
        }

        public AudioUsageKind Usage { get; private set; }

        public AudioContentType ContentType { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private AudioUsageKind _Usage;
            private AudioContentType _ContentType;

            public Builder SetUsage(AudioUsageKind usage)
            {
                _Usage = usage;
                return this;
            }

            public Builder SetContentType(AudioContentType contentType)
            {
                _ContentType = contentType;
                return this;
            }

            public AudioAttributes Build() => new() { Usage = _Usage, ContentType = _ContentType };
        }
    }

    public sealed class AudioFormat : Java.Lang.Object
    {
        private AudioFormat()
        {
        }

        public Encoding Encoding { get; private set; }

        public int SampleRate { get; private set; }

        public ChannelOut ChannelMask { get; private set; }

        /// <summary>Bytes of one frame: a sample of each channel.</summary>
        internal int FrameSize => (Encoding == Encoding.Pcm8bit ? 1 : 2) * (ChannelMask == ChannelOut.Stereo ? 2 : 1);

        public sealed class Builder : Java.Lang.Object
        {
            private Encoding _Encoding = Encoding.Pcm16bit;
            private int _SampleRate;
            private ChannelOut _ChannelMask = ChannelOut.Mono;

            public Builder SetEncoding(Encoding encoding)
            {
                _Encoding = encoding;
                return this;
            }

            public Builder SetSampleRate(int sampleRate)
            {
                _SampleRate = sampleRate;
                return this;
            }

            public Builder SetChannelMask(ChannelOut channelMask)
            {
                _ChannelMask = channelMask;
                return this;
            }

            public AudioFormat Build() => new() { Encoding = _Encoding, SampleRate = _SampleRate, ChannelMask = _ChannelMask };
        }
    }

    public sealed class AudioFocusRequestClass : Java.Lang.Object
    {
        private AudioFocusRequestClass()
        {
        }

        public AudioFocus FocusGain { get; private set; }

        public AudioAttributes AudioAttributes { get; private set; }

        public AudioManager.IOnAudioFocusChangeListener Listener { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly AudioFocusRequestClass _Request = new();

            public Builder(AudioFocus focusGain)
            {
                _Request.FocusGain = focusGain;
            }

            public Builder SetAudioAttributes(AudioAttributes attributes)
            {
                _Request.AudioAttributes = attributes;
                return this;
            }

            /// <summary>
            /// The flag is dropped here and this builder is returned unchanged, unlike Android,
            /// which keeps it and can answer with a delayed grant; SetWillPauseWhenDucked below is
            /// dropped the same way.
            /// </summary>
            public Builder SetAcceptsDelayedFocusGain(bool accepts) => this;

            public Builder SetWillPauseWhenDucked(bool pauses) => this;

            public Builder SetOnAudioFocusChangeListener(AudioManager.IOnAudioFocusChangeListener listener)
            {
                _Request.Listener = listener;
                return this;
            }

            public AudioFocusRequestClass Build() => _Request;
        }
    }

    /// <summary>The audio system service: stream volumes, audio focus, mode and the Bluetooth SCO link.</summary>
    public class AudioManager : Java.Lang.Object
    {
        public const string ActionScoAudioStateUpdated = "android.media.ACTION_SCO_AUDIO_STATE_UPDATED";
        public const string ExtraScoAudioState = "android.media.extra.SCO_AUDIO_STATE";

        private static int _NextSessionId;

        private readonly Dictionary<Stream, int> _Volumes = new();
        private readonly List<AudioFocusRequestClass> _FocusStack = new();
        private bool _ScoConnected;

        internal AudioManager()
        {
        }

        /// <summary>Whether another app plays music (the host sets Platform.MusicActive).</summary>
        public bool IsMusicActive => Platform.MusicActive;

        public Mode Mode { get; set; } = Mode.Normal;

        public bool BluetoothScoOn { get; set; }

        /// <summary>The focus holder, the last request not abandoned.</summary>
        public AudioFocusRequestClass FocusOwner
        {
            get
            {
                lock (_FocusStack)
                {
                    return _FocusStack.LastOrDefault();
                }
            }
        }

        public int GenerateAudioSessionId() => Interlocked.Increment(ref _NextSessionId);

        /// <summary>
        /// These maxima are fixed in this stub; on Android they depend on the device.
        /// </summary>
        public int GetStreamMaxVolume(Stream streamType) => streamType switch
        {
            Stream.VoiceCall => 5,
            Stream.Music or Stream.Dtmf => 15,
            _ => 7,
        };

        public int GetStreamVolume(Stream streamType)
        {
            lock (_Volumes)
            {
                // A stream never set reads two thirds of its maximum, rounded down: music gives 15
                // * 2 / 3 = 10, and a voice call gives 5 * 2 / 3 = 3.
                return _Volumes.TryGetValue(streamType, out var volume) ? volume : GetStreamMaxVolume(streamType) * 2 / 3;
            }
        }

        /// <summary>
        /// The flags are ignored here; on Android, ShowUi shows the volume panel and PlaySound
        /// plays a tone.
        /// </summary>
        public void SetStreamVolume(Stream streamType, int index, VolumeNotificationFlags flags)
        {
            lock (_Volumes)
            {
                _Volumes[streamType] = Math.Clamp(index, 0, GetStreamMaxVolume(streamType));
            }
        }

        /// <summary>
        /// Focus is always granted here, and no earlier holder's listener hears of a loss; Android
        /// can refuse a request and does notify the previous owner.
        /// </summary>
        public AudioFocusRequest RequestAudioFocus(AudioFocusRequestClass focusRequest)
        {
            lock (_FocusStack)
            {
                _FocusStack.Remove(focusRequest);
                _FocusStack.Add(focusRequest);
            }

            return AudioFocusRequest.Granted;
        }

        public AudioFocusRequest AbandonAudioFocusRequest(AudioFocusRequestClass focusRequest)
        {
            lock (_FocusStack)
            {
                _FocusStack.Remove(focusRequest);
            }

            return AudioFocusRequest.Granted;
        }

        /// <summary>Opens the SCO link to a connected Bluetooth headset; the outcome comes as a broadcast.</summary>
        public void StartBluetoothSco()
        {
            // Both broadcasts are sent synchronously before this method returns, whereas on
            // Android the outcome arrives later.
            BroadcastScoState(ScoAudioState.Connecting);
            _ScoConnected = Platform.ConnectedBluetoothDevices.Count > 0;
            BroadcastScoState(_ScoConnected ? ScoAudioState.Connected : ScoAudioState.Disconnected);
        }

        public void StopBluetoothSco()
        {
            if (_ScoConnected)
            {
                _ScoConnected = false;
                BroadcastScoState(ScoAudioState.Disconnected);
            }
        }

        private static void BroadcastScoState(ScoAudioState state) =>
            Platform.SendBroadcast(null, new Intent(ActionScoAudioStateUpdated).PutExtra(ExtraScoAudioState, (int)state));

        public interface IOnAudioFocusChangeListener : IJavaObject
        {
            void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange);
        }
    }

    /// <summary>A PCM track. In static mode its data is written once, then played whole, looping as set.</summary>
    public class AudioTrack : Java.Lang.Object
    {
        private readonly AudioFormat _Format;
        private readonly byte[] _Data;
        private int _Written;
        private int _LoopCount;

        /// <summary>
        /// Only the buffer size is checked here, while Android validates the format as well.
        /// </summary>
        public AudioTrack(AudioAttributes attributes, AudioFormat format, int bufferSizeInBytes, AudioTrackMode mode, int sessionId)
        {
            if (bufferSizeInBytes <= 0)
            {
                throw new Java.Lang.IllegalArgumentException("Invalid audio buffer size " + bufferSizeInBytes);
            }

            Attributes = attributes;
            _Format = format;
            _Data = new byte[bufferSizeInBytes];
            Mode = mode;
            AudioSessionId = sessionId;
            State = mode == AudioTrackMode.Static ? AudioTrackState.NoStaticData : AudioTrackState.Initialized;
        }

        public AudioAttributes Attributes { get; }

        public AudioTrackMode Mode { get; }

        public int AudioSessionId { get; }

        public AudioTrackState State { get; private set; }

        public PlayState PlayState { get; private set; } = PlayState.Stopped;

        public int BufferSizeInFrames => _Data.Length / _Format.FrameSize;

        public float Volume { get; private set; } = 1f;

        public int Write(byte[] audioData, int offsetInBytes, int sizeInBytes)
        {
            if (State == AudioTrackState.Uninitialized)
            {
                return (int)TrackStatus.ErrorInvalidOperation;
            }

            if (audioData == null || offsetInBytes < 0 || sizeInBytes < 0 || offsetInBytes + sizeInBytes > audioData.Length)
            {
                return (int)TrackStatus.ErrorBadValue;
            }

            // _Written never goes back down, so once the buffer is full every later Write returns
            // 0, even in stream mode, where Android plays the queued data and frees room.
            var count = Math.Min(sizeInBytes, _Data.Length - _Written);
            Array.Copy(audioData, offsetInBytes, _Data, _Written, count);
            _Written += count;
            State = AudioTrackState.Initialized;
            return count;
        }

        public TrackStatus SetVolume(float gain)
        {
            if (State == AudioTrackState.Uninitialized)
            {
                return TrackStatus.ErrorInvalidOperation;
            }

            Volume = Math.Clamp(gain, 0f, 1f);
            return TrackStatus.Success;
        }

        /// <summary>
        /// The start and end frames are checked but not kept. Only the count is stored, and it
        /// reaches nothing but the log line that Play writes, so no looping happens.
        /// </summary>
        public TrackStatus SetLoopPoints(int startInFrames, int endInFrames, int loopCount)
        {
            if (State == AudioTrackState.Uninitialized || Mode != AudioTrackMode.Static || PlayState == PlayState.Playing)
            {
                return TrackStatus.ErrorInvalidOperation;
            }

            if (loopCount != 0 && (startInFrames < 0 || endInFrames > BufferSizeInFrames || startInFrames >= endInFrames))
            {
                return TrackStatus.ErrorBadValue;
            }

            _LoopCount = loopCount;
            return TrackStatus.Success;
        }

        public void Play()
        {
            if (State != AudioTrackState.Initialized)
            {
                throw new Java.Lang.IllegalStateException("play() called on uninitialized AudioTrack.");
            }

            PlayState = PlayState.Playing;
            var seconds = (double)_Written / _Format.FrameSize / Math.Max(1, _Format.SampleRate);
            Platform.WriteLog("sound", FormattableString.Invariant($"{seconds:0.00} s x{_LoopCount + 1} ({Attributes?.Usage}, volume {Volume:0.00})"));
        }

        public void Stop()
        {
            if (State == AudioTrackState.Uninitialized)
            {
                throw new Java.Lang.IllegalStateException("stop() called on uninitialized AudioTrack.");
            }

            PlayState = PlayState.Stopped;
        }

        public void Release()
        {
            PlayState = PlayState.Stopped;
            State = AudioTrackState.Uninitialized;
        }
    }
}

namespace Android.Speech.Tts
{
    public enum OperationResult
    {
        Error = -1,
        Success = 0,
    }

    public enum QueueMode
    {
        Flush = 0,
        Add = 1,
    }

    public enum TextToSpeechError
    {
        Synthesis = -3,
        Service = -4,
    }

    public enum VoiceQuality
    {
        VeryLow = 100,
        Low = 200,
        Normal = 300,
        High = 400,
        VeryHigh = 500,
    }

    public class Voice : Java.Lang.Object
    {
        public Voice(string name, Java.Util.Locale locale, VoiceQuality quality, bool requiresNetworkConnection)
        {
            Name = name;
            Locale = locale;
            Quality = quality;
            IsNetworkConnectionRequired = requiresNetworkConnection;
        }

        public string Name { get; }

        public Java.Util.Locale Locale { get; }

        public VoiceQuality Quality { get; }

        public bool IsNetworkConnectionRequired { get; }

        public override string ToString() => Name;
    }

    public abstract class UtteranceProgressListener : Java.Lang.Object
    {
        public abstract void OnStart(string utteranceId);

        public abstract void OnDone(string utteranceId);

        public abstract void OnError(string utteranceId);

        public virtual void OnError(string utteranceId, [GeneratedEnum] TextToSpeechError errorCode)
        {
        }

        public virtual void OnStop(string utteranceId, bool interrupted)
        {
        }
    }

    /// <summary>
    /// The speech engine. It is ready (OnInit) once the UI thread gets to it; utterances are spoken in
    /// order on the engine's own thread, each written to the log and reported to the progress listener
    /// as started and done.
    /// </summary>
    public class TextToSpeech : Java.Lang.Object
    {
        private readonly Dictionary<string, int> _Earcons = new();
        private readonly BlockingCollection<Action> _Queue = new();
        private UtteranceProgressListener _Listener;
        private int _Pending;

        /// <summary>
        /// OnInit always reports Success here, through a posted callback; Android reports Error
        /// when no engine can be bound.
        /// </summary>
        public TextToSpeech(Context context, IOnInitListener listener)
        {
            Context = context;
            Voices = Platform.TtsLocales.Select(l => new Voice(
                    l.ToString().ToLowerInvariant().Replace('_', '-') + "-x-local",
                    l,
                    VoiceQuality.High,
                    false))
                .ToList();
            Voice = Voices.FirstOrDefault();
            new Thread(Speak) { Name = "tts", IsBackground = true }.Start();
            Platform.Post(() => listener?.OnInit(OperationResult.Success));
        }

        public Context Context { get; }

        public ICollection<Voice> Voices { get; }

        public Voice Voice { get; private set; }

        public float Pitch { get; private set; } = 1f;

        public float SpeechRate { get; private set; } = 1f;

        public Media.AudioAttributes AudioAttributes { get; private set; }

        public bool IsSpeaking => Volatile.Read(ref _Pending) > 0;

        public bool IsShutdown { get; private set; }

        public OperationResult SetPitch(float pitch)
        {
            if (pitch <= 0)
            {
                return OperationResult.Error;
            }

            Pitch = pitch;
            return OperationResult.Success;
        }

        public OperationResult SetSpeechRate(float speechRate)
        {
            if (speechRate <= 0)
            {
                return OperationResult.Error;
            }

            SpeechRate = speechRate;
            return OperationResult.Success;
        }

        public OperationResult SetVoice(Voice voice)
        {
            if (voice == null || !Voices.Contains(voice))
            {
                return OperationResult.Error;
            }

            Voice = voice;
            return OperationResult.Success;
        }

        public OperationResult SetAudioAttributes(Media.AudioAttributes audioAttributes)
        {
            if (audioAttributes == null)
            {
                return OperationResult.Error;
            }

            AudioAttributes = audioAttributes;
            return OperationResult.Success;
        }

        public OperationResult SetOnUtteranceProgressListener(UtteranceProgressListener listener)
        {
            _Listener = listener;
            return OperationResult.Success;
        }

        /// <summary>Binds a text to a sound resource: speaking the text plays the sound.</summary>
        public OperationResult AddSpeech(string text, string packageName, int resourceId)
        {
            lock (_Earcons)
            {
                _Earcons[text] = resourceId;
            }

            return OperationResult.Success;
        }

        /// <summary>
        /// queueMode and params are ignored here: Flush does not drop queued utterances as it does
        /// on Android, and a volume or stream type in the bundle has no effect.
        /// </summary>
        public OperationResult Speak(string text, QueueMode queueMode, Bundle @params, string utteranceId)
        {
            if (IsShutdown || text == null)
            {
                return OperationResult.Error;
            }

            int soundId;
            lock (_Earcons)
            {
                _Earcons.TryGetValue(text, out soundId);
            }

            var line = soundId != 0 ? ResourceTable.NameOf(soundId)?.Name ?? text : text;
            return Enqueue(utteranceId, () => Platform.WriteLog(soundId != 0 ? "sound" : "speech", line));
        }

        /// <summary>
        /// No pause is made here; the duration is ignored.
        /// </summary>
        public OperationResult PlaySilentUtterance(long durationInMs, QueueMode queueMode, string utteranceId) =>
            IsShutdown ? OperationResult.Error : Enqueue(utteranceId, () => { });

        /// <summary>
        /// Utterances already queued still run after this call; Android stops the current speech
        /// and discards the queue.
        /// </summary>
        public void Shutdown()
        {
            IsShutdown = true;
            _Queue.CompleteAdding();
        }

        /// <summary>
        /// Neither OnError nor OnStop is ever called in this stub.
        /// </summary>
        private OperationResult Enqueue(string utteranceId, Action say)
        {
            Interlocked.Increment(ref _Pending);
            _Queue.Add(() =>
            {
                _Listener?.OnStart(utteranceId);
                say();
                Interlocked.Decrement(ref _Pending);
                _Listener?.OnDone(utteranceId);
            });
            return OperationResult.Success;
        }

        private void Speak()
        {
            foreach (var utterance in _Queue.GetConsumingEnumerable())
            {
                try
                {
                    utterance();
                }
                catch (Exception ex)
                {
                    Platform.ReportCrash(ex);
                }
            }
        }

        public interface IOnInitListener : IJavaObject
        {
            void OnInit([GeneratedEnum] OperationResult status);
        }

        public class Engine : Java.Lang.Object
        {
            public const string KeyParamVolume = "volume";
            public const string KeyParamStreamType = "streamType";
        }
    }
}

namespace Android.Telephony
{
    public enum CallState
    {
        Idle = 0,
        Ringing = 1,
        Offhook = 2,
    }

    public class PhoneStateListener : Java.Lang.Object
    {
        public virtual void OnCallStateChanged(CallState state, string phoneNumber)
        {
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        /// <summary>Whether another app plays music (the audio manager reports it).</summary>
        public static bool MusicActive { get; set; }

        /// <summary>The languages of the speech voices installed: the device's and US English.</summary>
        public static List<Java.Util.Locale> TtsLocales { get; } = new[] { Java.Util.Locale.Default, new Java.Util.Locale("en", "US") }
            .DistinctBy(l => l.ToString()).ToList();
    }
}
