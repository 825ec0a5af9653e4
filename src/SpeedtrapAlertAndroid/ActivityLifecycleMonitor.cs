/*
 * Counts the activities that are currently started, using the start and stop lifecycle callbacks,
 * and raises Foreground when the first one starts and Background when the count falls back to
 * zero. The other lifecycle callbacks do nothing. Handlers are called one by one from a snapshot
 * of the event's invocation list.
 */
using Android.App;
using Android.OS;
using Android.Runtime;
using System;

namespace SpeedtrapAlertAndroid
{
	public class ActivityLifecycleMonitor : Java.Lang.Object, Application.IActivityLifecycleCallbacks
	{
		/// <summary>
		/// Goes up once per started activity and down once per stopped activity. No other code in
		/// this class changes it.
		/// </summary>
		protected int _StartedActivities;

		public event EventHandler Background;
		public event EventHandler Foreground;

		public int StartedActivities { get { return _StartedActivities; } }

		public void OnActivityCreated(Activity activity, Bundle savedInstanceState) { }

		public void OnActivityDestroyed(Activity activity) { }

		public void OnActivityPaused(Activity activity) { }

		public void OnActivityResumed(Activity activity) { }

		public void OnActivitySaveInstanceState(Activity activity, Bundle outState) { }

		public void OnActivityStarted(Activity activity)
		{
			// Foreground is raised before the increment, so it fires only when the count goes from
			// 0 to 1. When a second activity starts, the count goes from 1 to 2 and nothing is
			// raised.
			if (_StartedActivities == 0)
			{
				RaiseForegroundEvent();
			}

			_StartedActivities++;
		}

		public void OnActivityStopped(Activity activity)
		{
			_StartedActivities--;
			// The check runs after the decrement. For example, one started activity stopping takes
			// the count from 1 to 0 and raises Background.
			if (_StartedActivities <= 0)
			{
				RaiseBackgroundEvent();
			}
		}

		protected void RaiseBackgroundEvent()
		{
			if (Background != null)
			{
				var eventArgs = EventArgs.Empty;
				// Each handler is invoked in the order it was added, with EventArgs.Empty. If one
				// handler throws, the handlers after it are not called.
				var invocationList = Background?.GetInvocationList();
				if (invocationList != null)
				{
					foreach (EventHandler single in invocationList)
					{
						single(this, eventArgs);
					}
				}
			}
		}

		protected void RaiseForegroundEvent()
		{
			if (Foreground != null)
			{
				var eventArgs = EventArgs.Empty;
				var invocationList = Foreground?.GetInvocationList();
				if (invocationList != null)
				{
					foreach (EventHandler single in invocationList)
					{
						single(this, eventArgs);
					}
				}
			}
		}
	}
}
