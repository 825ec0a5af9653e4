// Stand-in for the Android platform: the AndroidX layouts (coordinator, drawer).
using Android.Content;
using Android.Util;
using Android.Views;

namespace AndroidX.CoordinatorLayout.Widget
{
    public class CoordinatorLayout : ViewGroup
    {
        public CoordinatorLayout(Context context) : base(context)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public CoordinatorLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }
    }
}

namespace AndroidX.DrawerLayout.Widget
{
    /// <summary>A layout with a drawer that slides in from the start edge; it keeps whether the drawer is open.</summary>
    public class DrawerLayout : ViewGroup
    {
        public const int LockModeUnlocked = 0;
        public const int LockModeLockedClosed = 1;
        public const int LockModeLockedOpen = 2;

        private bool _Open;

        public DrawerLayout(Context context) : base(context)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs) : base(context, attrs)
        {
        }

        public DrawerLayout(Context context, IAttributeSet attrs, int defStyleAttr) : base(context, attrs)
        {
        }

        public int DrawerLockMode { get; private set; }

        public void SetDrawerLockMode(int lockMode)
        {
            DrawerLockMode = lockMode;
            _Open = lockMode == LockModeLockedOpen || (_Open && lockMode == LockModeUnlocked);
        }

        public bool IsDrawerOpen(int drawerGravity) => _Open;

        /// <summary>
        /// Lock modes block these calls here; in AndroidX a lock only stops the user's gestures,
        /// and the app can still open or close a locked drawer.
        /// </summary>
        public void OpenDrawer(int gravity)
        {
            if (DrawerLockMode != LockModeLockedClosed)
            {
                _Open = true;
            }
        }

        public void CloseDrawers()
        {
            if (DrawerLockMode != LockModeLockedOpen)
            {
                _Open = false;
            }
        }
    }
}
