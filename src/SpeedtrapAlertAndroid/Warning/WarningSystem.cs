using System.ComponentModel;
using Android.Content;
using Android.Graphics;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Detection;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.Audio;
using SpeedtrapAlertAndroid.Graphics;
using SpeedtrapAlertAndroid.International;
using SpeedtrapAlertAndroid.Settings;
using SpeedtrapAlertAndroid.UIHelpers;

namespace SpeedtrapAlertAndroid.Warning
{
    /// <summary>
    /// Turns what DetectionSystem finds at each fix into the driver's warnings: one SpeedtrapWarning
    /// per speedtrap ahead, with its overspeed and average speed levels, the voice, sound and beeper,
    /// the popup, the vote window after a passed speedtrap, and the events the screens and the map
    /// show. The work runs on the thread that created the system (the UI thread).
    /// </summary>
    public partial class WarningSystem : INotifyPropertyChanged
    {
        /// <summary>
        /// In time-to-camera mode the first warning is given this many seconds before the speedtrap.
        /// </summary>
        public const double TIME_TO_CAMERA = 20;
        /// <summary>
        /// Seconds between two spoken overspeed alerts of a warning, and between two excess sounds
        /// of the road limit in aggressive control.
        /// </summary>
        public const double OVERSPEED_ALERT_INTERVAL = 10;

        protected Context _Context;
        protected AppSettings _Settings;
        protected AudioSystem _AudioSystem;
        protected GraphicSystem _GraphicSystem;
        protected AlertsManager _AlertsManager;
        protected IAverageSpeedCounter _AverageSpeedCounter;
        protected SynchronizationContext _UIContext = SynchronizationContext.Current;
        protected Dictionary<Speedtrap, SpeedtrapWarning> _Warnings = new Dictionary<Speedtrap, SpeedtrapWarning>();
        protected VoteWindow _VoteWindow;
        protected AleLocation _Location;
        protected MapVisualizationEventArgs _MapVisualization = new MapVisualizationEventArgs();
        protected DateTime _NextExcessSoundTime = DateTime.MinValue;
        protected bool _MegacityMode;
        protected bool _TimeToCameraMode;
        protected bool _SignalLost;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// The warnings to show at each fix, the list empty when there are none.
        /// </summary>
        public event EventHandler<VisualizationEventArgs> Visualization;
        /// <summary>
        /// The speedtrap of the primary warning for the radio waves on the map; null stops them.
        /// </summary>
        public event EventHandler<MapVisualizationEventArgs> MapVisualization;
        /// <summary>
        /// The road of a running average speed section; a null Path removes it.
        /// </summary>
        public event EventHandler<GeometryVisualizationEventArgs> GeometryVisualization;
        /// <summary>
        /// The driver liked or disliked a passed speedtrap in the vote window.
        /// </summary>
        public event EventHandler<SpeedtrapVotingEventArgs> Voting;

        public DetectionSystem DetectionSystem { get; }
        public IRegionSystem RegionSystem { get; }
        public Tolerance Tolerance { get; } = new Tolerance();
        public AvgSpeedSectionProcessing SectionsMode { get; set; }
        public bool SectionBeeper { get; set; }
        /// <summary>
        /// A running section ends at a section camera with another speed limit.
        /// </summary>
        public bool SectionOnlyLegalSpeed { get; set; }
        /// <summary>
        /// Seconds between beeps.
        /// </summary>
        public int BeeperInterval { get; set; }
        public bool ProgressiveBeeper { get; set; }
        public bool BeeperAutoInterval { get; set; }
        /// <summary>
        /// While the HUD shows the warnings, no popup is shown.
        /// </summary>
        public bool HUDIsActive { get; set; }
        /// <summary>
        /// The warnings shown, in their order; "Indication" is raised when the levels below change.
        /// </summary>
        public IList<SpeedtrapWarning> Indication { get; protected set; } = new List<SpeedtrapWarning>();
        /// <summary>
        /// The speed against the road's limit.
        /// </summary>
        public AlertLevel SpeedLimitAlert { get; protected set; }
        /// <summary>
        /// The highest of the speedtraps' overspeed levels and the road's.
        /// </summary>
        public AlertLevel GenericSpeedAlert { get; protected set; }
        public AlertLevel AvgSpeedAlert { get; protected set; }
        /// <summary>
        /// The speed in the region's units above which the driver is speeding, -1 when no limit is
        /// known.
        /// </summary>
        public double UnsafeSpeed { get; protected set; } = -1;
        /// <summary>
        /// An average speed section runs: the gauges show the average first.
        /// </summary>
        public bool DisplayAverageSpeed { get; protected set; }

