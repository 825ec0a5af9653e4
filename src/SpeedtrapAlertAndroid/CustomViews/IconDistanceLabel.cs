/*
 * Shows an icon next to a distance text in a horizontal LinearLayout, building both child views in
 * code when the view is constructed. XML attributes may set the starting text size and color;
 * otherwise the text is white at the TextView's default size. Setting an icon resizes the text to
 * the bitmap's pixel height, and setting a distance shrinks the part after the last delimiter.
 * Clearing either value hides its child view with Gone so that it takes no space.
 */
using Android.Content;
using Android.Content.Res;
using Android.Graphics;
using Android.Text;
using Android.Text.Style;
using Android.Util;
using Android.Widget;
using System;
using _Microsoft.Android.Resource.Designer;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class IconDistanceLabel : LinearLayout
    {
        #region Fields
        /// <summary>
        /// Divisor for the gap before the text, taken from the starting text size: text of 48 px
        /// gives a 12 px left margin.
        /// </summary>
        protected const int DISTANCE_INDENT = 4;

        protected Bitmap _Bitmap = null;

        protected Color _Color;

        protected ImageView _Icon;

        protected TextView _Distance;
        #endregion

        #region Properties
        /// <summary>
        /// Passing null hides the icon view. A new bitmap is shown, the icon view is made visible
        /// again, and the text size is set to the bitmap's height in pixels. Reassigning the same
        /// bitmap does nothing.
        /// </summary>
        public Bitmap Icon
        {
            get
            {
                return _Bitmap;
            }
            set
            {
                // The child views are created in every constructor, so this check only skips work
                // if the property is used before construction finishes.
                if (_Icon != null)
                {
                    if (value != null)
                    {
                        if (_Bitmap != value)
                        {
                            _Bitmap = value;
                            _Icon.SetImageBitmap(_Bitmap);
                            if (_Icon.Visibility == Android.Views.ViewStates.Gone)
                                _Icon.Visibility = Android.Views.ViewStates.Visible;
                            // The text is scaled to the icon height so both share one line height.
                            // The left margin was fixed at creation and does not follow this new
                            // size.
                            _Distance.SetTextSize(ComplexUnitType.Px, _Bitmap.Height);
                        }
                    }
                    else
                    {
                        _Bitmap = null;
                        _Icon.Visibility = Android.Views.ViewStates.Gone;
                    }
                }
            }
        }

        public Color TextColor
        {
            get
            {
                return _Color;
            }
            set
            {
                if (_Color != value)
                {
                    _Color = value;
                    _Distance.SetTextColor(_Color);
                }
            }
        }

        /// <summary>
        /// Reading returns the TextView's current text. Writing splits the value at the last space,
        /// so "250 m" shows " m" at reduced size.
        /// </summary>
        public string Distance
        {
            get
            {
                return _Distance?.Text;
            }

            set
            {
                SetDistance(value, ' ');
            }
        }
        #endregion

        #region Initialization
        public IconDistanceLabel(Context context)
            : base(context)
        {
            CreateElements(context, null);
        }

        public IconDistanceLabel(Context context, IAttributeSet attrs) 
            : base(context, attrs)
        {
            CreateElements(context, attrs);
        }

        public IconDistanceLabel(Context context, IAttributeSet attrs, int defStyle)
            : base(context, attrs, defStyle)
        {
            CreateElements(context, attrs);
        }

        /// <summary>
        /// Every constructor calls this once. It creates the icon and text views, reads the
        /// optional styled attributes, and adds the icon before the text so the icon sits on the
        /// left.
        /// </summary>
        protected void CreateElements(Context context, IAttributeSet attrs)
        {
            _Icon = new ImageView(context);
            _Distance = new TextView(context);
            // Font padding is turned off so the glyphs fill the height set from the icon without
            // extra space above and below.
            _Distance.SetIncludeFontPadding(false);

            float textSize;
            Color textColor;
            if (attrs != null)
            {
                // Index 0 of this styleable is read as a color and index 1 as a dimension in
                // pixels, with 18 px as the fallback size.
                TypedArray array = context.Theme.ObtainStyledAttributes(attrs, ResourceConstant.Styleable.IconDistanceLabel, 0, 0);
                try
                {
                    if (array.HasValue(1))
                    {
                        textSize = array.GetDimension(1, 18);
                        _Distance.SetTextSize(ComplexUnitType.Px, textSize);
                    }
                    else
                        textSize = _Distance.TextSize;
                    if (array.HasValue(0))
                        textColor = array.GetColor(0, Color.White);
                    else
                        textColor = Color.White;
                }
                catch
                {
                    // Any failure while reading attributes falls back to the same defaults as the
                    // no-attributes branch.
                    textSize = _Distance.TextSize;
                    textColor = Color.White;
                }
                finally
                {
                    // The TypedArray goes back to the framework's pool in all cases, including
                    // after an exception.
                    array.Recycle();
                }
            }
            else
            {
                textSize = _Distance.TextSize;
                textColor = Color.White;
            }
            _Color = textColor;
            _Distance.SetTextColor(textColor);

            // The margin is computed once, from the starting text size.
            int indent = (int)(textSize / DISTANCE_INDENT);
            LinearLayout.LayoutParams lp = new LinearLayout.LayoutParams(LayoutParams.WrapContent, LayoutParams.WrapContent);
            lp.SetMargins(indent, 0, 0, 0);
            _Distance.LayoutParameters = lp;

            AddView(_Icon);
            AddView(_Distance);
        }
        #endregion

        #region Methods
        /// <summary>
        /// The span covers the delimiter and everything after it, drawn at 40% size. For "1.2 km"
        /// with ' ', ind is 3, so " km" is shrunk. With no delimiter (ind -1), a leading one (ind
        /// 0) or a trailing one (ind + 1 == Length), the text is shown plain. Null, empty or
        /// whitespace-only input clears the text and hides the view.
        /// </summary>
        public void SetDistance(string distance, char delimiter)
        {
            if (_Distance != null)
            {
                if (!string.IsNullOrWhiteSpace(distance))
                {
                    int ind = distance.LastIndexOf(delimiter);
                    if (ind > 0 && ind + 1 < distance.Length)
                    {
                        SpannableString formattedDistance = new SpannableString(distance);
                        formattedDistance.SetSpan(new RelativeSizeSpan(0.4f), ind, distance.Length, 0);
                        _Distance.TextFormatted = formattedDistance;
                    }
                    else
                        _Distance.Text = distance;
                    if (_Distance.Visibility == Android.Views.ViewStates.Gone)
                        _Distance.Visibility = Android.Views.ViewStates.Visible;
                }
                else
                {
                    _Distance.Text = null;
                    _Distance.Visibility = Android.Views.ViewStates.Gone;
                }
            }
        }

        /// <summary>
        /// Detaches both child views, disposes them and then this view's managed wrapper. The label
        /// must not be used after this call.
        /// </summary>
        public void Free()
        {
            this.DetachAllViewsFromParent();
            _Icon.Dispose();
            _Distance.Dispose();
            Dispose();
        }
        #endregion
    }
}
