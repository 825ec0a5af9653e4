/*
 * Makes an EditText drop its focus when Back is released while the soft keyboard is up.
 */
using Android.Content;
using Android.Views;
using Android.Views.InputMethods;
using Android.Util;
using Android.Widget;

namespace SpeedtrapAlertAndroid.CustomViews
{
    public class EditTextPlus : EditText
    {
        public EditTextPlus(Context context) : base(context) { }

        public EditTextPlus(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public EditTextPlus(Context context, IAttributeSet attrs, int defStyle) : base(context, attrs, defStyle) { }
        
        /// <summary>
        /// Focus is cleared, but the event still goes to the base class, so the keyboard keeps its
        /// normal Back handling.
        /// </summary>
        public override bool OnKeyPreIme([Android.Runtime.GeneratedEnum] Keycode keyCode, KeyEvent e)
        {
            if ((e.KeyCode == Keycode.Back) && (e.Action == KeyEventActions.Up))
                this.ClearFocus();
            
            return base.OnKeyPreIme(keyCode, e);
        }
    }
}
