/*
 * Shows and edits the speech, alert sound and beeper volumes as percentages on three seek bars.
 * OnCreate reads the current volumes from App.Current.AudioSystem, sets each bar's progress to the
 * volume times 100, and then attaches the handlers. A speech change goes to both Settings and
 * AudioSystem at once, while sound and beeper changes only update Settings. OnPause copies any
 * sound or beeper setting that differs into AudioSystem, applies it through the matching setter,
 * and saves the volume settings.
 */
using System;

using Android.Views;
using Android.Widget;
using Android.Runtime;

namespace SpeedtrapAlertAndroid.Activities;


[Activity(Label = "@string/volume_title"
        , Name = "com.braveria.speedtrapalert.VolumeActivity"
        , Exported = true)]
[IntentFilter(["com.braveria.speedtraps.settings.volume"],
        Categories = [Android.Content.Intent.CategoryDefault])]
public class VolumeActivity : BaseActivity
{
    private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.Volume;

    private TextView SpeechVolumeLabel;
    private SeekBar SpeechVolume;

    private TextView SoundVolumeLabel;
    private SeekBar SoundVolume;

    private TextView BeeperVolumeLabel;
    private SeekBar BeeperVolume;

    protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

    protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        SpeechVolumeLabel = FindViewById<TextView>(Resource.Id.speech_value)!;
        SpeechVolume = FindViewById<SeekBar>(Resource.Id.speech_bar)!;

        SoundVolumeLabel = FindViewById<TextView>(Resource.Id.sound_value)!;
        SoundVolume = FindViewById<SeekBar>(Resource.Id.sound_bar)!;

        BeeperVolumeLabel = FindViewById<TextView>(Resource.Id.beeper_value)!;
        BeeperVolume = FindViewById<SeekBar>(Resource.Id.beeper_bar)!;

        // When the voice channel is used, the speech bar is fixed at 100 percent and disabled, so
        // it raises no user changes.
        if (App.Current!.AudioSystem!.UseVoiceChannel)
        {
            SpeechVolumeLabel.Text = 1f.ToString("P0");
            SpeechVolume.Progress = 100;
            SpeechVolume.Enabled = false;
        }
        else
        {
            SpeechVolumeLabel.Text = App.Current!.AudioSystem.VoiceVolume.ToString("P0");
            // The cast truncates, so a volume of 0.555 gives progress 55.
            SpeechVolume.Progress = (int)(App.Current!.AudioSystem.VoiceVolume * 100);
        }

        SoundVolumeLabel.Text = App.Current!.AudioSystem.SoundVolume.ToString("P0");
        SoundVolume.Progress = (int)(App.Current!.AudioSystem.SoundVolume * 100);

        BeeperVolumeLabel.Text = App.Current!.AudioSystem.BeeperVolume.ToString("P0");
        BeeperVolume.Progress = (int)(App.Current!.AudioSystem.BeeperVolume * 100);

        // display activity edge-to-edge
        Window!.AddFlags(WindowManagerFlags.LayoutNoLimits);
        ExitEdgeToEdge(Resource.Id.activity_root);

        // Attached after the initial progress values are set; the FromUser checks also ignore
        // changes made in code.
        SpeechVolume.ProgressChanged += OnSpeechVolumeProgressChanged;
        SoundVolume.ProgressChanged += OnSoundVolumeProgressChanged;
        BeeperVolume.ProgressChanged += OnBeeperVolumeProgressChanged;

        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    protected override void OnPause()
    {
        base.OnPause();

        // A value is copied and applied only when it differs from AudioSystem, so unchanged
        // volumes skip the setter calls.
        if (App.Current!.Settings!.BeeperVolume != App.Current.AudioSystem!.BeeperVolume)
        {
            App.Current!.AudioSystem!.BeeperVolume = App.Current.Settings.BeeperVolume;
            App.Current.AudioSystem.SetBeeperVolume(App.Current.AudioSystem.BeeperVolume);
        }

        if (App.Current.Settings.SoundVolume != App.Current.AudioSystem.SoundVolume)
        {
            App.Current.AudioSystem.SoundVolume = App.Current.Settings.SoundVolume;
            App.Current.AudioSystem.SetAlertSoundVolume(App.Current.AudioSystem.SoundVolume);
        }

        App.Current.Settings.SaveVolumeSettings();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        App.Current!.LocationServiceStopped -= OnLocationServiceStopped;
    }

    public override bool OnOptionsItemSelected(IMenuItem item)
    {
        switch (item.ItemId)
        {
            case Android.Resource.Id.Home:
                Finish();
                return true;

            default:
                return base.OnOptionsItemSelected(item);
        }
    }

    private void OnSpeechVolumeProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // Progress 55 becomes 0.55, shown with the P0 percent format. The value goes to the
            // audio system right away, unlike sound and beeper.
            float val = e.Progress / 100f;

            App.Current!.Settings!.VoiceVolume = val;
            App.Current!.AudioSystem!.VoiceVolume = val;

            SpeechVolumeLabel.Text = val.ToString("P0");
        }
    }

    private void OnSoundVolumeProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // Only Settings changes here; OnPause passes the value to the audio system when it
            // differs.
            float val = e.Progress / 100f;

            App.Current!.Settings!.SoundVolume = val;

            SoundVolumeLabel.Text = val.ToString("P0");
        }
    }

    private void OnBeeperVolumeProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // Only Settings changes here; OnPause applies it through SetBeeperVolume.
            float val = e.Progress / 100f;

            App.Current!.Settings!.BeeperVolume = val;

            BeeperVolumeLabel.Text = val.ToString("P0");
        }
    }
}