        public WarningSystem(Context context, AppSettings settings, IRegionSystem regionSystem, AudioSystem audioSystem, GraphicSystem graphicSystem,
            AlertsManager alertsManager, DetectionSystem detectionSystem, IAverageSpeedCounter averageSpeedCounter)
        {
            _Context = context;
            _Settings = settings;
            _AudioSystem = audioSystem;
            _GraphicSystem = graphicSystem;
            _AlertsManager = alertsManager;
            _AverageSpeedCounter = averageSpeedCounter;
            RegionSystem = regionSystem;
            DetectionSystem = detectionSystem;

            Tolerance.Margin1AsSpeed = settings.ToleranceMargin1Speed;
            Tolerance.Margin1AsPercent = settings.ToleranceMargin1Percent;
            Tolerance.Margin2AsPercent = settings.ToleranceMargin2Percent;
            Tolerance.Margin2Threshold = settings.ToleranceMargin2Threshold;
            Tolerance.AppliesTo = (Tolerance.Usage)settings.ToleranceUsage;
            SectionsMode = (AvgSpeedSectionProcessing)settings.AvgSpeedMode;
            SectionBeeper = settings.AvgSpeedBeeper;
            SectionOnlyLegalSpeed = settings.AvgSpeedOnlyLegalSpeed;
            BeeperInterval = settings.BeeperInterval;
            ProgressiveBeeper = settings.BeeperProgressive;
            BeeperAutoInterval = settings.BeeperAutoInterval;
            _MegacityMode = settings.UseMegacityMode;
            _TimeToCameraMode = settings.UseTimeToCamera;

            detectionSystem.SpeedtrapsDetected += OnSpeedtrapsDetected;
        }

        #region Public parts
        /// <summary>
        /// With megacity mode off, speedtraps that do not control the speed (bus lanes, parking,
        /// stop lines...) give no warning.
        /// </summary>
        public void SetMegacityMode(bool on) => _MegacityMode = on;

        /// <summary>
        /// In time-to-camera mode the first warning waits until the speedtrap is TIME_TO_CAMERA
        /// seconds away, and the popup shows the time left.
        /// </summary>
        public void SeTimeToCameraMode(bool on) => _TimeToCameraMode = on;

        /// <summary>
        /// Ends the running average speed sections without a verdict and goes on in the new mode.
        /// </summary>
        public void StopAverageSpeedControl(AvgSpeedSectionProcessing newMode)
        {
            RunOnUIThread(() =>
            {
                foreach (var w in RunningSections())
                {
                    StopSection(w);
                    _Warnings.Remove(w.Speedtrap);
                }
                SectionsMode = newMode;
            });
        }

        public void ForceSectionPathUpdate()
        {
            RunOnUIThread(() =>
            {
                foreach (var w in RunningSections())
                    RaiseGeometryVisualization(w.Section.Id, w.Section.Path, w.Speedtrap);
            });
        }

        /// <summary>
        /// No fix for a while: the driver hears it, and the warnings are hidden until the next fix.
        /// </summary>
        public void OnSignalLost()
        {
            RunOnUIThread(() =>
            {
                if (!_SignalLost)
                {
                    _SignalLost = true;
                    Speak(null, Text(MultilanguageTexts.NoGPSSignal));
                }
                Show(new List<SpeedtrapWarning>(), -1, AlertLevel.Zero, -1);
            });
        }

        /// <summary>
        /// The location provider was turned off: every warning, section and window ends.
        /// </summary>
        public void Shutdown()
        {
            RunOnUIThread(() =>
            {
                foreach (var w in RunningSections())
                    StopSection(w);
                _Warnings.Clear();
                if (_VoteWindow != null)
                {
                    _VoteWindow.Voting -= OnVoting;
                    _VoteWindow = _VoteWindow.RemoveWindow();
                }
                Show(new List<SpeedtrapWarning>(), -1, AlertLevel.Zero, -1);
            });
        }

