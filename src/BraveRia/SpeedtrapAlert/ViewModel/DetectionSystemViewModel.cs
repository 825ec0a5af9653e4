/*
 * Exposes detection state to views: the counts of total and active speed traps and of active
 * realtime points, the current way's name, and its speed limit as a display string.
 * OnDataContextChange pulls these values from a DetectionSystem according to which event changed.
 * Each setter notifies only when its value actually changes.
 */
using Android.Content;
using Android.Views;
using Android.Widget;

using BraveRia.Mvvm;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class DetectionSystemViewModel: ViewModelBase, IDetectionSystemProperties
    {
        protected int _TotalSpeedtraps;
        protected int _ActiveSpeedtraps;
        protected int _ActiveRealtimes;
        protected double _MaxSpeed;
        protected bool _MaxSpeedDecreased;
        protected string _WayName;

        public int TotalSpeedtraps
        {
            get => _TotalSpeedtraps;
            set
            {
                if (_TotalSpeedtraps != value)
                {
                    _TotalSpeedtraps = value;
                    NotifyPropertyChanged(nameof(TotalSpeedtraps));
                }
            }
        }

        public int ActiveSpeedtraps
        {
            get => _ActiveSpeedtraps;
            set
            {
                if (_ActiveSpeedtraps != value)
                {
                    _ActiveSpeedtraps = value;
                    NotifyPropertyChanged(nameof(ActiveSpeedtraps));
                }
            }
        }

        public int ActiveRealtimes
        {
            get => _ActiveRealtimes;
            set
            {
                if (_ActiveRealtimes != value)
                {
                    _ActiveRealtimes = value;
                    NotifyPropertyChanged(nameof(ActiveRealtimes));
                }
            }
        }

        /// <summary>
        /// Bindings see speed changes through MaxSpeedFormatted, which is computed from this field
        /// on each read. No change is raised under the name MaxSpeed.
        /// </summary>
        public double MaxSpeed
        {
            get => _MaxSpeed;
            set
            {
                if (_MaxSpeed != value)
                {
                    _MaxSpeed = value;
                    NotifyPropertyChanged(nameof(MaxSpeedFormatted));
                }
            }
        }

        public bool MaxSpeedDecreased
        {
            get => _MaxSpeedDecreased;
            set
            {
                if (_MaxSpeedDecreased != value)
                {
                    _MaxSpeedDecreased = value;
                    NotifyPropertyChanged(nameof(MaxSpeedDecreased));
                }
            }
        }

        public string WayName
        {
            get => _WayName;
            set
            {
                if (_WayName != value)
                {
                    _WayName = value;
                    NotifyPropertyChanged(nameof(WayName));
                }
            }
        }

        public string MaxSpeedFormatted
        {
            get => FormatWayMaxSpeed(_MaxSpeed);
        }

        /// <summary>
        /// changedValues is compared for equality with single event codes. Way refreshes the speed
        /// limit and way name, POIList or Zone refresh the three counts, and any other value
        /// changes nothing. A context that is not a DetectionSystem is ignored.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            if (DataContext is Detection.DetectionSystem detSystem)
            {
                if (changedValues == (int)Detection.DetectionSystemEvent.Way)
                {
                    MaxSpeed = detSystem.WayMaxSpeed;
                    WayName = detSystem.WayName;
                }
                else if (changedValues == (int)Detection.DetectionSystemEvent.POIList ||
                         changedValues == (int)Detection.DetectionSystemEvent.Zone)
                {
                    if (detSystem != null)
                    {
                        TotalSpeedtraps = detSystem.TotalSpeedtraps;
                        ActiveSpeedtraps = detSystem.ActiveSpeedtraps;
                        ActiveRealtimes = detSystem.ActiveRealtimes;
                    }
                }
            }
        }

        /// <summary>
        /// Returns null for zero or negative limits, the number rounded to an integer for finite
        /// ones (49.6 gives "50"), and "∞" for positive infinity.
        /// </summary>
        public static string FormatWayMaxSpeed(double maxSpeed)
        {
            if (maxSpeed <= 0)
                return null;

            if (!double.IsPositiveInfinity(maxSpeed))
                return maxSpeed.ToString("F0");

            return "∞";
        }
    }
}
