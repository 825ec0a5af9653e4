using Android.App;
using Android.OS;
using AndroidX.AppCompat.Widget;
using Android.Views;
using Android.Widget;
using System.Threading.Tasks;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Activity for configuration of the beeper's audio preferences.
/// </summary>
[Activity(Label = "@string/beeper_title", Name = "com.braveria.speedtrapalert.BeeperActivity", Exported = true)]
[IntentFilter(["com.braveria.speedtraps.settings.beeper"], Categories = ["android.intent.category.DEFAULT"])]
public class BeeperActivity : BaseActivity
{
    SwitchCompat BeeperEnabled;
    TextView BeeperFreqLabel;
    SeekBar BeeperFreq;
    ImageButton BeeperTest;
    TextView BeeperIntervalLabel;
    SeekBar BeeperInterval;
    CheckBox BeeperAutoInterval;
    CheckBox BeeperProgressive;

    /// <summary>
    /// Resource ID of the layout file associated with this activity.
    /// </summary>
    private const int RES_ID_LAYOUT_ACTIVITY = 0x7f0c0025;

    /// <summary>
    /// Gets resource id of the layout file associated with this activity.
    /// </summary>
    protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

    /// <summary>
    /// Called when the beeper activity is starting.
    /// </summary>
    /// <param name="savedInstanceState"><see cref="Bundle"/> that stores current state of the activity.</param>
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Controls
        BeeperEnabled = FindViewById<SwitchCompat>(Resource.Id.beeper_enabled);
        BeeperFreqLabel = FindViewById<TextView>(Resource.Id.beeper_freq_label);
        BeeperFreq = FindViewById<SeekBar>(Resource.Id.beeper_freq_bar);
        BeeperTest = FindViewById<ImageButton>(Resource.Id.beeper_test);
        BeeperIntervalLabel = FindViewById<TextView>(Resource.Id.beeper_interval_label);
        BeeperInterval = FindViewById<SeekBar>(Resource.Id.beeper_interval_bar);
        BeeperAutoInterval = FindViewById<CheckBox>(Resource.Id.beeper_autointerval);
        BeeperProgressive = FindViewById<CheckBox>(Resource.Id.beeper_progressive);

        //Visualize settings
        bool beeperEnabled = App.Current.Settings.BeeperEnabled;
        BeeperEnabled.Checked = beeperEnabled;
        BeeperFreqLabel.Text = App.Current.AudioSystem.BeeperFrequency.ToString();
        // The slider position is the frequency in hundreds, minus 2. Example: 1000 becomes
        // 1000/100 - 2 = 8. This is the inverse of the formula in OnBeeperFreqProgressChanged.
        BeeperFreq.Progress = (App.Current.AudioSystem.BeeperFrequency / 100) - 2;
        BeeperIntervalLabel.Text = App.Current.Settings.BeeperInterval.ToString();
        // The slider starts at an interval of 2, so position 0 means 2.
        BeeperInterval.Progress = App.Current.Settings.BeeperInterval - 2;
        BeeperAutoInterval.Checked = App.Current.Settings.BeeperAutoInterval;
        BeeperProgressive.Checked = App.Current.Settings.BeeperProgressive;
        BeeperFreq.Enabled = beeperEnabled;
        BeeperTest.Enabled = beeperEnabled;
        BeeperInterval.Enabled = beeperEnabled;
        BeeperAutoInterval.Enabled = beeperEnabled;
        BeeperProgressive.Enabled = beeperEnabled;

        // Update status bar color
        // In Android 15 and higher userlevels this is not necessary since edge-to-edge is enforced
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

        // Exit from edge-to-edge
        ExitEdgeToEdge(Resource.Id.main);

        // Event handlers
        BeeperEnabled.CheckedChange += OnBeeperEnabledCheckedChange;
        BeeperFreq.ProgressChanged += OnBeeperFreqProgressChanged;
        BeeperInterval.ProgressChanged += OnBeeperIntervalProgressChanged;
        BeeperTest.Click += OnBeeperTestClick;
        BeeperAutoInterval.CheckedChange += OnBeeperAutoIntervalCheckedChange;
        BeeperProgressive.CheckedChange += OnBeeperProgressiveCheckedChange;
        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    /// <summary>
    /// Called as part of the activity lifecycle when an activity is going into the background, but has not (yet) been killed.
    /// </summary>
    protected override void OnPause()
    {
        base.OnPause();

        // Save audio stream settings
        App.Current.Settings.SaveAudioSettings();

        // Update beep frequency
        if (App.Current.Settings.BeeperFrequency != App.Current.AudioSystem.BeeperFrequency)
        {
            App.Current.AudioSystem.BeeperFrequency = App.Current.Settings.BeeperFrequency;
            // The beeper is rebuilt in the background without awaiting, so OnPause does not block
            // the UI thread.
            Task.Run(() => App.Current.AudioSystem.CreateBeeper(App.Current.AudioSystem.BeeperFrequency, 200, true, App.Current.AudioSystem.BeeperAudioAttributes));
        }
    }