        /// <summary>
        /// Handler of DetectionSystem.SpeedtrapsDetected.
        /// </summary>
        public void OnSpeedtrapsDetected(object sender, DetectionEventArgs e) => RunOnUIThread(() => Update(e));
        #endregion

        #region Warnings
        protected void Update(DetectionEventArgs e)
        {
            var location = _Location = e.Location;
            var units = RegionSystem.Units;
            DateTime now = location.Timestamp;
            double speed = Alert.FromMetricSpeed(location.KalmanSpeed, units);

            if (_SignalLost)
            {
                _SignalLost = false;
                Speak(null, Text(MultilanguageTexts.GPSSignalDetected));
            }

            // A warning lives from its detection until the fix after its speedtrap was passed, or
            // to the end of the average speed section it started.
            foreach (var w in _Warnings.Values.Where(w => w.JustPassed && w.Section == null).ToList())
                _Warnings.Remove(w.Speedtrap);
            foreach (var w in _Warnings.Values)
            {
                w.JustDetected = false;
                w.JustPassed = false;
                w.IsAhead = false;
            }

            foreach (var s in e.Speedtraps)
            {
                if (!_Warnings.TryGetValue(s, out var w))
                    _Warnings[s] = w = NewWarning(s, e.DetectedFromSecondDir.Contains(s), now);
                w.IsAhead = true;
                w.IsVeryClose = s.Distance <= Alert.ContWarningDistanceMetric(s.Alert, units);
                w.OverspeedAlert = Overspeed(w, speed, units);
            }
            foreach (var s in e.Passed)
            {
                if (_Warnings.TryGetValue(s, out var w))
                    Passed(w, location);
            }
            foreach (var w in _Warnings.Values.Where(w => !w.IsAhead && !w.JustPassed && w.Section == null).ToList())
                _Warnings.Remove(w.Speedtrap);
            foreach (var w in RunningSections())
                UpdateSection(w, location, speed, units);

            double wayLimit = e.WaySpeedLimit > 0 && !double.IsInfinity(e.WaySpeedLimit) ? Alert.FromMetricSpeed(e.WaySpeedLimit, units) : 0;
            double wayUnsafe = wayLimit > 0 ? wayLimit + Tolerance.GetValue(wayLimit, Tolerance.Usage.OnlyRoadLimits, units) : -1;
            var wayAlert = _Settings.MaxSpeedExcessControl && wayLimit > 0 && speed > wayUnsafe ? AlertLevel.High : AlertLevel.Zero;
            if (wayAlert != AlertLevel.Zero && (SpeedLimitAlert == AlertLevel.Zero || (_Settings.MaxSpeedExcessAggressiveControl && now >= _NextExcessSoundTime)))
            {
                Play(_Settings.MaxSpeedExcessSound);
                _NextExcessSoundTime = now.AddSeconds(OVERSPEED_ALERT_INTERVAL);
            }

            // A passed speedtrap is shown no more, a left section only with its verdict.
            var warnings = _Warnings.Values.Where(w => !w.Hidden && (!w.JustPassed || w.Section != null || w.AverageSpeedAlert != AlertLevel.Zero)).ToList();
            warnings.Sort();
            int primary = -1;
            for (int i = 0; i < warnings.Count; i++)
            {
                if (primary < 0 || warnings[i].Priority(now) > warnings[primary].Priority(now))
                    primary = i;
            }

            foreach (var w in warnings.Where(w => !w.NoWarning))
                Voice(w, location, speed);
            Beep(warnings, location);

            double unsafeSpeed = wayUnsafe;
            if (primary >= 0 && warnings[primary].SpeedLimit > 0)
            {
                var p = warnings[primary];
                unsafeSpeed = p.SpeedLimit + Tolerance.GetValue(p.SpeedLimit, p.Section != null ? Tolerance.Usage.AvgSpeedCheck : Tolerance.Usage.Radars, units);
            }
            Show(warnings, primary, wayAlert, unsafeSpeed);
        }

