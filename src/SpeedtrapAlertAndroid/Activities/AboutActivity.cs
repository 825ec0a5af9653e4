using System;
using System.Linq;
using System.Reflection;

using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using Android.Content.PM;
using Android.Net;
using Android.Graphics;
using Android.Preferences;
using Android.Webkit;

using SpeedtrapAlertAndroid.International;

namespace SpeedtrapAlertAndroid.Activities
{
    [Activity (Label = "@string/about_title")]
	public class AboutActivity : BaseActivity
    {
		/// <summary>
		/// Number of title taps that triggers the unlock in OnTitleClick, and also the total length
		/// of the progress marker row after the title.
		/// </summary>
		private const int MAX_TITLE_CLICKS = 5;
		private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.activity_about;

		/// <summary>
		/// Counts title taps for this activity instance only, so it starts again at zero each time
		/// the activity is created.
		/// </summary>
		private int TitleClicks = 0;
		private TextView AppTitle;
		private TextView Version;
		private Button Rate;
		private TextView Copyright;

		/// <summary>
		/// Gets the layout resource of the activity
		/// </summary>
		protected override int LayoutResource { get { return RES_ID_LAYOUT_ACTIVITY; } }

		/// <summary>
		/// Returns the rate operation that opens the app page on Google Play
		/// </summary>
		/// <returns>The rate operation</returns>
		/// <param name="url">The URL for rate</param>
		protected Intent RateIntent(string url)
        {
			// The package name becomes the id query parameter, so both the web URL and the market
			// URI point at this app's own listing.
			Intent intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(String.Format("{0}?id={1}", url, this.PackageName)));

			// NoHistory keeps the store page out of this app's back stack; MultipleTask with
			// NewDocument opens it as a separate task.
			intent.AddFlags(ActivityFlags.NoHistory | ActivityFlags.MultipleTask | ActivityFlags.NewDocument);

			return intent;
		} // RateIntent                    
        
		protected override void OnCreate(Bundle savedInstanceState)
		{
			base.OnCreate(savedInstanceState);

			Version = FindViewById<TextView>(Resource.Id.vn_number);
			// Lines are joined with CRLF: author notes, then version name plus the version label,
			// a blank line, the version code label, then App.CurrentVersion.
			string stringVersion = GetText(Resource.String.authorNotes) + "\r\n" + PackageManager.GetPackageInfo(this.PackageName, 0).VersionName +
				" " + GetText(Resource.String.version) + "\r\n\r\n" +
				GetText(Resource.String.version_code) + "\r\n" +
				App.CurrentVersion.ToString();

			Version.Text = stringVersion;

			Assembly assembly = Assembly.GetExecutingAssembly();
			Copyright = FindViewById<TextView>(Resource.Id.copyright);
			Copyright.Text = assembly.GetCustomAttributes(false).OfType<AssemblyCopyrightAttribute>().First().Copyright + ", " +
				 assembly.GetCustomAttributes(false).OfType<AssemblyCompanyAttribute>().First().Company;

			Rate = FindViewById<Button>(Resource.Id.rate);
			Rate.Click += OnRateClick;

			AppTitle = FindViewById<TextView>(Resource.Id.title);

			// The tap handler is attached only while restrictions are active (value 0); after the
			// unlock the title no longer reacts.
			if (RegionalPreferences.NoRestrictions == 0)
			{
				AppTitle.Click += OnTitleClick;
			}

#pragma warning disable 618
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);
#pragma warning restore 618
        ExitEdgeToEdge(Resource.Id.about_layout);

	    // This subscription is removed in OnDestroy so the app-level event does not keep holding a
	    // destroyed activity.
	    App.Current.LocationServiceStopped += OnLocationServiceStopped;

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();
	        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
        }
   
        /// <summary>
        /// Toolbar behavior: Back arrow
        /// </summary>
        /// <param name="item">The sender menu item</param>
        /// <returns>True if the click is completely processed</returns>
        public override bool OnOptionsItemSelected(IMenuItem item)
		{
			// The toolbar back arrow arrives as Android.Resource.Id.Home, and finishing the
			// activity returns to the previous screen.
			if (item.ItemId == Android.Resource.Id.Home)
			{
				Finish();
				return true;
			}
			return base.OnOptionsItemSelected(item);
		}

		private void OnTitleClick(object sender, EventArgs e)
		{
			TitleClicks++;
			// The first tap changes nothing visible; later taps show progress. For example, at 3
			// taps the title is followed by 3 of the first marker character and 2 of the second, 5
			// in total.
			if (TitleClicks > 1)
			{
				if (TitleClicks >= MAX_TITLE_CLICKS)
				{
					// At five taps the unlock is written to preferences, settings and the user
					// agent status, and the handler is detached so further taps do nothing; the
					// toast asks for a restart.
					RegionalPreferences.NoRestrictions = 1;
					App.Current.Settings.NoRegionalRestrictions = 1;
					App.Current.CommSystem.UserAgentFactory.Status = 2;
					AppTitle.Text = GetString(Resource.String.jade_main_title);
					AppTitle.Click -= OnTitleClick;
					Toast.MakeText(App.Context, "Unlocked. Restart the app.", ToastLength.Short).Show();
				}
				else
				{
					AppTitle.Text = GetString(Resource.String.jade_main_title) + " " +
						new string(Convert.ToChar(9724), TitleClicks) + new string(Convert.ToChar(9723), MAX_TITLE_CLICKS - TitleClicks);
				}
			}
		}
		   private void OnRateClick(object sender, EventArgs e)
        {
			// The rate flag is set before the store launch is attempted.
			App.Current.Settings.OnceDisplayed |= Settings.OnceDisplayed.RateUsFiveStars;
			try
			{
				Intent rateActivity = RateIntent("https://play.google.com/store/apps/details");
				StartActivity(rateActivity);
			}
			catch (ActivityNotFoundException)
			{
				// If no activity can handle the https URL, falls back to the market scheme with
				// the same id parameter.
				Intent rateActivity = RateIntent("market://details");
				StartActivity(rateActivity);
			}
		}
    }
}
