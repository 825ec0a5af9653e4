/*
 * Carries a POI type code, the new check state and the CheckBox that changed.
 */
using Android.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypeCheckEventArgs
    {
        public int Code { get; set; }

        public bool IsChecked { get; set; }

        public CheckBox Toggle { get; set; }
    }
}
