/*
 * Pairs a bitmap icon with an integer key and carries no behaviour of its own.
 */
using Android.Graphics;

namespace SpeedtrapAlertAndroid.Graphics
{
    public class IconListItem
    {
        public Bitmap Icon { get; set; }
        public int Key { get; set; }
    }
}
