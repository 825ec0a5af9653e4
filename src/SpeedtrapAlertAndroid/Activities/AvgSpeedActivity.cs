using Android.App;
using Android.OS;
using Android.Views;
using Android.Widget;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.International;
using System;

namespace SpeedtrapAlertAndroid.Activities;

/// <summary>
/// Activity for configuration of average speed measurement preferences.
/// </summary>
[Activity(Label = "@string/avgspeed_title", Name = "com.braveria.speedtrapalert.AvgSpeedActivity", Exported = true)]
[IntentFilter(["com.braveria.speedtraps.settings.avgspeed"], Categories = ["android.intent.category.DEFAULT"])]
public class AvgSpeedActivity : BaseActivity
{
    RadioGroup RadioButtonsGroup;
    RadioButton FullMode;
    RadioButton ResetAvgSpeed;
    RadioButton NoAction;
    CheckBox Beeper;
    CheckBox OnlyLegalSpeed;
    CheckBox TreatIGOType4AsStart;

    /// <summary>
    /// Resource ID of the layout file associated with this activity.
    /// </summary>
    private const int RES_ID_LAYOUT_ACTIVITY = 0x7f0c0024;

    /// <summary>
    /// Gets resource id of the layout file associated with this activity.
    /// </summary>
    protected override int LayoutResource
        => RES_ID_LAYOUT_ACTIVITY;

    /// <summary>
    /// Called when the avg speed activity is starting.
    /// </summary>
    /// <param name="savedInstanceState"><see cref="Bundle"/> that stores current state of the activity.</param>
    protected override void OnCreate(Bundle savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        // Controls
        RadioButtonsGroup = FindViewById<RadioGroup>(Resource.Id.avgspeed_radiogroup);
        FullMode = FindViewById<RadioButton>(Resource.Id.avgspeed_radiogroup_full);
        ResetAvgSpeed = FindViewById<RadioButton>(Resource.Id.avgspeed_radiogroup_reset);
        NoAction = FindViewById<RadioButton>(Resource.Id.avgspeed_radiogroup_noaction);
        Beeper = FindViewById<CheckBox>(Resource.Id.avgspeed_beeper);
        OnlyLegalSpeed = FindViewById<CheckBox>(Resource.Id.avgspeed_onlylegalspeed);
        TreatIGOType4AsStart = FindViewById<CheckBox>(Resource.Id.avgspeed_igo4section_start);

        // Visualize settings
        switch (App.Current.Settings.AvgSpeedMode)
        {
            // Stored mode values map as 0 = no action, 1 = reset, 2 = full monitoring; the same
            // numbers are written back in OnRadioButtonsGroupCheckedChange. Any other stored value
            // leaves every radio button unchecked.
            case 0:
                NoAction.Checked = true;
                break;
            case 1:
                ResetAvgSpeed.Checked = true;
                break;
            case 2:
                FullMode.Checked = true;
                break;
        }

        Beeper.Checked = App.Current.Settings.AvgSpeedBeeper;
        // The three option checkboxes can only be used in full mode (2), matching the enable rules
        // applied when the radio selection changes.
        Beeper.Enabled = App.Current.Settings.AvgSpeedMode == 2;
        OnlyLegalSpeed.Checked = App.Current.Settings.AvgSpeedOnlyLegalSpeed;
        OnlyLegalSpeed.Enabled = App.Current.Settings.AvgSpeedMode == 2;
        TreatIGOType4AsStart.Checked = App.Current.Settings.TreatIGO4AsSectionStart;
        TreatIGOType4AsStart.Enabled = App.Current.Settings.AvgSpeedMode == 2;
        // The legal-speed option is shown when the region displays illegal speed or at least one
        // road network file is loaded; otherwise it is removed from the layout entirely.
        bool showLegalSpeedControl = RegionalPreferences.DisplayIllegalSpeed(App.Current.RegionSystem.Region) || App.Current.RoadNetworkManager.Files.Count > 0;
        OnlyLegalSpeed.Visibility = showLegalSpeedControl ? ViewStates.Visible : ViewStates.Gone;

        // Event handlers
        RadioButtonsGroup.CheckedChange += OnRadioButtonsGroupCheckedChange;
        // Handlers are attached only after the controls are initialised, so setting Checked above
        // does not write or save settings.
        Beeper.CheckedChange += OnBeeperCheckedChange;
        OnlyLegalSpeed.CheckedChange += OnOnlyLegalSpeedCheckedChange;
        TreatIGOType4AsStart.CheckedChange += OnTreatIGOType4AsStartCheckedChange;
        // This subscription must be removed in OnDestroy, or the app-level event keeps a reference
        // to the finished activity.
        App.Current.LocationServiceStopped += OnLocationServiceStopped;

        // Update status bar color
        // In Android 15 and higher userlevels this is not necessary since edge-to-edge is enforced
        Window.AddFlags(WindowManagerFlags.DrawsSystemBarBackgrounds);

        // Exit from edge-to-edge
        ExitEdgeToEdge(Resource.Id.main);
    }

