/*
 * Handles broadcasts for Bluetooth link connects and disconnects and for SCO audio state changes.
 * An SCO update completes the audio system's pending SCO task. On a link event, the device address
 * is added to or removed from a tab-separated list stored in default shared preferences under
 * "Bluetooth_Connected_Devices". The address is then checked against the accepted list in
 * "Bluetooth_Device", and the result decides what happens: audio routing is updated, the main
 * activity is launched, the location service is started, or the location service is asked to stop
 * its foreground mode.
 */
using Android.App;
using Android.Bluetooth;
using Android.Content;
using Android.Media;
using Android.Runtime;
using Android.OS;
using Android.Util;
using Android.Widget;
using AndroidX.Core.Content;
using AndroidX.Preference;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.Activities;
using SpeedtrapAlertAndroid.Services;
using System;
using System.Linq;

namespace SpeedtrapAlertAndroid
{
	[BroadcastReceiver(Name = "com.braveria.speedtrapalert.AppBluetoothConnectionReceiver", Enabled = true, Exported = true)]
	[IntentFilter(new[] { BluetoothDevice.ActionAclConnected, BluetoothDevice.ActionAclDisconnected, global::Android.Media.AudioManager.ActionScoAudioStateUpdated })]
	public class AppBluetoothConnectionReceiver : BroadcastReceiver
	{
		public override void OnReceive(Context context, Intent intent)
		{
			// When the app is not running, an SCO broadcast matches neither of the ACL branches
			// below, so it is ignored.
			if (global::Android.Media.AudioManager.ActionScoAudioStateUpdated.Equals(intent.Action) && App.IsRunning)
			{
				var state = intent.GetIntExtra(global::Android.Media.AudioManager.ExtraScoAudioState, -1);
				// A missing extra gives -1, which completes the task with false. Connected gives
				// true. Any other state, such as connecting, leaves the task pending.
				if (state == (int)ScoAudioState.Connected || state == (int)ScoAudioState.Disconnected || state == -1)
				{
					// The IsCompleted check stops a repeated broadcast from calling SetResult a
					// second time, which throws on a TaskCompletionSource.
					if (App.Current.AudioSystem.BluetoothScoCompletion != null && App.Current.AudioSystem.BluetoothScoCompletion.Task.IsCompleted == false)
					{
						App.Current.AudioSystem.BluetoothScoCompletion.SetResult(state == (int)ScoAudioState.Connected);
					}
				}

				return;
			}
			else if (BluetoothDevice.ActionAclConnected.Equals(intent.Action))
			{
				// On API 33 and later, the typed GetParcelableExtra overload is used. Older
				// versions use the untyped call.
				object? deviceArg = Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu ? intent.GetParcelableExtra(BluetoothDevice.ExtraDevice, Java.Lang.Class.FromType(typeof(BluetoothDevice))) : intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
				// The key is the device's hardware address. If the extra is not a BluetoothDevice,
				// its string form is used instead.
				var device = deviceArg is BluetoothDevice ? ((BluetoothDevice)deviceArg).Address : deviceArg.ToString();

				if (!string.IsNullOrEmpty(device))
				{
					var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
					string deviceIds = sharedPreferences.GetString("Bluetooth_Connected_Devices", null);

					if (!string.IsNullOrEmpty(deviceIds))
					{
						// Splitting on tabs gives exact matching. For "AA\tBB", device "BB" is not
						// added again, while device "CC" makes the list "AA\tBB\tCC".
						if (!deviceIds.Split('\t').Contains(device))
						{
							deviceIds += "\t" + device;
						}
					}
					else
					{
						deviceIds = device;
					}

					var edit = sharedPreferences.Edit();
					edit.PutString("Bluetooth_Connected_Devices", deviceIds);
					// Commit writes the list synchronously before the accepted-device check.
					edit.Commit();

					string acceptedDeviceIds = sharedPreferences.GetString("Bluetooth_Device", null);
					var acceptedIds = string.IsNullOrEmpty(acceptedDeviceIds) ? new string[] { } : acceptedDeviceIds.Split('\t');

					if (acceptedIds.Contains(device))
					{
						if (App.IsRunning)
						{
							// In in-call mode, hands-free routing is switched on. Otherwise, only
							// the plain Bluetooth state is set. Both calls pass the current A2DP
							// flag.
							if (App.Current.Settings.BluetoothIncallMode)
							{
								App.Current.AudioSystem.SetBluetoothHandsFreeState(true, App.BluetoothA2DPIsActive);
							}
							else
							{
								App.Current.AudioSystem.SetBluetoothState(App.BluetoothA2DPIsActive);
							}
						}

						// Auto-launching the app is checked before auto-starting the location
						// service. Both settings default to false, and only one of them is acted
						// on.
						if (sharedPreferences.GetBoolean("Bluetooth_AutoStart_App", false))
						{
							var application = (AppPlus)App.Context;

							// The launch happens only when no activity is started or the app is
							// closing. The NewTask flag is needed because the activity is started
							// from the application context rather than from an activity.
							if (application.RunningActivities <= 0 || application.IsClosing)
							{
								var launchIntent = new Intent(application, typeof(MainActivity));

								launchIntent.SetAction(Intent.ActionMain);
								launchIntent.AddCategory(Intent.CategoryLauncher);
								launchIntent.AddFlags(ActivityFlags.NewTask);
								application.StartActivity(launchIntent);
								return;
							}
						}
						else if (sharedPreferences.GetBoolean("Bluetooth_AutoStart", false))
						{
							// The service starts when permission checking is turned off (that
							// setting defaults to true) or fine location is granted. Otherwise, a
							// short toast is shown.
							if (sharedPreferences.GetBoolean("AdvancedSettings_Check_Permissions", true) == false || (int)ContextCompat.CheckSelfPermission(App.Context, Android.Manifest.Permission.AccessFineLocation) == (int)Android.Content.PM.Permission.Granted)
							{
								App.Current.StartLocationService(LaunchMethod.BluetoothAutostart);
								return;
							}
							else
							{
								Toast.MakeText(App.Context, Resource.String.message_no_location_permission, ToastLength.Short).Show();
								return;
							}
						}
					}
					else if (App.IsRunning)
					{
						App.Current.AudioSystem.SetBluetoothState(App.BluetoothA2DPIsActive);
						return;
					}
				}
			}
			else if (BluetoothDevice.ActionAclDisconnected.Equals(intent.Action))
			{
				object? deviceArg = Build.VERSION.SdkInt >= BuildVersionCodes.Tiramisu ? intent.GetParcelableExtra(BluetoothDevice.ExtraDevice, Java.Lang.Class.FromType(typeof(BluetoothDevice))) : intent.GetParcelableExtra(BluetoothDevice.ExtraDevice);
				var device = deviceArg is BluetoothDevice ? ((BluetoothDevice)deviceArg).Address : deviceArg.ToString();

				if (!string.IsNullOrEmpty(device))
				{
					var sharedPreferences = PreferenceManager.GetDefaultSharedPreferences(Android.App.Application.Context);
					string deviceIds = sharedPreferences.GetString("Bluetooth_Connected_Devices", null);

					if (!string.IsNullOrEmpty(deviceIds))
					{
						var ids = deviceIds.Split('\t');
						// Every copy of the address is removed, along with empty entries. For
						// example, "AA\tBB\tAA" with AA disconnecting becomes "BB". Removing the
						// only entry stores an empty string.
						deviceIds = string.Join("\t", ids.Where(id => !device.Equals(id) && !string.IsNullOrEmpty(id)));
					}

					var edit = sharedPreferences.Edit();
					edit.PutString("Bluetooth_Connected_Devices", deviceIds);
					edit.Commit();

					string acceptedDeviceIds = sharedPreferences.GetString("Bluetooth_Device", null);
					var acceptedIds = string.IsNullOrEmpty(acceptedDeviceIds) ? new string[] { } : acceptedDeviceIds.Split('\t');

					if (acceptedIds.Contains(device))
					{
						// Auto-stop defaults to false.
						var autoStop = sharedPreferences.GetBoolean("Bluetooth_AutoStop", false);

						if (App.IsRunning && !autoStop)
						{
							// Hands-free is turned off. The second argument tells whether any
							// other connected devices are still listed.
							App.Current.AudioSystem.SetBluetoothHandsFreeState(false, !string.IsNullOrEmpty(deviceIds));
						}

						// Auto-stop sends the stop-foreground action to the location service
						// through StartService. If the service is not running but the app is, the
						// routing refresh below runs instead.
						if (autoStop && App.ServiceIsRunning)
						{
							Intent serviceIntent = new Intent(App.Context, typeof(SpeedtrapAlertLocationService));
							serviceIntent.SetAction("com.braveria.speedtraps.alertservice.action.stopforeground");
							App.Context.StartService(serviceIntent);
						}
						else if (App.IsRunning)
						{
							App.Current.AudioSystem.SetBluetoothState(App.BluetoothA2DPIsActive);
						}
					}
					else if (App.IsRunning)
					{
						App.Current.AudioSystem.SetBluetoothState(App.BluetoothA2DPIsActive);
					}
				}
			}
		}
	}
}
