/*
 * Makes a PopupMenu show item icons. It uses Java reflection to read its private mPopup field and
 * calls setForceShowIcon(true) on that helper.
 */
using AndroidX.AppCompat.Widget;
using Java.Lang;
using Java.Lang.Reflect;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    public static class PopupIconicMenuHelper
    {
        public static void EnableIcons(PopupMenu menu)
        {
            // This depends on the private field and method names inside the AndroidX PopupMenu
            // implementation.
            Field popupField = menu.Class.GetDeclaredField("mPopup");
            popupField.Accessible = true;
            var menuPopupHelper = popupField.Get(menu);
            var methodInfo = menuPopupHelper.Class.GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type);
            methodInfo.Invoke(menuPopupHelper, true);
        }
    }
}
