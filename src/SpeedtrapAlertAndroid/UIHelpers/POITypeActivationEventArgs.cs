/*
 * Carries a POI type code, the new switch state and the SwitchCompat that changed.
 */
using AndroidX.AppCompat.Widget;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public class POITypeActivationEventArgs
    {
        public int Code { get; set; }

        public bool IsChecked { get; set; }

        public SwitchCompat Toggle { get; set; }
    }
}