        protected SpeedtrapWarning NewWarning(Speedtrap speedtrap, bool fromSecondDir, DateTime now)
        {
            return new SpeedtrapWarning
            {
                Id = speedtrap.Id ?? $"{speedtrap.Latitude:F6},{speedtrap.Longitude:F6}",
                Speedtrap = speedtrap,
                DetectedAt = speedtrap.Distance,
                JustDetected = true,
                DetectedFromSecondDir = fromSecondDir,
                DetectionTime = now,
                SpeedLimit = speedtrap.SpeedLimit,
                NoWarning = !_MegacityMode && !AlertsManager.ViolationSpeedOrUnknown(speedtrap),
                VoiceWarningRequired = !Alert.IsSilent(speedtrap.Alert),
                SoundWarningRequired = speedtrap.Alert == null || speedtrap.Alert.FirstWarningSound != Alert.SOUND_NONE,
            };
        }

        /// <summary>
        /// Speeding at a speedtrap that controls the speed: over its limit by more than the
        /// tolerance, High once within its continuous warning distance.
        /// </summary>
        protected AlertLevel Overspeed(SpeedtrapWarning w, double speed, UnitsType units)
        {
            if (w.SpeedLimit <= 0 || !AlertsManager.ViolationSpeedOrUnknown(w.Speedtrap) ||
                speed <= w.SpeedLimit + Tolerance.GetValue(w.SpeedLimit, Tolerance.Usage.Radars, units))
                return AlertLevel.Zero;
            return w.IsVeryClose ? AlertLevel.High : AlertLevel.Medium;
        }

        /// <summary>
        /// A passed section start begins the average speed control of its section; a passed
        /// finish (or, with SectionOnlyLegalSpeed, a section camera with another limit) ends the
        /// running one. Other passed speedtraps that take feedback ask for the driver's vote.
        /// </summary>
        protected void Passed(SpeedtrapWarning w, AleLocation location)
        {
            w.JustPassed = true;
            w.OverspeedAlert = AlertLevel.Zero;
            var s = w.Speedtrap;
            bool finish = IsSectionFinish(s);
            foreach (var r in RunningSections())
            {
                if (s.IsSectionCameraStart || finish || (SectionOnlyLegalSpeed && s.IsSectionCamera && s.SpeedLimit != r.SpeedLimit))
                    EndSection(r);
            }

            if (s.IsSectionCameraStart && !finish)
                StartSection(w, location);
            else if (!w.Hidden && s.AllowFeedbackFromMap)
                ShowVoteWindow(s);
        }

        protected static bool IsSectionFinish(Speedtrap s) =>
            s.SpeedtrapType == (int)POITypeCode.SectionFinish || s.SpeedtrapType == (int)POITypeCode.SectionVirtualFinish ||
            s.SpeedtrapType == (int)POITypeCode.SectionSpeedFinish || ((s.ExtraInfo?.Flags ?? 0) & (uint)SpeedtrapFlags.AvgControlEnd) != 0;

        protected IList<SpeedtrapWarning> RunningSections() => _Warnings.Values.Where(w => w.Section != null).ToList();
        #endregion

        #region Average speed sections
        /// <summary>
        /// ResetAverage restarts the trip's average; ControlAverage measures the section's own
        /// average over its length, or over the road to the next section camera.
        /// </summary>
        protected void StartSection(SpeedtrapWarning w, AleLocation location)
        {
            if (SectionsMode == AvgSpeedSectionProcessing.ResetAverage)
                _AverageSpeedCounter.ResetGlobalAverageSpeed(location);
            if (SectionsMode != AvgSpeedSectionProcessing.ControlAverage)
                return;

            var path = DetectionSystem.BuildFullSectionRoute(w.Speedtrap, out _);
            double length = w.Speedtrap.SectionLength;
            if (length <= 0 && path != null)
            {
                for (int i = 1; i < path.Count; i++)
                    length += path[i - 1].DistanceTo(path[i]);
            }
            w.Section = _AverageSpeedCounter.StartAverageSpeedSection(w.Id, location, length);
            w.Section.Path = path;
            _AverageSpeedCounter.DisplaySectionFirst(w.Id);
            if (path != null)
                RaiseGeometryVisualization(w.Id, path, w.Speedtrap);
        }

