namespace SpeedtrapAlertAndroid.Audio
{
    using Android.Content;
    using Android.Media;
    using Android.OS;
    using Android.Runtime;
    using Android.Speech.Tts;
    using Java.Util;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Threading.Tasks;
    using TextToSpeech = Android.Speech.Tts.TextToSpeech;
    using BraveRia.SpeedtrapAlert;
    using BraveRia.Media;

    /// <summary>
    /// Class containing audio subsystem
    /// </summary>
    public class AudioSystem : Java.Lang.Object, TextToSpeech.IOnInitListener, AudioManager.IOnAudioFocusChangeListener
    {
        /// <summary>
        /// String resource name of silence utterance
        /// </summary>
        public const string SILENCE_UTTERANCE_ID = "#SILENCE#";

        /// <summary>
        /// Default sound clip duration in milliseconds
        /// </summary>
        public const int BEEPER_DEFAULT_CLICK_DURATION = 200;

        /// <summary>
        /// Default signals sample rate
        /// </summary>
        public const int BEEPER_DEFAULT_SAMPLE_RATE = 22050;

        #region data types
        /// <summary>
        /// Action performed when sound loading completes
        /// </summary>
        protected enum ActionOnLoadComplete
        {
            Nothing,
            PlayOnce
        }
        #endregion

        #region static
        /// <summary>
        /// Identifiers of alert sounds
        /// </summary>
        protected static Dictionary<string, int> SoundEffectsIds = new Dictionary<string, int>()
        {
            ["jobro"] = Resource.Raw.jobro,
            ["zimbot"] = Resource.Raw.zimbot,
            ["haydensashi"] = Resource.Raw.haydensashi,
            ["wineglasshit"] = Resource.Raw.wineglasshit,
            ["dingding"] = Resource.Raw.dingding,
            ["tonebleep"] = Resource.Raw.tonebleep,
            ["philitup"] = Resource.Raw.philitup,
            ["janhgm"] = Resource.Raw.janhgm,
            ["siren"] = Resource.Raw.siren,
        };

        /// <summary>
        /// AudioUsageKind mapping to mixer channel identifier
        /// </summary>
        protected static AudioUsageKind[] AudioChannelIds = new AudioUsageKind[]
        {
            AudioUsageKind.Alarm,
            AudioUsageKind.NotificationRingtone,
            AudioUsageKind.Media,
            AudioUsageKind.VoiceCommunication
        };
        #endregion

        #region static methods
        /// <summary>
        /// Get AudioUsageKind by mixer channel identifier
        /// </summary>
        /// <param name="channelNumber">Mixer channel identifier</param>
        /// <returns>Audio usage</returns>
        protected static AudioUsageKind AudioUsageKindByChannelNumber(int channelNumber)
        {
            // A channel number outside the table falls back to Media.
            return (channelNumber >= 0 && channelNumber < AudioChannelIds.Length) ? AudioChannelIds[channelNumber] : AudioUsageKind.Media;
        }

        /// <summary>
        /// Get Stream by AudioUsageKind
        /// </summary>
        /// <param name="usage">Audio usage</param>
        /// <returns>Stream identifier</returns>
        protected static Android.Media.Stream StreamByAudioUsageKind(AudioUsageKind usage)
        {
            switch (usage)
            {
                case AudioUsageKind.Alarm: return Android.Media.Stream.Alarm;
                case AudioUsageKind.Notification:
                case AudioUsageKind.NotificationRingtone:
                case AudioUsageKind.NotificationEvent: return Android.Media.Stream.Notification;
                case AudioUsageKind.VoiceCommunication: return Android.Media.Stream.VoiceCall;
                case AudioUsageKind.VoiceCommunicationSignalling: return Android.Media.Stream.Dtmf;
                case AudioUsageKind.Media:
                case AudioUsageKind.Game: return Android.Media.Stream.Music;
                case AudioUsageKind.Unknown:
                case AudioUsageKind.AssistanceNavigationGuidance: return Android.Media.Stream.System;
            }
            // Usages not listed map to the notification stream.
            return Android.Media.Stream.Notification;
        }
        #endregion

        #region protected data
        /// <summary>
        /// Android context
        /// </summary>
        protected Context _Context;

        /// <summary>
        /// Speech progress listener
        /// </summary>
        protected SpeechProgressListener _SpeechProgressListener;

        /// <summary>
        /// Preferred voice name
        /// </summary>
        protected string _VoiceName;

        /// <summary>
        /// Speech pitch
        /// </summary>
        protected float _Pitch = 1;

        /// <summary>
        /// Speech rate
        /// </summary>
        protected float _Rate = 1;

        /// <summary>
        /// Audio sound system (beeper)
        /// </summary>
        protected AudioTrack _Beeper;

        /// <summary>
        /// Beeper duration (ms)
        /// </summary>
        protected int _BeeperDuration;

        /// <summary>
        /// Signals played last time
        /// </summary>
        protected int _LastBeepSignals;

        /// <summary>
        /// The last time beeper was activated
        /// </summary>
        protected DateTime _LastBeepTime = DateTime.MinValue;

        /// <summary>
        /// Additional options for Android speech system
        /// </summary>
        protected Bundle _TTSSpeakParams;

        /// <summary>
        /// Queue of sound to be played. Each integer field of queue contains  GetHashCode() of corresponding text upttered.
        /// </summary>
        protected Queue<int> SpeechQueue;

        /// <summary>
        /// Queued texts
        /// </summary>
        protected Queue<string> SpeechTexts;

        /// <summary>
        /// Default audio usage
        /// </summary>
        protected AudioUsageKind DefaultUsageKind;

        /// <summary>
        /// Secondary audio usage
        /// </summary>
        protected AudioUsageKind SecondaryUsageKind;

        /// <summary>
        /// Determines if bluetooth A2DP profile is connected
        /// </summary>
        protected bool BluetoothA2DPConnected;

        /// <summary>
        /// Audio focus request
        /// </summary>
        protected AudioFocusRequestClass FocusRequest;

        /// <summary>
        /// Loaded audio sound effect data
        /// </summary>
        protected Dictionary<string, WaveFile> _LoadedSoundFiles;

        /// <summary>
        /// Overrided output volume of voice channel value
        /// </summary>
        protected int OriginalVoiceChannelVolume = -1;

        /// <summary>
        /// Overrided output volume of secondary channel value
        /// </summary>
        protected int OriginalSecondChannelVolume = -1;

        /// <summary>
        /// Collection of audio sound of alert messages. It uses for mixing sounds regardless of speech sounding
        /// </summary>
        protected Dictionary<string, AudioTrack> _AlertSounds;

        /// <summary>
        /// Beeper sample data (voltage amplitude array)
        /// </summary>
        protected byte[] BeeperSound;
        #endregion

        #region data
        /// <summary>
        /// Reference to AudioManager service
        /// </summary>
        public AudioManager AudioManager { get; protected set; }

        /// <summary>
        /// Collection of sound efessts played as voice
        /// </summary>
        public HashSet<string> SoundEffectsInTTS { get; set; }

        /// <summary>
        /// Collection of sound efessts in pool
        /// </summary>
        public HashSet<string> SoundEffectsInPool { get; set; }

        /// <summary>
        /// Audio attributes for speak messages
        /// </summary>
        public AudioAttributes TTSAudioAttributes { get; set; }

        /// <summary>
        /// Audio attributes for alert sound effects
        /// </summary>
        public AudioAttributes EffectsAudioAttributes { get; set; }

        /// <summary>
        /// Audio attributes for beeper
        /// </summary>
        public AudioAttributes BeeperAudioAttributes { get; set; }

        /// <summary>
        /// Value determining if audio focus is requested before speaking
        /// </summary>
        public bool GainAudioFocus { get; set; } = true;

        /// <summary>
        /// Value determining if mute system speech when call arrived
        /// </summary>
        public bool MuteOnCall { get; protected set; } = true;

