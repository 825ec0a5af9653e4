/*
 * Android-specific region settings: keeps a copy of the device Configuration to detect locale
 * changes, and formats byte counts using a comma-separated list of unit labels.
 */
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Runtime;
using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid
{
    public class RegionSystem : RegionSystemBase
    {
        protected string[] _SizeUnits;
        /// <summary>
        /// Owned instance; the CurrentConfig setter copies into it with SetTo instead of replacing
        /// it.
        /// </summary>
        protected Configuration _CurrentConfig = new Configuration();

        public Configuration CurrentConfig { get => _CurrentConfig; set => _CurrentConfig.SetTo(value); }

        public bool LocaleChanged(Configuration newConfig)
        {
            // Diff returns a bitmask of the configuration fields that differ; only the Locale bit
            // is tested.
            return (CurrentConfig.Diff(newConfig) & ConfigChanges.Locale) != 0;
        }

        public string SizeUnits
        {
            get
            {
                if (_SizeUnits == null) return null;
                return string.Join(",", _SizeUnits);
            }
            set
            {
                // Splits on commas. Index 0 labels bytes, 1 kilobytes, 2 megabytes and 3 the
                // largest range. SizeUnits must be set before FormatSize is called.
                _SizeUnits = value.Split(',');
            }
        }

        /// <summary>
        /// Picks a range by comparing against the thresholds below. A missing unit label leaves the
        /// number bare. For example, 5,000,000 is 4.768 after dividing by 1048576, so it is
        /// formatted as "4.77" followed by unit 2.
        /// </summary>
        public string FormatSize(long size)
        {
            if (size < 1024)
                return size.ToString() + (_SizeUnits.Length > 0 ? (" " + _SizeUnits[0]) : "");
            if (size < 1048576)
                return (size / 1024f).ToString("F2") + (_SizeUnits.Length > 1 ? (" " + _SizeUnits[1]) : "");
            if (size < 1048576000)
            {
                double t = size / 1048576f;
                // In the megabyte range the precision drops as the value grows: F2 below 10, F1
                // below 100, F0 otherwise.
                if (t < 10)
                    return t.ToString("F2") + (_SizeUnits.Length > 2 ? (" " + _SizeUnits[2]) : "");
                if (t < 100)
                    return t.ToString("F1") + (_SizeUnits.Length > 2 ? (" " + _SizeUnits[2]) : "");

                return t.ToString("F0") + (_SizeUnits.Length > 2 ? (" " + _SizeUnits[2]) : "");
            }
            // Values from 1048576000 upward are divided by that same threshold and shown with no
            // decimals.
            return (size / 1048576000f).ToString("F0") + (_SizeUnits.Length > 3 ? (" " + _SizeUnits[3]) : "");
        }
    }
}