        protected void UpdateSection(SpeedtrapWarning w, AleLocation location, double speed, UnitsType units)
        {
            var section = w.Section;
            w.SectionFinish ??= _Warnings.Values.FirstOrDefault(f => f.IsAhead && IsSectionFinish(f.Speedtrap));
            if (w.SectionFinish != null)
                w.DistanceLeft = w.SectionFinish.Speedtrap.Distance;
            else if (section.TotalDistance > 0)
            {
                w.DistanceLeft = section.TotalDistance - section.DistanceCovered;
                if (w.DistanceLeft <= 0)
                {
                    EndSection(w);
                    return;
                }
            }
            else
                w.DistanceLeft = double.PositiveInfinity;

            if (w.SpeedLimit <= 0)
                return;
            double safeSpeed = section.SafeSpeed(Alert.ToMetricSpeed(w.SpeedLimit, units), location.Timestamp);
            w.SafeSpeed = double.IsNegativeInfinity(safeSpeed) ? double.PositiveInfinity : Alert.FromMetricSpeed(safeSpeed, units);
            w.AverageSpeedAlert = AverageAboveLimit(w, units) ? AlertLevel.High : speed > w.SafeSpeed ? AlertLevel.Medium : AlertLevel.Zero;
        }

        protected bool AverageAboveLimit(SpeedtrapWarning w, UnitsType units) => w.SpeedLimit > 0 &&
            Alert.FromMetricSpeed(w.Section.AverageSpeed, units) > w.SpeedLimit + Tolerance.GetValue(w.SpeedLimit, Tolerance.Usage.AvgSpeedCheck, units);

        /// <summary>
        /// The section is left: the driver hears whether the average stayed within the limit, and
        /// the warning shows the verdict until the next fix.
        /// </summary>
        protected void EndSection(SpeedtrapWarning w)
        {
            bool above = AverageAboveLimit(w, RegionSystem.Units);
            w.AverageSpeedAlert = above ? AlertLevel.High : AlertLevel.Zero;
            StopSection(w);
            w.JustPassed = true;
            if (!w.NoWarning)
                Speak(null, Text(above ? MultilanguageTexts.AverageIsAboveLimit : MultilanguageTexts.EndOfControlZone));
        }

        protected void StopSection(SpeedtrapWarning w)
        {
            _AverageSpeedCounter.StopAverageSpeedSection(w.Section.Id);
            if (w.Section.Path != null)
                RaiseGeometryVisualization(w.Section.Id, null, w.Speedtrap);
            w.Section = null;
            w.SectionFinish = null;
        }
        #endregion

        #region Audio
        /// <summary>
        /// The first warning at detection (in time-to-camera mode once the speedtrap is near in
        /// time, and with a relative speed only above it), the continuous one within its distance,
        /// and a spoken overspeed alert while speeding.
        /// </summary>
        protected void Voice(SpeedtrapWarning w, AleLocation location, double speed)
        {
            if (!w.IsAhead)
                return;
            var alert = w.Speedtrap.Alert;
            if (w.VoiceWarningDone == 0)
            {
                bool relativeSpeed = alert == null || double.IsInfinity(alert.FirstWarningRelativeSpeed) || w.SpeedLimit <= 0 ||
                    speed > w.SpeedLimit + alert.FirstWarningRelativeSpeed;
                if (relativeSpeed && (!_TimeToCameraMode || w.TimeLeftToDisplay(location.KalmanSpeed) <= TIME_TO_CAMERA))
                {
                    w.VoiceWarningDone = 1;
                    Speak(w.SoundWarningRequired ? alert?.FirstWarningSound : null,
                        w.VoiceWarningRequired ? VoiceText(w, alert?.VoiceAlert ?? VoiceAlertType.AllDistanceLast) : null);
                }
            }
            else if (w.VoiceWarningDone == 1 && w.IsVeryClose && Alert.ContWarningDistanceMetric(alert, RegionSystem.Units) > 0)
            {
                w.VoiceWarningDone = 2;
                if (alert != null && alert.ContWarningVocal)
                    Speak(alert.ContWarningSound, VoiceText(w, VoiceAlertType.NameAndDistance));
                else
                    Play(alert?.ContWarningSound);
            }

            if (w.OverspeedAlert != AlertLevel.Zero && location.Timestamp >= w.NextSpeedingAlertTime)
            {
                w.NextSpeedingAlertTime = location.Timestamp.AddSeconds(OVERSPEED_ALERT_INTERVAL);
                Speak(null, Text(MultilanguageTexts.MovingTooFast));
            }
        }