        /// <summary>
        /// Value determining voice volume
        /// </summary>
        public float VoiceVolume { get; set; } = 1;

        /// <summary>
        /// Value determining other sounds amplitude
        /// </summary>
        public float SoundVolume { get; set; } = 1;

        /// <summary>
        /// Value determining if beeper system enabled
        /// </summary>
        public bool BeeperEnabled { get; set; } = true;

        /// <summary>
        /// Value determining beeper frequency
        /// </summary>
        public int BeeperFrequency { get; set; } = 1000;

        /// <summary>
        /// Value determining beeper amplitude
        /// </summary>
        public float BeeperVolume { get; set; } = 1;

        /// <summary>
        /// Value determining voice channel (not AudioAttribytes.VolumeControlStream) volume factor. Had an impact only if wired headsets connected or bluetooth SCO enabled
        /// </summary>
        public float VoiceChannelVolume { get; set; } = 0.5f;

        /// <summary>
        /// Value determining secondary channel volume. Had an impact only if value of IntConstants.OPTION_VOICE_CHANNEL_NUMBER value |=4"
        /// </summary>
        public float SecondaryChannelVolume { get; set; } = 0.5f;

        /// <summary>
        /// Value determining does InCall mode uses only if BT SCO available without music
        /// </summary>
        public bool IncallModeOnlyWithoutMusic { get; set; } = true;

        /// <summary>
        /// Minmal duration of silence fragment in start of speaking under call mode
        /// </summary>
        public long Silence { get; set; }

        /// <summary>
        /// Refferes If system uses voice channel (not AudioAttribytes.VolumeControlStream) to play messages. Had an impact only if wired headsets connected or bluetooth SCO enabled
        /// </summary>
        public bool UseVoiceChannel { get; set; }

        /// <summary>
        /// Determines if application volume on secondary changed manually
        /// </summary>
        public bool ManageSecondaryChannelVolume { get; set; }

        /// <summary>
        /// Audio session identifier used by sound tracks
        /// </summary>
        public int AudioSessionId { get; protected set; }
        #endregion

        #region audio system state
        /// <summary>
        /// Get TTS speech engine synthesizer
        /// </summary>
        public TextToSpeech Synthesizer { get; protected set; }

        /// <summary>
        /// Gets beeper AudioTrack instance (synthesized sound)
        /// </summary>
        public AudioTrack Beeper => _Beeper;
        
        /// <summary>
        /// Audio sound TTS speech system state
        /// </summary>
        public SoundSourceState TTSState { get; protected set; }

        /// <summary>
        /// Audio sound state
        /// </summary>
        public SoundSourceState SoundEffectsState { get; protected set; }

        /// <summary>
        /// Audio sound system state
        /// </summary>
        public SoundSourceState BeeperState { get; protected set; }

        /// <summary>
        /// Is speech sound system ready (initialized)
        /// </summary>
        public bool SpeechReady => TTSState == SoundSourceState.Ready;

        /// <summary>
        /// Preferred voice name
        /// </summary>
        public string VoiceName 
        { 
            get => _VoiceName; 
            set => _VoiceName = value; 
        }

        /// <summary>
        /// Absolute - Locale of speach sounds 
        /// </summary>
        public string PreferredLanguage { get; set; }

        /// <summary>
        /// Get speach pitch
        /// </summary>
        public float Pitch
        {
            get => _Pitch;
            set
            {
                if(_Pitch != value)
                {
                    _Pitch = value;
                    if (SpeechReady && Synthesizer != null)
                        Synthesizer.SetPitch(Pitch);
                }
            }
        }

        /// <summary>
        /// Get speach rate
        /// </summary>
        public float Rate 
        {
            get => _Rate;
            set
            {
                if(_Rate != value)
                {
                    _Rate = value;
                    if (SpeechReady && Synthesizer != null)
                        Synthesizer.SetSpeechRate(_Rate);
                }
            }        
        }

        /// <summary>
        /// Get current speach voice Locale
        /// </summary>
        public Java.Util.Locale SpeechLocale
        {
            get
            {
                return SpeechReady ? Synthesizer.Voice?.Locale : null;
            }
        }

        /// <summary>
        /// Get culture of current speach voice
        /// </summary>
        public CultureInfo CultureInfoOfSpeech
        {
            get
            {
                string lang, region;
                var loc = SpeechLocale;
                if (loc == null)
                {
                    loc = Locale.Default;
                    lang = loc.Language;
                    region = loc.Country.ToUpper();
                }
                else
                {
                    lang = loc.Language.ToLower();
                    // Language and region are cut to two letters so three-letter codes still form
                    // a culture name such as "en-US"; an unknown name falls back to the device
                    // locale.
                    if (lang.Length > 2) lang = lang.Substring(0, 2);
                    region = loc.Country.ToUpper();
                    if (region.Length > 2) region = region.Substring(0, 2);
                }

                try
                {
                    return new CultureInfo(lang + "-" + region);
                }
                catch
                {
                    loc = Locale.Default;
                    return new CultureInfo(loc.Language + "-" + loc.Country.ToUpper());
                }
            }
        }

        /// <summary>
        /// Get current speach voice language
        /// </summary>
        public string Language
        {
            get
            {
                if (SpeechReady)
                {
                    var loc = Synthesizer.Voice?.Locale;
                    if (loc == null)
                        loc = Locale.Default;
                    return RegionSystemBase.SafeLanguageCode(loc.Language);
                }
                else
                    return RegionSystemBase.SafeLanguageCode(Locale.Default.Language);
            }
        }

        /// <summary>
        /// Get current speach voice name
        /// </summary>
        public string CurrentVoiceName
        {
            get
            {
                return SpeechReady && Synthesizer != null ? Synthesizer.Voice?.Name : null;
            }
        }
        #endregion

        #region calculated data
        /// <summary>
        /// Calced audio usage
        /// </summary>
        public AudioUsageKind CurrentAudioUsage
        {
            get
            {
                if (InCallMode == IncallModeState.EnabledActive)
                    return AudioUsageKind.VoiceCommunication;

                // With one shared channel its usage is reported directly; otherwise the first
                // non-null attribute usage is used, TTS first.
                if (DefaultUsageKind == SecondaryUsageKind)
                    return DefaultUsageKind;

                return TTSAudioAttributes?.Usage ?? EffectsAudioAttributes?.Usage ?? BeeperAudioAttributes?.Usage ?? AudioUsageKind.Media;
            }
        }

        /// <summary>
        /// Get calculated value of Activity.VolumeControlStream
        /// </summary>
        public Android.Media.Stream VolumeControlStream => StreamByAudioUsageKind(CurrentAudioUsage);
        #endregion

        #region incall mode staff
        /// <summary>
        /// Does SpeedtrapAlert runs in InCall mode 
        /// </summary>
        public IncallModeState InCallMode { get; protected set; }

        /// <summary>
        /// Does SpeedtrapAlert should wait SCO before speak message
        /// </summary>
        public bool IncallModeWaitSCO { get; set; }

        /// <summary>
        /// Bluetooth SCO state notifier when IncallModeWaitSCO is true
        /// </summary>
        public TaskCompletionSource<bool> BluetoothScoCompletion { get; set; }
        #endregion

        /// <summary>
        /// Create AudioSystem instance
        /// </summary>
        /// <param name="context"> Android context </param>
        public AudioSystem(Context context)
        {
            _Context = context;
            AudioManager = (AudioManager)(context.GetSystemService(global::Android.Content.Context.AudioService)!);
            SpeechQueue = new Queue<int>();
        }