    /// <summary>
    /// Called when the beeper activity is being destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        // Matches the subscription in OnCreate, so the app event does not hold the destroyed
        // activity.
        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
    }

    /// <summary>
    /// Called when an item in the beeper activity options menu has been selected.
    /// </summary>
    /// <param name="item">The menu item that was selected.</param>
    /// <returns><see langword="true"/> to consume it here, <see langword="false"/> to allow further processing.</returns>
    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        if (item.ItemId == Android.Resource.Id.Home)
        {
            Finish();
            return true;
        }
        return base.OnOptionsItemSelected(item);
    }

    /// <summary>
    /// Called when the beeper checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnBeeperEnabledCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
        // Update setting
        bool enabled = e.IsChecked;
        App.Current.Settings.BeeperEnabled = enabled;
        // Only the beeper switch is written to the live audio system here; it is persisted
        // together with the other audio settings in OnPause.
        App.Current.AudioSystem.BeeperEnabled = enabled;

        // Update UI
        BeeperFreq.Enabled = enabled;
        BeeperTest.Enabled = enabled;
        BeeperInterval.Enabled = enabled;
        BeeperAutoInterval.Enabled = enabled;
        BeeperProgressive.Enabled = enabled;
    }

    /// <summary>
    /// Called when the position of the frequency's slider has changed.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="SeekBar.ProgressChangedEventArgs"/> instance containing the event data.</param>
    void OnBeeperFreqProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
    {
        // Make this check because ProgressChanged is raised by frequency initialization routine 
        // on activity start
        if (e.FromUser)
        {
            // Example: position 8 gives 8*100 + 200 = 1000. Position 0 is the lowest frequency,
            // 200.
            int freq = (e.Progress * 100) + 200;

            // Update label & settings
            BeeperFreqLabel.Text = freq.ToString();
            App.Current.Settings.BeeperFrequency = freq;          
        }
    }

    /// <summary>
    /// Called when the test beeper button is pressed.
    /// Tests the beeper.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="EventArgs"/> instance containing the event data.</param>
    async void OnBeeperTestClick(object? sender, System.EventArgs e)
    {
        // Update beep frequency
        if (App.Current.Settings.BeeperFrequency != App.Current.AudioSystem.BeeperFrequency)
        {
            App.Current.AudioSystem.BeeperFrequency = App.Current.Settings.BeeperFrequency;
            // Awaited so Beep plays only after the beeper has been rebuilt at the new frequency.
            await Task.Run(() => App.Current.AudioSystem.CreateBeeper(App.Current.AudioSystem.BeeperFrequency, 200, true, App.Current.AudioSystem.BeeperAudioAttributes));
        }

        // Play sound
        App.Current.AudioSystem.Beep(2);
    }

    /// <summary>
    /// Called when the position of the interval's slider has changed.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="SeekBar.ProgressChangedEventArgs"/> instance containing the event data.</param>
    void OnBeeperIntervalProgressChanged(object sender, SeekBar.ProgressChangedEventArgs e)
    {
        // Make this check because ProgressChanged is raised by interval initialization routine 
        // on activity start
        if (e.FromUser)
        {
            // Despite the variable name, this is the interval: position 0 gives 2, position 5
            // gives 7.
            int freq = e.Progress + 2;

            // Update label & settings
            BeeperIntervalLabel.Text = freq.ToString();
            App.Current.Settings.BeeperInterval = freq;
            App.Current.WarningSystem.BeeperInterval = freq;
        }
    }

    /// <summary>
    /// Called when the beeper progressive checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnBeeperProgressiveCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
        // Update setting
        bool enabled = e.IsChecked;
        App.Current.Settings.BeeperProgressive = enabled;
        App.Current.WarningSystem.ProgressiveBeeper = enabled;
    }

    /// <summary>
    /// Called when the beeper "Interval Auto-Adjustment" checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnBeeperAutoIntervalCheckedChange(object sender, CompoundButton.CheckedChangeEventArgs e)
    {
        // Update setting
        bool enabled = e.IsChecked;
        App.Current.Settings.BeeperAutoInterval = enabled;
        App.Current.WarningSystem.BeeperAutoInterval = enabled;
    }
}
