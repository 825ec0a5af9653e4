/*
 * Adds a ViewGroup extension that reports whether a given view is one of its direct children.
 */
using Android.Views;
using Android.Widget;


namespace SpeedtrapAlertAndroid.UIHelpers
{
  public static class ViewGroupsExtension
  {
    public static bool ContainsView(this ViewGroup viewGroup, View view)
    {
      int count = viewGroup.ChildCount;
      int i = 0;
      // Nested descendants are not searched.
      for ( ; i < count; i++)
      {
        if ((viewGroup.GetChildAt(i) == view))
          return true;
      }
      return false;
    }
  }
}
