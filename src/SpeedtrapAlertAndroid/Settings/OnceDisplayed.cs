/*
 * Items tracked as displayed once; Nothing is the zero value.
 */
namespace SpeedtrapAlertAndroid.Settings
{
    public enum OnceDisplayed
    {
        Nothing = 0,
        TrialExpiration = 1,
        RateUsFiveStars = 2
    }
}