        /// <summary>
        /// Initialize Android audio system
        /// </summary>
        /// <param name="channel"> Default output audio channel number</param>
        /// <param name="secondaryChannel"> Secondary output audio channel number</param>
        /// <param name="muteOnCall"> Determines if the system mutes on call arrived</param>
        /// <param name="incallMode"> Determines if InCall mode turned on</param>
        /// <param name="bluetoothA2DP"> Determines if device supports bluetooth A2DP connection</param>
        public void Initialize(int channel, int secondaryChannel, bool muteOnCall, bool incallMode, bool bluetoothA2DP)
        {
            AudioSessionId = AudioManager.GenerateAudioSessionId();
            DefaultUsageKind = AudioUsageKindByChannelNumber(channel);
            SecondaryUsageKind = AudioUsageKindByChannelNumber(secondaryChannel);
            BluetoothA2DPConnected = bluetoothA2DP;
            InCallMode = incallMode ? IncallModeState.EnabledInactive : IncallModeState.Disabled;

            // Secondary routing at start requires distinct channels, A2DP connected and no music
            // playing; otherwise all sources use the default channel.
            if (DefaultUsageKind != SecondaryUsageKind && bluetoothA2DP && !AudioManager.IsMusicActive)
            {
                EffectsAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(SecondaryUsageKind)
                    .SetContentType(AudioContentType.Music)
                    .Build();
                BeeperAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(SecondaryUsageKind)
                    .SetContentType(AudioContentType.Music)
                    .Build();
                TTSAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(incallMode ? AudioUsageKind.VoiceCommunication : SecondaryUsageKind)
                    .SetContentType(AudioContentType.Music)
                    .Build();
            }
            else
            {
                EffectsAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(DefaultUsageKind)
                    .SetContentType(AudioContentType.Music)
                    .Build();
                BeeperAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(DefaultUsageKind)
                    .SetContentType(AudioContentType.Music)
                    .Build();
                TTSAudioAttributes = (new AudioAttributes.Builder())
                    .SetUsage(incallMode || UseVoiceChannel ? AudioUsageKind.VoiceCommunication : DefaultUsageKind)
                    .SetContentType(AudioContentType.Speech)
                    .Build();
            }

            _TTSSpeakParams = new Bundle();
            _TTSSpeakParams.PutFloat(TextToSpeech.Engine.KeyParamVolume, VoiceVolume);

            // OnInit is called back later with the result; until then TTSState stays at its
            // initial value and Speak does nothing.
            Synthesizer = new TextToSpeech(_Context, this);

            SetMuteOnCall(muteOnCall);
            // Alert sounds and beeper are built on worker threads; their states read Initializing
            // until they finish.
            _ = Task.Run(() => CreateAlertSounds(true, EffectsAudioAttributes));
            _ = Task.Run(() => CreateBeeper(BeeperFrequency, BEEPER_DEFAULT_CLICK_DURATION, true, BeeperAudioAttributes));
        }

        /// <summary>
        /// Update secondary sound channel number
        /// </summary>
        /// <param name="channel"> Channel number to use </param>
        public async Task SetSecondaryAudioChannel(int channel)
        {
            var usage = AudioUsageKindByChannelNumber(channel);
            if (SecondaryUsageKind != usage)
            {
                // The old channel's volume is restored while SecondaryUsageKind still names it.
                RestoreSecondaryChannelVolume();
                SecondaryUsageKind = usage;
                await Task.Run(() =>
                {
                    // This busy-waits on a worker thread until no sound source is initializing, so
                    // new attributes do not race a rebuild in progress.
                    while (SoundEffectsState == SoundSourceState.Initializing ||
                        BeeperState == SoundSourceState.Initializing || TTSState == SoundSourceState.Initializing);
                });
                if (BluetoothA2DPConnected && !AudioManager.IsMusicActive)
                {
                    if (InCallMode == IncallModeState.Disabled)
                        SetTTSAudioAttributes(SecondaryUsageKind);
                    SetBeeperAudioAttributes(SecondaryUsageKind);
                    SetEffectsAudioAttributes(SecondaryUsageKind);
                }
            }
        }

        /// <summary>
        /// Bluetooth switching during call
        /// </summary>
        /// <param name="incallMode"> SpeedtrapAlert used only I-Call mode if true</param>
        /// <param name="bluetoothA2DP"> bluetooth A2DP profile connected </param>
        public async Task SetBluetoothHandsFreeState(bool incallMode, bool bluetoothA2DP)
        {
            await Task.Run(() =>
            {
                while (SoundEffectsState == SoundSourceState.Initializing ||
                    BeeperState == SoundSourceState.Initializing || TTSState == SoundSourceState.Initializing);
            });

            // TTS attributes change only when in-call mode is switched on or off; the A2DP flag
            // and mode are stored in both cases.
            if (incallMode != (InCallMode != IncallModeState.Disabled))
            {
                if (incallMode)
                    SetTTSAudioAttributes(AudioUsageKind.VoiceCommunication);
                else
                {
                    if (DefaultUsageKind != SecondaryUsageKind)
                        SetTTSAudioAttributes(bluetoothA2DP && !AudioManager.IsMusicActive ? SecondaryUsageKind : AudioUsageKind.VoiceCommunication);
                    else
                        SetTTSAudioAttributes(AudioUsageKind.VoiceCommunication);
                }
            }
            BluetoothA2DPConnected = bluetoothA2DP;
            if (!incallMode && InCallMode == IncallModeState.EnabledActive)
                StopBluetoothSco();
            InCallMode = incallMode ? IncallModeState.EnabledInactive : IncallModeState.Disabled;
        }

        /// <summary>
        /// Bluetooth switching if there is no SpeedtrapAlert speech or other sounds at the moment
        /// </summary>
        /// <param name="bluetoothA2DP"> bluetooth A2DP profile connected </param>
        public async Task SetBluetoothState(bool bluetoothA2DP)
        {
            // With one shared channel the A2DP state does not change routing, so it is neither
            // stored nor acted on.
            if (bluetoothA2DP != BluetoothA2DPConnected && DefaultUsageKind != SecondaryUsageKind)
            {
                BluetoothA2DPConnected = bluetoothA2DP;
                await Task.Run(() =>
                {
                    while (SoundEffectsState == SoundSourceState.Initializing ||
                        BeeperState == SoundSourceState.Initializing || TTSState == SoundSourceState.Initializing);
                });
                var usage = bluetoothA2DP && !AudioManager.IsMusicActive ? SecondaryUsageKind : AudioUsageKind.VoiceCommunication;

                // In in-call mode TTS stays on voice communication; only effects and beeper follow
                // the new routing.
                if (InCallMode == IncallModeState.Disabled && usage != TTSAudioAttributes.Usage)
                    SetTTSAudioAttributes(usage);
                if (usage != EffectsAudioAttributes.Usage)
                {
                    SetEffectsAudioAttributes(usage);
                }
                if (usage != BeeperAudioAttributes.Usage)
                    SetBeeperAudioAttributes(usage);
            }
        }

        /// <summary>
        /// Releases TTS sound system
        /// </summary>
        protected void ReleaseSynthesizer()
        {
            if (Synthesizer != null)
            {
                TTSState = SoundSourceState.NotInitialized;
                Synthesizer.Shutdown();
                Synthesizer = null;
            }
            if (_SpeechProgressListener != null)
            {
                _SpeechProgressListener.SpeechEnded -= OnSpeechEnded;
                _SpeechProgressListener = null;
            }
            SpeechTexts?.Clear();
            SpeechTexts = null;
            SpeechQueue?.Clear();
        }

        /// <summary>
        /// Releases sound files system
        /// </summary>
        protected void ReleseAlertSounds()
        {
            SoundEffectsState = SoundSourceState.NotInitialized;

            var tr = _AlertSounds;
            _AlertSounds = null;

            if (tr != null)
            {
                foreach (var track in tr.Values)
                    track?.Release();

                tr.Clear();
            }
        }

        /// <summary>
        /// Releses beeper
        /// </summary>
        protected void ReleaseBeeper()
        {
            BeeperState = SoundSourceState.NotInitialized;
            var tr = _Beeper;
            _Beeper = null;
            if (tr == null)
                return;
            tr.Release();
        }