    /// <summary>
    /// Called when the avg speed activity is being destroyed.
    /// </summary>
    protected override void OnDestroy()
    {
        base.OnDestroy();

        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
    }

    /// <summary>
    /// Called when an item in the avg speed activity options menu has been selected.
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
    /// Called when the checked radio button has changed.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="RadioGroup.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnRadioButtonsGroupCheckedChange(object? sender, RadioGroup.CheckedChangeEventArgs e)
    {
        switch (e.CheckedId)
        {
            case Resource.Id.avgspeed_radiogroup_full:
                // The setting and the live warning system are updated together, so the change
                // takes effect at once without a restart.
                App.Current.Settings.AvgSpeedMode = 2;
                App.Current.WarningSystem.SectionsMode = AvgSpeedSectionProcessing.ControlAverage;
                // Enable checkbox controls only in full mode
                Beeper.Enabled = true;
                OnlyLegalSpeed.Enabled = true;
                TreatIGOType4AsStart.Enabled = true;
                break;
            case Resource.Id.avgspeed_radiogroup_reset:
                App.Current.Settings.AvgSpeedMode = 1;
                // Leaving full mode stops any running section control, passing the processing mode
                // that replaces it.
                App.Current.WarningSystem.StopAverageSpeedControl(AvgSpeedSectionProcessing.ResetAverage);
                // Disable checkbox controls only in full mode
                Beeper.Enabled = false;
                OnlyLegalSpeed.Enabled = false;
                TreatIGOType4AsStart.Enabled = false;
                break;
            case Resource.Id.avgspeed_radiogroup_noaction:
                App.Current.Settings.AvgSpeedMode = 0;
                App.Current.WarningSystem.StopAverageSpeedControl(AvgSpeedSectionProcessing.None);
                // Disable checkbox controls only in full mode
                Beeper.Enabled = false;
                OnlyLegalSpeed.Enabled = false;
                TreatIGOType4AsStart.Enabled = false;
                break;
        }

        // Save settings
        App.Current.Settings.SaveAvgSpeedSettings();
    }

    /// <summary>
    /// Called when the beeper checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnBeeperCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
    {
        App.Current.Settings.AvgSpeedBeeper = e.IsChecked;
        App.Current.WarningSystem.SectionBeeper = e.IsChecked;

        // Save settings
        App.Current.Settings.SaveAvgSpeedSettings();
    }

    /// <summary>
    /// Called when the only legal speed checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnOnlyLegalSpeedCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
    {
        App.Current.Settings.AvgSpeedOnlyLegalSpeed = e.IsChecked;
        App.Current.WarningSystem.SectionOnlyLegalSpeed = e.IsChecked;

        // Save settings
        App.Current.Settings.SaveAvgSpeedSettings();
    }

    /// <summary>
    /// Called when the "Treat IGO Type 4 as START" checkbox changed state.
    /// </summary>
    /// <param name="sender">Source of the event.</param>
    /// <param name="e">The <see cref="CompoundButton.CheckedChangeEventArgs"/> instance containing the event data.</param>
    void OnTreatIGOType4AsStartCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
    {
        App.Current.Settings.TreatIGO4AsSectionStart = e.IsChecked;
        // The static flag on Speedtrap is updated as well as the setting, so the change applies
        // process-wide.
        BraveRia.SpeedtrapAlert.Speedtraps.Speedtrap.TreatIGO4AsSectionStart = e.IsChecked;

        // Change speedtrap type
        if (e.IsChecked)
        {
            // Checking and unchecking swap the same two type codes in opposite directions, so
            // toggling twice restores the loaded traps. Only non-proprietary databases are
            // changed.
            App.Current.DetectionSystem.ChangeSpeedtrapsType(App.Current.RadarSourcesManager.NonProprietaryDatabases, 4, 100010);
        }
        else
        {
            App.Current.DetectionSystem.ChangeSpeedtrapsType(App.Current.RadarSourcesManager.NonProprietaryDatabases, 100010, 4);
        }

        // Save settings
        App.Current.Settings.SaveAvgSpeedSettings();
    }
}
