/*
 * Application subclass that creates an activity lifecycle monitor at startup and registers it, so
 * every activity start and stop is counted. It exposes that count as RunningActivities, holds an
 * IsClosing flag that other code sets, and forwards configuration changes to subscribers of
 * ConfigChanged.
 */
using Android.App;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.OS;
using Android.Util;
using AndroidX.Core.Content;
using AndroidX.Preference;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.Services;
using System;

namespace SpeedtrapAlertAndroid
{
	[Application(Name = "com.braveria.speedtrapalert.AppPlus")]
	public class AppPlus : Application
	{
		public event EventHandler<Configuration> ConfigChanged;

		public ActivityLifecycleMonitor Monitor { get; set; }

		public bool IsClosing { get; set; } = false;

		/// <summary>
		/// Monitor is assigned only in OnCreate, so reading this earlier dereferences null.
		/// </summary>
		public int RunningActivities { get { return Monitor.StartedActivities; } }

		/// <summary>
		/// This handle-and-ownership constructor is used by the Android runtime binding when it
		/// creates the managed peer of the application object.
		/// </summary>
		public AppPlus(IntPtr handle, JniHandleOwnership transer) : base(handle, transer)
		{
		}

		public override void OnCreate()
		{
			base.OnCreate();
			Monitor = new ActivityLifecycleMonitor();
			RegisterActivityLifecycleCallbacks(Monitor);
		}

		public override void OnConfigurationChanged(Configuration newConfig)
		{
			base.OnConfigurationChanged(newConfig);
			// Subscribers receive the new Configuration as the event argument after the base class
			// has handled it.
			RaiseConfigChangedEvent(newConfig);
		}

		protected void RaiseConfigChangedEvent(Configuration newConfig)
		{
			if (ConfigChanged != null)
			{
				var eventArgs = newConfig;
				// Handlers run one by one from a snapshot of the invocation list. An exception
				// from one skips the rest.
				var invocationList = ConfigChanged?.GetInvocationList();
				if (invocationList != null)
				{
					foreach (EventHandler<Configuration> single in invocationList)
					{
						single(this, eventArgs);
					}
				}
			}
		}
	}
}