        /// <summary>
        /// Releases audio and speech systems
        /// </summary>
        public void Shutdown()
        {
            // Focus and SCO are released first when no speech is queued, otherwise after the
            // synthesizer is shut down; the queue is cleared and all sound sources are released.
            if (SpeechQueue.Count == 0) // Don't interrupt speech
            {
                if (FocusRequest != null)
                {
                    AudioManager.AbandonAudioFocusRequest(FocusRequest);
                    FocusRequest = null;
                }
                if (InCallMode == IncallModeState.EnabledActive)
                    StopBluetoothSco();
            }
            SetMuteOnCall(false);
            ReleaseSynthesizer();
            if (FocusRequest != null)
            {
                AudioManager.AbandonAudioFocusRequest(FocusRequest);
                FocusRequest = null;
            }
            if (InCallMode == IncallModeState.EnabledActive)
                StopBluetoothSco();
            ReleseAlertSounds();
            ReleaseBeeper();
            SpeechQueue.Clear();
            // Overridden stream volumes are returned to the values saved before the first
            // override.
            RestoreVoiceChannelVolume();
            RestoreSecondaryChannelVolume();
        }

        /// <summary>
        /// Set AudioAttributes of speech synthesizer.
        /// </summary>
        /// <param name="usage"></param>
        protected void SetTTSAudioAttributes(AudioUsageKind usage)
        {
            TTSState = SoundSourceState.Initializing;
            TTSAudioAttributes = (new AudioAttributes.Builder())
                .SetUsage(usage)
                .SetContentType(AudioContentType.Speech)
                .Build();
            if (Synthesizer != null)
            {
                Synthesizer.SetAudioAttributes(TTSAudioAttributes);
                TTSState = SoundSourceState.Ready;
            }
            else
                TTSState = SoundSourceState.NotInitialized;
        }

        /// <summary>
        /// Set AudioAttributes of alert sounds.
        /// </summary>
        /// <param name="usage"></param>
        protected Task SetEffectsAudioAttributes(AudioUsageKind usage)
        {
            EffectsAudioAttributes = (new AudioAttributes.Builder())
                .SetUsage(usage)
                .SetContentType(AudioContentType.Music)
                .Build();
            return Task.Run(() => CreateAlertSounds(false, EffectsAudioAttributes));
        }

        /// <summary>
        /// Set AudioAttributes of beeper
        /// </summary>
        /// <param name="usage"></param>
        protected void SetBeeperAudioAttributes(AudioUsageKind usage)
        {
            BeeperAudioAttributes = (new AudioAttributes.Builder())
                .SetUsage(usage)
                .SetContentType(AudioContentType.Music)
                .Build();

            CreateBeeper(BeeperFrequency, BEEPER_DEFAULT_CLICK_DURATION, false, BeeperAudioAttributes);
        }

        /// <summary>
        /// Genereate and initialize beeper sound
        /// </summary>
        /// <param name="freq">Sound frequency</param>
        /// <param name="duration">Sound duration</param>
        /// <param name="rebuildSamples">Rebuild sound data each time regardless of embed binary sound</param>
        public void CreateBeeper(int freq, int duration, bool rebuildSamples, AudioAttributes attributes)
        {
            BeeperState = SoundSourceState.Initializing;
            byte[] Samples;
            if (BeeperSound == null || rebuildSamples)
            {
                var sampleRate = BEEPER_DEFAULT_SAMPLE_RATE;
                // numSamples is duration × sample rate / 1000 in integer math; 200 ms at 22050 Hz
                // gives 4410 samples, so the 16-bit mono buffer is 8820 bytes.
                var numSamples = duration * sampleRate / 1000;
                var _sample = new double[numSamples];
                Samples = new byte[numSamples * 2];
                // Only the first half of the clip is tone and the second half stays silent, so
                // looping the whole buffer yields separate beeps with equal gaps; at 200 ms that
                // is 100 ms of tone then 100 ms of silence.
                var sample_up_count = numSamples / 2;
                var freqOfTone = (double)freq;
                var sbl = (double)sampleRate;
                for (int i = 0; i < sample_up_count; ++i)     //fill first half of samples with a sinusoid
                {
                    // The phase is 2π·i·f/sampleRate per sample; at 1000 Hz and 22050 Hz one
                    // period spans about 22 samples, so 2205 tone samples hold about 100 full
                    // cycles.
                    _sample[i] = System.Math.Sin(2 * i * System.Math.PI * freqOfTone / sbl);
                }
                for (int i = sample_up_count; i < numSamples; ++i) //second half - is pause
                {
                    _sample[i] = 0;
                }

                int idx = 0;

                foreach (double dVal in _sample)     // convert to 16 bit pcm sound array
                {
                    // scale to maximum amplitude
                    var val = (short)(dVal * 32767);
                    // in 16 bit wav PCM, first byte is the low order byte
                    Samples[idx++] = (byte)(val & 0x00ff);
                    // The high byte is taken after masking with 0xff00 and shifting, so a negative
                    // sample still yields its two's-complement bytes in little-endian order, the
                    // layout Pcm16bit expects.
                    Samples[idx++] = (byte)((val & 0xff00) >> 8);
                }
            }
            else
                Samples = BeeperSound;

            AudioFormat format = (new AudioFormat.Builder()).SetEncoding(Encoding.Pcm16bit)
                                        .SetSampleRate(BEEPER_DEFAULT_SAMPLE_RATE)
                                        .SetChannelMask(ChannelOut.Mono)
                                        .Build();

            // A static-mode track needs its whole buffer size at construction; the byte length of
            // Samples is passed so a later Write of the full array fits.
            var newBeeper = new AudioTrack(attributes, format, Samples.Length, AudioTrackMode.Static, AudioSessionId);

            int res;
            try
            {
                res = newBeeper.Write(Samples, 0, Samples.Length);
                var vol = BeeperVolume;
                // Volume is squared so the 0..1 setting follows a rough loudness curve; a setting
                // of 0.5 gives a track gain of 0.25.
                newBeeper.SetVolume(vol * vol);
            }
            catch
            {
                res = -1;
            }
            
            // The current beeper is released and replaced only after the new track accepted its
            // data; on a failed write the old beeper stays in use and the new track is left
            // unassigned.
            if(res >= 0)
            {
                ReleaseBeeper();
                _Beeper = newBeeper;
                BeeperSound = Samples;
            }

            // The state reflects whether any beeper exists, so a failed rebuild still reports
            // Ready when an earlier beeper survived.
            BeeperState = _Beeper == null ? SoundSourceState.Failure : SoundSourceState.Ready;
            _BeeperDuration = duration;
            // Resetting the last-beep time and count makes the next timed Beep play at once,
            // whatever interval was passed.
            _LastBeepTime = DateTime.MinValue;
            _LastBeepSignals = 0;
        }

