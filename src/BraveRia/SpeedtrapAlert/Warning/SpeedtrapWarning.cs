/*
 * Holds the alert state for one speed trap near the driver: detection distances, flags for which
 * warnings are still due or done, and the linked average-speed section. It also derives the
 * progress and distance to display. Priority orders warnings by urgency, and CompareTo orders them
 * by position, with section warnings after point warnings.
 */
using System;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Speedtraps;

namespace BraveRia.SpeedtrapAlert.Warning
{
	public class SpeedtrapWarning : IComparable<SpeedtrapWarning>
	{
		public string Id { get; set; }
		public Speedtrap Speedtrap { get; set; }
		public double DistanceLeft { get; set; } = double.NegativeInfinity;
		public double DetectedAt { get; set; } = double.NegativeInfinity;
		public bool IsAhead { get; set; }
		public bool JustDetected { get; set; }
		public bool JustPassed { get; set; }
		public bool IsVeryClose { get; set; }
		public bool NoWarning { get; set; }
		/// <summary>
		/// Visualize additionally requires a popup window type other than None, so a warning can be
		/// neither hidden nor visualized.
		/// </summary>
		public bool Hidden => NoWarning || Speedtrap.SpeedtrapType == 100011 || Speedtrap.SpeedtrapType == 100013;
		public bool NoPopup => Speedtrap.Alert != null && Speedtrap.Alert.PopupWindowType == (int)WarningWindowType.None;
		public bool Visualize => !NoWarning && Speedtrap.SpeedtrapType != 100011 && Speedtrap.SpeedtrapType != 100013 && !NoPopup;
		public bool VoiceWarningRequired { get; set; }
		public int VoiceWarningDone { get; set; }
		public bool SoundWarningRequired { get; set; }
		public bool VisualizationDone { get; set; }
		public bool NoOverspeedSound { get; set; }
		/// <summary>
		/// When a finish warning is linked, the distance at which it was detected replaces the
		/// speed trap's own section length.
		/// </summary>
		public double SectionLength => SectionFinish != null ? SectionFinish.DetectedAt : Speedtrap.SectionLength;
		public bool BehindWithSection => Speedtrap.SectionLength > 0 && (Speedtrap.Distance < 0 || double.IsInfinity(Speedtrap.Distance));
		public AlertLevel OverspeedAlert { get; set; }
		public AlertLevel AverageSpeedAlert { get; set; }
		public int Beeper { get; set; }
		public int BeeperInterval { get; set; }
		public bool DetectedFromSecondDir { get; set; }
		public DateTime DetectionTime { get; set; }
		public double SpeedLimit { get; set; }
		public double SafeSpeed { get; set; }
		public DateTime NextSpeedingAlertTime { get; set; } = DateTime.MinValue;
		public AverageSpeedSection Section { get; set; }
		public SpeedtrapWarning SectionFinish { get; set; }
		public float Progress
		{
			get
			{
				// With a section, this is the remaining fraction. Without one, a positive
				// DistanceLeft gives the covered fraction: 400 left of 1000 gives 0.6. Otherwise
				// it is the current distance over the distance at detection.
				if (Section != null)
					return double.IsInfinity(DistanceLeft) ? 1f : (float)(DistanceLeft / SectionLength);
				if (DistanceLeft > 0)
					return Speedtrap.SectionLength > 0 ? 1f - (float)(DistanceLeft / Speedtrap.SectionLength) : 0f;
				return (float)(Speedtrap.Distance / DetectedAt);
			}
		}
		public double DistanceToDisplay
		{
			get
			{
				if (Section != null)
					return DistanceLeft;
				if (DistanceLeft > 0)
					return DistanceLeft - Speedtrap.SectionLength;
				return Speedtrap.Distance;
			}
		}
		/// <summary>
		/// Distance in metres over speed in km/h gives seconds: 500 m at 90 gives 20.
		/// </summary>
		public double TimeLeftToDisplay(double speed) => DistanceToDisplay / speed * 3.6;
		public long Signature
		{
			get
			{
				// Adds the section id's hash to the warning's own hash and drops the sign. Both
				// hashes are ints, so the long sum cannot overflow.
				long signature = GetHashCode();
				if (Section != null)
					signature += Section.Id.GetHashCode();
				return signature >= 0 ? signature : -signature;
			}
		}
		public bool IsActiveSection(IRadarSourceBase source) => Section != null && (object)Speedtrap.Source == (object)source;
		public float Priority(DateTime now)
		{
			// Starts from the alert's priority rank times 10. A spoken description then adds 30.
			float result = (int)Alert.GetPriority(Speedtrap.Alert) * 10.0f + 1.0f;

			// add points for speaking description
			if (! String.IsNullOrEmpty(Speedtrap.Description) && (Speedtrap.SpeakDescription == 2 || Speedtrap.SpeakDescription == 4))
				result += 30;

			if (SpeedLimit > 0)
			{
				if (Section != null)
				{
					if (OverspeedAlert != 0 || AverageSpeedAlert != 0)
						result += (int)OverspeedAlert + (int)AverageSpeedAlert;
					else
						result -= (float)(now.Subtract(Section.TimeStart).TotalSeconds / 100000000);
				}
				else
					result += 3.0f * (int)OverspeedAlert;
			}

			return result;
		}
		public int CompareTo(SpeedtrapWarning other)
		{
			// Point warnings sort before section warnings. Inside each group the nearer one comes
			// first, by DistanceLeft for sections and by the speed trap's distance otherwise.
			if (Section != null || BehindWithSection)
				return other.Section != null || other.BehindWithSection ? DistanceLeft.CompareTo(other.DistanceLeft) : 1;
			else
				return other.Section != null || other.BehindWithSection ? -1 : Speedtrap.Distance.CompareTo(other.Speedtrap.Distance);
		}
		public override int GetHashCode() => Id.GetHashCode();
	}
}
