/*
 * Shows a distance string in a TextView and shrinks the part from the last delimiter onward to 40%
 * size.
 */
using Android.Content;
using Android.Content.Res;
using Android.Text;
using Android.Text.Method;
using Android.Text.Style;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using Android.Widget;
using System;
using _Microsoft.Android.Resource.Designer;
using static Android.Views.ViewGroup;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class DistanceLabel : TextView
    {
        public DistanceLabel(Context context) : base(context) { }

        public DistanceLabel(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public DistanceLabel(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }

        /// <summary>
        /// The span is applied only when the delimiter sits after the first character and before
        /// the last. So "12.5" with '.' shrinks ".5", while "12.", ".5", null or blank strings are
        /// shown as plain text.
        /// </summary>
        public void SetDistance(string distance, char delimiter)
        {
            if (!string.IsNullOrWhiteSpace(distance))
            {
                var i = distance.LastIndexOf(delimiter);
                if (i > 0 && i + 1 < distance.Length)
                {
                    var spannable = new SpannableString(distance);
                    spannable.SetSpan(new RelativeSizeSpan(0.4f), i, distance.Length, 0); // set size
                    TextFormatted = spannable;
                    return;
                }
            }

            Text = distance;
        }
    }
}