        /// <summary>
        /// "Speed camera, speed limit 60, distance 500 m": the parts the alert's VoiceAlertType
        /// names, then rear facing and the description when it is to be spoken.
        /// </summary>
        protected string VoiceText(SpeedtrapWarning w, VoiceAlertType type)
        {
            var s = w.Speedtrap;
            var units = RegionSystem.Units;
            string name = _AlertsManager.SpeedtrapName(s);
            string limit = w.SpeedLimit > 0 ? $"{Text(MultilanguageTexts.SpeedLimitShort)} {w.SpeedLimit:F0}" : null;
            string distance = $"{Text(MultilanguageTexts.InDistance)} {Alert.FormatDistance(Alert.StickDistanceToMarkerMetric(w.DistanceToDisplay, units, false), units, true, false)}";
            string[] parts = type switch
            {
                VoiceAlertType.OnlyName => [name],
                VoiceAlertType.NameAndLimit => [name, limit],
                VoiceAlertType.NameAndDistance => [name, distance],
                VoiceAlertType.LimitAndDistance => [limit, distance],
                VoiceAlertType.AllDistanceLast => [name, limit, distance],
                VoiceAlertType.AllLimitLast => [name, distance, limit],
                _ => [],
            };
            string text = string.Join(", ", parts.Where(p => !string.IsNullOrEmpty(p)));
            if (s.RearFacing)
                text += MultilanguageText.Translate(MultilanguageTexts.RearFacing, _AudioSystem.Language, ", ");
            if (!string.IsNullOrEmpty(s.Description) && (s.SpeakDescription == 2 || s.SpeakDescription == 4))
                text += ", " + s.Description;
            return text;
        }

        /// <summary>
        /// The beeper of the warning that asks for most signals: within the alert's beeper
        /// distance above its beeper speed (more signals nearer with the progressive beeper, a
        /// shorter interval nearer in time with the auto interval); in a running section, while
        /// the average is at risk, if the section beeper is on.
        /// </summary>
        protected void Beep(IList<SpeedtrapWarning> warnings, AleLocation location)
        {
            foreach (var w in warnings)
            {
                var alert = w.Speedtrap.Alert;
                double distance = w.DistanceToDisplay;
                if (w.NoWarning)
                    w.Beeper = 0;
                else if (w.Section != null)
                    w.Beeper = SectionBeeper && w.AverageSpeedAlert != AlertLevel.Zero ? (int)w.AverageSpeedAlert : 0;
                else if (!w.IsAhead || alert == null || alert.BeeperDistance <= 0 || distance > alert.BeeperDistance || location.KalmanSpeed < alert.BeeperSpeedMetric)
                    w.Beeper = 0;
                else
                    w.Beeper = ProgressiveBeeper ? 3 - (int)(2.999 * distance / alert.BeeperDistance) : 1;
                w.BeeperInterval = BeeperAutoInterval ? Math.Clamp((int)(w.TimeLeftToDisplay(location.KalmanSpeed) / 10), 2, BeeperInterval) : BeeperInterval;
            }

            var beeping = warnings.Where(w => w.Beeper > 0).MaxBy(w => w.Beeper);
            if (beeping != null)
                _AudioSystem.Beep(beeping.Beeper, beeping.BeeperInterval);
        }

        protected string Text(int phraseId) => MultilanguageText.Translate(phraseId, _AudioSystem.Language);

        protected void Speak(string sound, string text)
        {
            if (sound == Alert.SOUND_NONE)
                sound = null;
            if (!string.IsNullOrEmpty(sound) || !string.IsNullOrEmpty(text))
                _ = _AudioSystem.Speak(sound, text);
        }

        protected void Play(string sound)
        {
            if (!string.IsNullOrEmpty(sound) && sound != Alert.SOUND_NONE)
                _ = _AudioSystem.Play(sound);
        }
        #endregion

