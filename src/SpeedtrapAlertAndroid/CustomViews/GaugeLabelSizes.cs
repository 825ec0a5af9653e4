/*
 * Holds a measured text label's width and height so it can be reused between draws.
 */
namespace SpeedtrapAlertAndroid.CustomViews
{
    public class GaugeLabelSizes
    {
        public float Width { get; set; }
        public float Height { get; set; }
    }
}
