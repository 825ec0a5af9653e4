/*
 * Floating widget choices; None is 3, so the zero default is Gauge.
 */
namespace SpeedtrapAlertAndroid.UIHelpers
{
    public enum FloatingWidgetType
    {
        Gauge = 0,
        Speed = 1,
        Average = 2,
        None = 3
    }
}