        /// <summary>
        /// Generate and initialize alert sounds
        /// </summary>
        /// <param name="reloadData"> reload all alert sounds depending on settings </param>
        /// <param name="attributes"> Audio attributes. AudioUsageKind should match to IntConstants.OPTION_VOICE_CHANNEL_NUMBER settings value </param>
        public void CreateAlertSounds(bool reloadData, AudioAttributes attributes)
        {
            SoundEffectsState = SoundSourceState.Initializing;
            Dictionary<string, WaveFile> data;

            // Sound data is read again from resources on reload or when none is cached; otherwise
            // only the tracks are rebuilt with the new attributes.
            if (reloadData || _LoadedSoundFiles == null)
            {
                data = new Dictionary<string, WaveFile>();
                foreach (var name in SoundEffectsInPool)
                {
                    if (SoundEffectsIds.TryGetValue(name, out int resId))
                    {
                        WaveFile wavef;
                        try
                        {
                            using (var reader = new BinaryReader(_Context.Resources.OpenRawResource(resId)))
                                wavef = new WaveFile(reader);
                            // Only 8- and 16-bit wave data is kept, matching the two PCM encodings
                            // used below; unreadable resources are skipped.
                            if (wavef.BitDepth == 16 || wavef.BitDepth == 8)
                                data.Add(name, wavef);
                        }
                        catch { }
                    }
                }
            }
            else
                data = _LoadedSoundFiles;

            var tracks = new Dictionary<string, AudioTrack>();

            var vol = SoundVolume;
            foreach (var sound in data)
            {
                var format = (new AudioFormat.Builder()).SetEncoding(sound.Value.BitDepth == 16 ? Encoding.Pcm16bit : Encoding.Pcm8bit)
                                        .SetSampleRate(sound.Value.SampleRate)
                                        .SetChannelMask(ChannelOut.Mono)
                                        .Build();

                var track = (new AudioTrack(attributes, format, sound.Value.DataSize, AudioTrackMode.Static, AudioSessionId));
                // A track that failed to initialize is replaced by the existing track of the same
                // name when there is one, so a sound keeps playing on its old routing.
                if (track.State != AudioTrackState.Uninitialized)
                {
                    track.Write(sound.Value.Data, 0, sound.Value.DataSize);
                    track.SetVolume(vol * vol);

                    // The old track is removed before release, so the following lines and other
                    // readers do not use a released track.
                    if (_AlertSounds != null && _AlertSounds.TryGetValue(sound.Key, out AudioTrack oldTrack))
                    {
                        _AlertSounds.Remove(sound.Key);
                        oldTrack?.Release();
                    }
                }
                else
                {
                    if (_AlertSounds != null && _AlertSounds.TryGetValue(sound.Key, out AudioTrack exTrack))
                        track = exTrack;
                }

                tracks.Add(sound.Key, track);
            }
            _AlertSounds = tracks;
            _LoadedSoundFiles = data;
            SoundEffectsState = SoundSourceState.Ready;
        }

        /// <summary>
        /// Create AudioTrack from builtin sound resource by name
        /// </summary>
        /// <param name="name">Sound name</param>
        /// <param name="attributes">Audio attributes</param>
        /// <returns>AudioTrack created or null</returns>
        public AudioTrack CreateAudioTrack(string name, AudioAttributes attributes)
        {
            if(!SoundEffectsIds.TryGetValue(name, out int resId))
                return null;

            // This reads _LoadedSoundFiles directly, so it needs CreateAlertSounds to have run at
            // least once.
            if (!_LoadedSoundFiles.TryGetValue(name, out WaveFile data))
            {
                try
                {
                    using (var reader = new BinaryReader(_Context.Resources.OpenRawResource(resId)))
                        data = new WaveFile(reader);
                }
                catch
                {
                    data = null;
                }

                if (data == null || (data.BitDepth != 16 && data.BitDepth != 8))
                    return null;

                _LoadedSoundFiles[name] = data;
            }                   

            float vol = SoundVolume;

            var format = (new AudioFormat.Builder()).SetEncoding(data.BitDepth == 16 ? Encoding.Pcm16bit : Encoding.Pcm8bit)
                                    .SetSampleRate(data.SampleRate)
                                    .SetChannelMask(ChannelOut.Mono)
                                    .Build();

            var track = (new AudioTrack(attributes, format, data.DataSize, AudioTrackMode.Static, AudioSessionId));
            // An uninitialized track is still returned; Play checks the state before starting it.
            if (track.State != AudioTrackState.Uninitialized)
            {
                track.Write(data.Data, 0, data.DataSize);
                track.SetVolume(vol * vol);
            }

            return track;
        }

        /// <summary>
        /// Set beeper amplitude
        /// </summary>
        /// <param name="volume"></param>
        public void SetBeeperVolume(float volume)
        {
            if (BeeperState == SoundSourceState.Ready && _Beeper != null && BeeperAudioAttributes != null)
            {
                float vol = volume * volume;
                _Beeper.SetVolume(vol);
            }
        }

        /// <summary>
        /// Set alert sounds amplitude
        /// </summary>
        /// <param name="volume"></param>
        public void SetAlertSoundVolume(float volume)
        {
            if (SoundEffectsState == SoundSourceState.Ready && _AlertSounds != null)
            {
                float vol = volume * volume;
                foreach (var track in _AlertSounds.Values)
                {
                    track?.SetVolume(vol);
                }
            }
        }

        /// <summary>
        /// Switch channel of TTS sounds (duck on SecondaryChannel or VoicechChannel)
        /// </summary>
        /// <param name="use"></param>
        public void UseTTSVoiceChannel(bool use)
        {
            // Turning the voice channel off returns TTS to Media only outside in-call mode, where
            // the call keeps its own routing.
            if (use)
                SetTTSAudioAttributes(AudioUsageKind.VoiceCommunication);
            else if (InCallMode == IncallModeState.Disabled)
            {
                RestoreVoiceChannelVolume();
                SetTTSAudioAttributes(AudioUsageKind.Media);
            }
            UseVoiceChannel = use;
        }

        #region TextToSpeech.IOnInitListener implementation
        /// <summary>
        /// TTS Speech system initialisation ruturns back the code if success
        /// </summary>
        /// <param name="status"> status of initialization </param>
        public void OnInit([GeneratedEnum] OperationResult status)
        {
            // A successful init with no voice list is treated as a failure.
            if (status == OperationResult.Success && Synthesizer.Voices != null)
            {
                _SpeechProgressListener = new SpeechProgressListener();
                _SpeechProgressListener.SpeechEnded += OnSpeechEnded;
                Synthesizer.SetOnUtteranceProgressListener(_SpeechProgressListener);
                Synthesizer.SetAudioAttributes(TTSAudioAttributes);

                if (!string.IsNullOrEmpty(VoiceName))
                {
                    // Only offline voices with quality 300 or higher are considered, here and in
                    // every voice lookup below.
                    var newVoice = Synthesizer.Voices?.FirstOrDefault(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 && v.Name == VoiceName);
                    if (newVoice != null)
                        Synthesizer.SetVoice(newVoice);
                }
                else if (!string.IsNullOrEmpty(PreferredLanguage))
                {
                    string preferredLang;
                    string preferredRegion;

                    var p = PreferredLanguage.IndexOf('-');
                    // A dash at the first or last position is not read as a separator, so the
                    // whole string is taken as the language.
                    if(p > 0 && p < (PreferredLanguage.Length - 1))
                    {
                        preferredLang = PreferredLanguage.Substring(0, p);
                        preferredRegion = PreferredLanguage.Substring(p + 1);
                    }
                    else
                    {
                        preferredLang = PreferredLanguage;
                        preferredRegion = null;
                    }

                    Android.Speech.Tts.Voice newVoice;
                    if (!string.IsNullOrEmpty(preferredRegion))
                    {
                        newVoice = Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                                     RegionSystemBase.SafeLanguageCode(v.Locale.Language) == preferredLang &&
                                                     RegionSystemBase.SafeRegionCode(v.Locale.Country) == preferredRegion).OrderBy(v => v.Name).FirstOrDefault();
                    }
                    else
                    {
                        newVoice = Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                                     RegionSystemBase.SafeLanguageCode(v.Locale.Language) == preferredLang).OrderBy(v => v.Name).FirstOrDefault();
                    }

                    if (newVoice != null)
                    {
                        Synthesizer.SetVoice(newVoice);
                        VoiceName = newVoice.Name;
                    }
                    // PreferredLanguage is cleared once used; the chosen VoiceName takes
                    // precedence on later inits.
                    PreferredLanguage = null;
                }

                // Rate and pitch set before the engine was ready are applied here, since the
                // property setters skip the engine until Ready.
                if (_Rate != 1)
                    Synthesizer.SetSpeechRate(_Rate);

                if (_Pitch != 1)
                    Synthesizer.SetPitch(_Pitch);

                foreach (var name in SoundEffectsInTTS)
                {
                    if(SoundEffectsIds.TryGetValue(name, out int resId))
                        Synthesizer.AddSpeech(name, "com.braveria.speedtrapalert", resId);
                }