        #region Visualization
        /// <summary>
        /// Publishes the warnings of a fix: levels, the screens' list, the map's radio waves and
        /// the popup.
        /// </summary>
        protected void Show(IList<SpeedtrapWarning> warnings, int primary, AlertLevel wayAlert, double unsafeSpeed)
        {
            var generic = warnings.Select(w => w.OverspeedAlert).Append(wayAlert).Max();
            var average = warnings.Select(w => w.AverageSpeedAlert).DefaultIfEmpty(AlertLevel.Zero).Max();
            bool displayAverage = warnings.Any(w => w.Section != null);
            bool changed = wayAlert != SpeedLimitAlert || generic != GenericSpeedAlert || average != AvgSpeedAlert ||
                unsafeSpeed != UnsafeSpeed || displayAverage != DisplayAverageSpeed;
            Indication = warnings;
            SpeedLimitAlert = wayAlert;
            GenericSpeedAlert = generic;
            AvgSpeedAlert = average;
            UnsafeSpeed = unsafeSpeed;
            DisplayAverageSpeed = displayAverage;
            if (changed)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Indication)));

            Visualization?.Invoke(this, new VisualizationEventArgs { Warnings = warnings, Primary = primary });

            var p = primary >= 0 ? warnings[primary] : null;
            var waves = p != null && ((p.Speedtrap.ExtraInfo?.Flags ?? 0) & (uint)SpeedtrapFlags.NoRadioEmission) == 0 ? p.Speedtrap : null;
            bool alertMode = p != null && (p.OverspeedAlert != AlertLevel.Zero || p.AverageSpeedAlert != AlertLevel.Zero);
            if (waves != _MapVisualization.Speedtrap || alertMode != _MapVisualization.AlertMode)
            {
                _MapVisualization = new MapVisualizationEventArgs { Speedtrap = waves, AlertMode = alertMode };
                MapVisualization?.Invoke(this, _MapVisualization);
            }

            UpdatePopup(warnings, primary);
            UpdateNotification(warnings, primary);
        }

        /// <summary>
        /// Shows the primary warning in the popup window, or removes the popup when there is none.
        /// </summary>
        partial void UpdatePopup(IList<SpeedtrapWarning> warnings, int primary);

        /// <summary>
        /// Shows the primary warning also in the notification area while the setting is on, or
        /// removes its notification when there is none.
        /// </summary>
        partial void UpdateNotification(IList<SpeedtrapWarning> warnings, int primary);

        protected void RaiseGeometryVisualization(string id, IList<CartesianValue> path, Speedtrap speedtrap)
        {
            GeometryVisualization?.Invoke(this, new GeometryVisualizationEventArgs { Id = id, Path = path, StrokeColor = AlertColor(speedtrap) });
        }

        protected uint AlertColor(Speedtrap speedtrap) => speedtrap.Alert?.ColorArgb ?? _GraphicSystem.DefaultColor;

        protected Bitmap Pictogram(Speedtrap speedtrap)
        {
            int icon = speedtrap.Alert?.IconIndex ??
                (_AlertsManager.POITypes.TryGetValue(speedtrap.SpeedtrapType, out var type) ? type.IconIndex : _GraphicSystem.DefaultIcon);
            return _GraphicSystem.SpeedtrapPictograms?.GetValueOrDefault(icon);
        }

        protected void ShowVoteWindow(Speedtrap speedtrap)
        {
            if (_VoteWindow == null)
            {
                _VoteWindow = VoteWindow.Create(Resource.Layout.window_vote, _Context, speedtrap, Pictogram(speedtrap));
                if (_VoteWindow != null)
                    _VoteWindow.Voting += OnVoting;
            }
            else
            {
                _VoteWindow.Icon = Pictogram(speedtrap);
                _ = _VoteWindow.SetSpeedtrap(speedtrap);
            }
        }

        /// <summary>
        /// Any answer, or none in time, closes the vote window; a like or dislike is passed on.
        /// </summary>
        protected void OnVoting(object sender, SpeedtrapVotingEventArgs e)
        {
            RunOnUIThread(() =>
            {
                if (_VoteWindow != null && _VoteWindow == sender)
                {
                    _VoteWindow.Voting -= OnVoting;
                    _VoteWindow = _VoteWindow.RemoveWindow();
                }
                if (e.EventType == SpeedtrapVotingEvent.Like || e.EventType == SpeedtrapVotingEvent.Dislike)
                    Voting?.Invoke(this, e);
            });
        }

        protected void RunOnUIThread(Action action)
        {
            if (_UIContext != null && SynchronizationContext.Current != _UIContext)
                _UIContext.Post(_ => action(), null);
            else
                action();
        }
        #endregion
    }
}