                TTSState = SoundSourceState.Ready;
            }
            else
                TTSState = SoundSourceState.Failure;
        }
        #endregion

        #region AudioFocusChangeListener interface implementation
        public void OnAudioFocusChange([GeneratedEnum] AudioFocus focusChange)
        {

        }
        #endregion

        #region SpeechProgressListener event handlers
        /// <summary>
        /// Utterance sounding ended event handler
        /// </summary>
        protected void OnSpeechEnded(object sender, EventArgs e)
        {
            // Each finished utterance removes one entry; silence and effect utterances also raise
            // this event if the listener reports them, so the count can drop early.
            if (SpeechQueue.Count > 0)
                SpeechQueue.Dequeue();
            // Focus, SCO and voice channel volume are released only when nothing is left queued,
            // so back-to-back messages keep them.
            if (SpeechQueue.Count == 0)
            {
                if (FocusRequest != null)
                {
                    AudioManager.AbandonAudioFocusRequest(FocusRequest);
                    FocusRequest = null;
                }
                if (InCallMode == IncallModeState.EnabledActive)
                    StopBluetoothSco();
                if (UseVoiceChannel && DefaultUsageKind != SecondaryUsageKind)
                    RestoreVoiceChannelVolume();
            }
        }
        #endregion

        /// <summary>
        /// Stop SpeedtrapAlert use bluetooth SCO
        /// </summary>
        protected void StopBluetoothSco()
        {
            // Audio mode goes back to Normal before SCO is stopped, and the TTS stream type is
            // reset to the default channel's stream so later speech no longer targets the voice
            // call stream.
            AudioManager.Mode = Mode.Normal;
            AudioManager.BluetoothScoOn = false;
            AudioManager.StopBluetoothSco();
            BluetoothScoCompletion = null;
            _TTSSpeakParams?.PutInt(TextToSpeech.Engine.KeyParamStreamType, (int)StreamByAudioUsageKind(DefaultUsageKind));
        }

        /// <summary>
        /// Get system voice
        /// </summary>
        /// <param name="region">Prefered voice region name</param>
        /// <param name="language">Prefered voice language name</param>
        /// <returns>Intalled voices</returns>
        public List<Android.Speech.Tts.Voice> GetVoices(string region, string language)
        {
            if (SpeechReady && Synthesizer != null && Synthesizer.Voices != null)
            {
                if (!string.IsNullOrEmpty(region) && !string.IsNullOrEmpty(language))
                {
                    var vl = Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                            string.Compare(RegionSystemBase.SafeLanguageCode(v.Locale.Language), language, true) == 0 &&
                                            string.Compare(RegionSystemBase.SafeRegionCode(v.Locale.Country), region, true) == 0).OrderBy(v => v.Name)
                                            .ToList();
                    // When no voice matches both language and region, all voices of the language
                    // are returned instead.
                    if (vl.Count > 0)
                        return vl;
                    return Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                            string.Compare(RegionSystemBase.SafeLanguageCode(v.Locale.Language), language, true) == 0).OrderBy(v => v.Locale.DisplayName).ThenBy(v => v.Name)
                                            .ToList();
                }
                else if (!string.IsNullOrEmpty(region))
                    return Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                            string.Compare(RegionSystemBase.SafeRegionCode(v.Locale.Country), region, true) == 0).OrderBy(v => v.Locale.DisplayName).ThenBy(v => v.Name)
                                            .ToList();
                else if (!string.IsNullOrEmpty(language))
                    return Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300 &&
                                            string.Compare(RegionSystemBase.SafeLanguageCode(v.Locale.Language), language, true) == 0).OrderBy(v => v.Locale.DisplayName).ThenBy(v => v.Name)
                                            .ToList();
                else
                    return Synthesizer.Voices?.Where(v => !v.IsNetworkConnectionRequired && ((int)v.Quality) >= 300).OrderBy(v => v.Locale.DisplayName).ThenBy(v => v.Name)
                                            .ToList();
            }

            return new List<Android.Speech.Tts.Voice>();
        }

        /// <summary>
        /// Int TTS sound effect sound
        /// </summary>
        /// <param name="effect">Sound effect name</param>
        public void AddTTSSoundEffect(string effect)
        {
            if (SpeechReady && SoundEffectsIds.TryGetValue(effect, out int resId) && SoundEffectsInTTS.Add(effect))
                Synthesizer.AddSpeech(effect, "com.braveria.speedtrapalert", resId);
        }

        /// <summary>
        /// Init, generate and cache an AudioTrack of a sound effect data for play usage
        /// </summary>
        /// <param name="effect">Sound effect name</param>
        public async Task AddSoundEffect(string effect)
        {
            // This reads _AlertSounds directly, which is null before CreateAlertSounds finishes
            // and after release.
            if (_AlertSounds != null && !_AlertSounds.ContainsKey(effect))
            {
                var track = await Task.Run(() => CreateAudioTrack(effect, EffectsAudioAttributes));
                if (track != null && _AlertSounds != null)
                    _AlertSounds[effect] = track;
            }
        }

        /// <summary>
        /// Override output volume of voice channel.
        /// It is using while SpeedtrapAlert plays messages under usage flags Notification... or UnknownX... or Voice Communication Signalling 
        /// </summary>
        protected void UpdateVoiceChannelVolume()
        {
            // The original volume is saved only once; -1 marks "not overridden", so repeated calls
            // do not store the already raised value as the original.
            if (UseVoiceChannel && OriginalVoiceChannelVolume < 0)
            {
                var stream = StreamByAudioUsageKind(AudioUsageKind.VoiceCommunication);
                OriginalVoiceChannelVolume = AudioManager.GetStreamVolume(stream);
                
                try
                {
                    // The target level is the stream maximum times VoiceChannelVolume, truncated;
                    // a maximum of 15 at 0.5 gives level 7.
                    AudioManager.SetStreamVolume(stream, (int)((AudioManager.GetStreamMaxVolume(stream) * VoiceChannelVolume)), VolumeNotificationFlags.PlaySound);
                }
                catch
                {
                    // If the volume cannot be set, the saved value is dropped so a later restore
                    // does not write it back.
                    OriginalVoiceChannelVolume = -1;
                }
            }
        }

        /// <summary>
        /// Override volume of the channel depend of AudioUsage
        /// </summary>
        /// <param name="usageKind"></param>
        protected void UpdateSecondaryChannelVolume(AudioUsageKind usageKind)
        {
            if (ManageSecondaryChannelVolume && OriginalSecondChannelVolume < 0)
            {
                var stream = StreamByAudioUsageKind(usageKind);
                OriginalSecondChannelVolume = AudioManager.GetStreamVolume(stream);
                try
                {
                    AudioManager.SetStreamVolume(stream, (int)((AudioManager.GetStreamMaxVolume(stream) * SecondaryChannelVolume)), VolumeNotificationFlags.PlaySound);
                }
                catch
                {
                    OriginalSecondChannelVolume = -1;
                }
            }
        }

        /// <summary>
        /// Restore overrided voice channel volume
        /// </summary>
        public void RestoreVoiceChannelVolume()
        {
            if(OriginalVoiceChannelVolume >= 0)
            {
                var stream = StreamByAudioUsageKind(AudioUsageKind.VoiceCommunication);
                try
                {
                    // The saved value is cleared only after a successful restore, so a failed
                    // restore is retried on the next call.
                    AudioManager.SetStreamVolume(stream, OriginalVoiceChannelVolume, VolumeNotificationFlags.PlaySound);
                    OriginalVoiceChannelVolume = -1;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Restore overrided secondary channel volume
        /// </summary>
        public void RestoreSecondaryChannelVolume()
        {
            if (OriginalSecondChannelVolume >= 0)
            {
                try
                {
                    // The stream is derived from the current SecondaryUsageKind, so this has to
                    // run before that usage changes, as SetSecondaryAudioChannel does.
                    AudioManager.SetStreamVolume(StreamByAudioUsageKind(SecondaryUsageKind), OriginalSecondChannelVolume, VolumeNotificationFlags.PlaySound);
                    OriginalSecondChannelVolume = -1;
                }
                catch
                {

                }
            }
        }

        /// <summary>
        /// Does mute applied
        /// </summary>
        /// <returns>Mute state</returns>
        protected bool Mute()
        {
            // Mute applies only while the audio mode is not Normal, such as during ringing or a
            // call.
            return MuteOnCall && AudioManager.Mode != Mode.Normal;
        }

        /// <summary>
        /// Turn on/off mute on call ringing
        /// </summary>
        /// <param name="stateOn">Mute state</param>
        /// <returns>Message processed</returns>
        public bool SetMuteOnCall(bool stateOn)
        {
            MuteOnCall = stateOn;
            return true;
        }

        /// <summary>
        /// Speak sound effect, then message
        /// </summary>
        /// <param name="effect"> Сound effect to speak </param>
        /// <param name="text"> Сustom text to speak </param>
        public async Task Speak(string effect, string text)
        {
            // Nothing is spoken before the engine reports Ready, while a call mutes output, or
            // when both effect and text are empty.
            if (!SpeechReady || Mute() || (string.IsNullOrEmpty(text) && string.IsNullOrEmpty(effect)))
            {
                return; // Exit when speech disabled, or mute conditions occured, or nothing to speak
            }

            if (string.IsNullOrEmpty(text))
            {
                // With only an effect, it is played as an alert track rather than through TTS, and
                // the returned task is not awaited.
                Play(effect);           // Play effect instead of message when message is null or empty
                return;
            }

            if (InCallMode != IncallModeState.Disabled)                // ********************************* InCall Mode ***************************
            {
                if (IncallModeOnlyWithoutMusic && AudioManager.IsMusicActive)       // deny of bluetooth sco usage if IncallModeOnlyWithoutMusic is true and music is active
                {
                    if (InCallMode == IncallModeState.EnabledActive)       // stop bluetooth sco usege if it was activated and reschedule actual tts audio attribudes
                    {
                        StopBluetoothSco();
                        SetTTSAudioAttributes(AudioUsageKind.VoiceCommunication);
                        InCallMode = IncallModeState.EnabledInactive;
                    }
                }
                else if (Synthesizer.IsSpeaking)    // if speech active, skip unprocessed speech. Do not start bluetooth sco each time, because it can work unstable
                {
                    SpeechTexts?.Clear();         // clear skipped speech memory
                    SpeechTexts = null;
                }
                else if (BluetoothScoCompletion == null || !IncallModeWaitSCO)
                {
                    if (InCallMode == IncallModeState.EnabledInactive)     // set SCO usage EnabledActive state and reschedule tts audio arrtibutes
                    {
                        InCallMode = IncallModeState.EnabledActive;
                        SetTTSAudioAttributes(AudioUsageKind.VoiceCommunication);
                    }
                    // With IncallModeWaitSCO set, a completion source is created before SCO
                    // starts, so the SCO state notifier can complete it; the Speak call then waits
                    // for that result instead of a fixed delay.
                    if(IncallModeWaitSCO)
                        BluetoothScoCompletion = new TaskCompletionSource<bool>();
                    AudioManager.StartBluetoothSco();     // start bluetooth sco usage if it's permitted
                    AudioManager.BluetoothScoOn = true;
                    bool scoOn;
                    if (!IncallModeWaitSCO)
                    {
                        // Without a notifier, a 500 ms delay gives SCO time to connect before its
                        // state is read back.
                        await Task.Delay(500);
                        scoOn = AudioManager.BluetoothScoOn;
                    }
                    else
                    {
                        scoOn = await BluetoothScoCompletion.Task;
                    }
                    // Only a confirmed SCO link switches the phone to in-call mode and routes TTS
                    // to the voice call stream; otherwise SCO is stopped and the default stream is
                    // restored.
                    if (scoOn)
                    {
                        AudioManager.Mode = Mode.InCall;
                        _TTSSpeakParams?.PutInt(TextToSpeech.Engine.KeyParamStreamType, (int)Android.Media.Stream.VoiceCall);
                    }
                    else
                    {
                        StopBluetoothSco();
                    }
                }
                else if (BluetoothScoCompletion.Task.Status == TaskStatus.WaitingForActivation)
                {
                    if (SpeechTexts == null)
                        SpeechTexts = new Queue<string>();
                    SpeechTexts.Enqueue($"{effect}\t{text}");
                    return;
                }
                if (SpeechTexts != null)
                {
                    // Held messages are merged into this one: the first held effect is used when
                    // none was given, and texts are joined with ", " in queue order.
                    while (SpeechTexts.Count > 0)
                    {
                        var skipped = SpeechTexts.Dequeue();
                        var p = skipped.IndexOf('\t');
                        if (string.IsNullOrEmpty(effect) && p > 0)
                            effect = skipped.Substring(0, p);
                        // A held entry with nothing after the tab adds no text.
                        if (p < (skipped.Length - 1))
                        {
                            if (string.IsNullOrEmpty(text))
                                text = skipped.Substring(p + 1);
                            else
                                text += ", " + skipped.Substring(p + 1);
                        }
                    }
                }
            }
            else if (DefaultUsageKind != SecondaryUsageKind)              // *** Different audio sound channel usage - duck on VoiceCommunicationSignaling (when using headset or bluetooth) or other system channel
            {
                // The secondary channel is used only when Bluetooth A2DP is connected and no music
                // is playing, so alerts do not mix into a running music stream.
                AudioUsageKind usageKind = BluetoothA2DPConnected && !AudioManager.IsMusicActive ? SecondaryUsageKind : DefaultUsageKind;
                if (usageKind == SecondaryUsageKind)
                {
                    SetTTSAudioAttributes(usageKind);
                    UpdateSecondaryChannelVolume(usageKind);
                    if (UseVoiceChannel)
                        RestoreVoiceChannelVolume();
                }
                else
                {
                    SetTTSAudioAttributes(UseVoiceChannel ? AudioUsageKind.VoiceCommunication : AudioUsageKind.Media);
                    RestoreSecondaryChannelVolume();
                    if(UseVoiceChannel)
                        UpdateVoiceChannelVolume();
                }
            }
            else                                                          // *** Use default aydual channel
            {
                SetTTSAudioAttributes(UseVoiceChannel ? AudioUsageKind.VoiceCommunication : AudioUsageKind.Media);
                RestoreSecondaryChannelVolume();
                if (UseVoiceChannel)
                    UpdateVoiceChannelVolume();
            }

            if (!UseVoiceChannel)
            {
                var vol = (float)VoiceVolume;
                vol *= vol;
                // The bundle is only rewritten when the squared volume changed; a VoiceVolume of
                // 0.8 is stored as 0.64.
                if (_TTSSpeakParams.GetFloat(TextToSpeech.Engine.KeyParamVolume) != vol)
                    _TTSSpeakParams.PutFloat(TextToSpeech.Engine.KeyParamVolume, vol);
            }
            
            var speaking = Synthesizer.IsSpeaking;
            // In active in-call mode at least 500 ms of silence is queued before speech, so the
            // Bluetooth SCO link has time to open before the first words.
            long silenceToPlay = InCallMode == IncallModeState.EnabledActive ? (Silence < 500 ? 500 : Silence) : 0;

            if(!string.IsNullOrEmpty(effect))
            {
                // The effect is queued when nothing is being spoken, or when no text follows it;
                // during ongoing speech with text only the text is added, so effects do not pile
                // up.
                if(!speaking || string.IsNullOrWhiteSpace(text))
                {
                    // HashSet.Add returns false for a name already registered, so each effect is
                    // bound to its raw resource at most once.
                    if (SoundEffectsIds.TryGetValue(effect, out int resId) && SoundEffectsInTTS.Add(effect))
                        Synthesizer.AddSpeech(effect, "com.braveria.speedtrapalert", resId);
                    if (silenceToPlay > 0 && !speaking)
                    {
                        Synthesizer.PlaySilentUtterance(silenceToPlay, QueueMode.Add, SILENCE_UTTERANCE_ID);
                        // Zeroing silenceToPlay keeps the silence from being queued a second time
                        // before the text.
                        silenceToPlay = 0;
                    }
                    Synthesizer.Speak(effect, QueueMode.Add, _TTSSpeakParams, effect);
                }
            }
            AudioFocusRequest lockResult;
            if (GainAudioFocus)
            {
                // Focus is requested only for the first item of a burst; later items reuse it
                // while SpeechQueue is not empty, and OnSpeechEnded abandons it once the queue
                // empties.
                if (SpeechQueue.Count == 0)
                {
                    // Create request for audio focus:
                    FocusRequest = new AudioFocusRequestClass.Builder(AudioFocus.GainTransientMayDuck)
                                     .SetAudioAttributes(TTSAudioAttributes)
                                     .SetAcceptsDelayedFocusGain(false)
                                     .SetWillPauseWhenDucked(false)
                                     .SetOnAudioFocusChangeListener(this)
                                     .Build();

                    lockResult = AudioManager.RequestAudioFocus(FocusRequest);
                }
                else
                    lockResult = AudioFocusRequest.Granted;
            }
            else
            {
                FocusRequest = null;
                lockResult = AudioFocusRequest.Granted;
            }

            if (lockResult == AudioFocusRequest.Granted)
            {
                if(silenceToPlay > 0 && !speaking)
                    Synthesizer.PlaySilentUtterance(silenceToPlay, QueueMode.Add, SILENCE_UTTERANCE_ID);
                // The utterance id is the text's hash code, and the same hash is queued in
                // SpeechQueue; the end handler only counts dequeues, so two equal texts are still
                // tracked as separate entries.
                var res = Synthesizer.Speak(text, QueueMode.Add, _TTSSpeakParams, text.GetHashCode().ToString());
                SpeechQueue.Enqueue((text.GetHashCode()));

                // A failed Speak is treated as a broken engine: pending entries and focus are
                // dropped and a new TextToSpeech is built, which reaches Ready again only through
                // OnInit.
                if (res != OperationResult.Success)
                {
                    SpeechQueue.Clear();         // Failure - clear speech queue
                    if (FocusRequest != null)
                    {
                        AudioManager.AbandonAudioFocusRequest(FocusRequest);
                        FocusRequest = null;
                    }

                    ReleaseSynthesizer();
                    Synthesizer = new TextToSpeech(_Context, this);
                    return;
                }
            }
        }

        /// <summary>
        /// Play beeper "Tonebleep"
        /// </summary>
        /// <param name="signals"> A count of beeps</param>
        public void Beep(int signals)
        {
            if (Beeper != null)
            {
                // A static track has to be stopped before its loop points can be set again and it
                // can replay from the start.
                if (Beeper.PlayState == PlayState.Playing || Beeper.PlayState == PlayState.Paused)
                    Beeper.Stop();

                if (!Mute())
                {
                    if (DefaultUsageKind != SecondaryUsageKind)
                    {
                        AudioUsageKind usageKind = BluetoothA2DPConnected && !AudioManager.IsMusicActive ? SecondaryUsageKind : DefaultUsageKind;
                        
                        if (usageKind != BeeperAudioAttributes.Usage)
                            SetBeeperAudioAttributes(usageKind);
                        
                        if(usageKind == SecondaryUsageKind)
                            UpdateSecondaryChannelVolume(usageKind);
                        else
                            RestoreSecondaryChannelVolume();
                    }

                    // Loop points are in frames; a mono 16-bit track has one frame per two bytes,
                    // so the whole clip from 0 to BufferSizeInFrames is repeated.
                    int sampleFrames = Beeper.BufferSizeInFrames;

                    // The loop count is the number of extra repetitions, so signals beeps need
                    // signals − 1 loops; zero or negative signals still play the clip once here.
                    if (signals > 1)
                        Beeper.SetLoopPoints(0, sampleFrames, signals - 1);
                    else
                        Beeper.SetLoopPoints(0, sampleFrames, 0);

                    Beeper.Play();
                }
            }
        }

        /// <summary>
        /// Play beeper "Tonebleep"
        /// </summary>
        /// <param name="signals"> A count of beeps </param>
        /// <param name="interval"> Minimum interval between beeps (in seconds)</param>
        public void Beep(int signals, int interval)
        {
            if (Beeper != null)
            {
                if (Beeper.PlayState == PlayState.Playing || Beeper.PlayState == PlayState.Paused)
                    Beeper.Stop();

                var now = DateTime.Now;
                bool diffSignal = signals != _LastBeepSignals;
                // A beep sounds when the count differs from the last one, or when at least
                // interval seconds have passed since the last beep; a count of zero never sounds.
                if (!Mute() && BeeperEnabled && signals != 0 && (diffSignal || now.Subtract(_LastBeepTime).TotalSeconds >= interval))
                {
                    if (DefaultUsageKind != SecondaryUsageKind)
                    {
                        AudioUsageKind usageKind = BluetoothA2DPConnected && !AudioManager.IsMusicActive ? SecondaryUsageKind : DefaultUsageKind;

                        if (usageKind != BeeperAudioAttributes.Usage)
                            SetBeeperAudioAttributes(usageKind);

                        if (usageKind == SecondaryUsageKind)
                            UpdateSecondaryChannelVolume(usageKind);
                        else
                            RestoreSecondaryChannelVolume();
                    }

                    // Time and count are recorded even if playback is skipped below, so a repeat
                    // during speech still restarts the interval.
                    _LastBeepTime = now;
                    _LastBeepSignals = signals;
                    // A repeated count is not played over ongoing speech; only a changed count
                    // interrupts it.
                    if (diffSignal || Synthesizer == null || !Synthesizer.IsSpeaking)
                    {
                        int sampleFrames = Beeper.BufferSizeInFrames;

                        if (signals > 1)
                            Beeper.SetLoopPoints(0, sampleFrames, signals - 1);
                        else
                            Beeper.SetLoopPoints(0, sampleFrames, 0);

                        Beeper.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Play sound
        /// </summary>
        /// <param name="sound">sound name</param>
        public async Task Play(string sound)
        {
            if (_AlertSounds != null && !string.IsNullOrEmpty(sound))
            {
                if (DefaultUsageKind != SecondaryUsageKind)
                {
                    AudioUsageKind usageKind = BluetoothA2DPConnected && !AudioManager.IsMusicActive ? SecondaryUsageKind : DefaultUsageKind;

                    // Playing tracks are stopped before the tracks are rebuilt for the new
                    // channel, since the rebuild releases the old ones.
                    if (usageKind != EffectsAudioAttributes.Usage)
                    {
                        foreach (var playingTrack in _AlertSounds.Values)
                        {
                            if (playingTrack.PlayState == PlayState.Playing || playingTrack.PlayState == PlayState.Paused)
                                playingTrack.Stop();
                        }
                        await SetEffectsAudioAttributes(usageKind);
                    }

                    if (usageKind == SecondaryUsageKind)
                        UpdateSecondaryChannelVolume(usageKind);
                    else
                        RestoreSecondaryChannelVolume();
                }

                if(!_AlertSounds.TryGetValue(sound, out AudioTrack track))
                {
                    track = await Task.Run(() => CreateAudioTrack(sound, EffectsAudioAttributes));
                    if (track != null)
                        _AlertSounds[sound] = track;
                }

                if (!Mute() && track != null && track.State == AudioTrackState.Initialized)
                {
                    // A static track is stopped first so Play restarts it from the beginning.
                    if (track.PlayState == PlayState.Playing || track.PlayState == PlayState.Paused)
                        track.Stop();

                    track.Play();
                }
            }
        }
    }

}
