/*
 * Edits the speed tolerance margins and the kinds of check they apply to. OnCreate converts each
 * stored setting into a seek bar position and a label, clamping values to what the bars can show,
 * and only then attaches the change handlers. Each handler acts on user moves: it converts the
 * position back into a setting, copies it at once into App.Current.WarningSystem.Tolerance and
 * refreshes its label. Settings hold the metric value; the non-metric path multiplies by
 * 0.621371192237334 for display and divides by it when storing. OnPause persists the tolerance
 * settings.
 */
using System;

using Android.Views;
using Android.Widget;
using Android.Runtime;
using Android.Locations;

using BraveRia.SpeedtrapAlert;

namespace SpeedtrapAlertAndroid.Activities;


[Activity(Label = "@string/tolerance_title"
        , Name = "com.braveria.speedtrapalert.ToleranceActivity"
        , Exported = true)]
[IntentFilter(["com.braveria.speedtraps.settings.tolerance"],
        Categories = [Android.Content.Intent.CategoryDefault])]
public class ToleranceActivity : BaseActivity
{
    private const int RES_ID_LAYOUT_ACTIVITY = Resource.Layout.Tolerance;

    private TextView Margin1SpeedLabel;
    private SeekBar Margin1Speed;

    private TextView Margin1PercentLabel;
    private SeekBar Margin1Percent;

    private TextView Margin2ThresholdLabel;
    private SeekBar Margin2Threshold;

    private TextView Margin2PercentLabel;
    private SeekBar Margin2Percent;

    private CheckBox ApplyToRadars;
    private CheckBox ApplyToAvgSpeed;

    protected override int LayoutResource => RES_ID_LAYOUT_ACTIVITY;

    protected override void OnCreate(Android.OS.Bundle? savedInstanceState)
    {
        base.OnCreate(savedInstanceState);

        Margin1SpeedLabel = FindViewById<TextView>(Resource.Id.margin1_speed_value)!;
        Margin1Speed = FindViewById<SeekBar>(Resource.Id.margin1_speed)!;
        Margin1PercentLabel = FindViewById<TextView>(Resource.Id.margin1_perc_value)!;
        Margin1Percent = FindViewById<SeekBar>(Resource.Id.margin1_perc)!;
        Margin2ThresholdLabel = FindViewById<TextView>(Resource.Id.margin2_treshold_value)!;
        Margin2Threshold = FindViewById<SeekBar>(Resource.Id.margin2_treshold)!;
        Margin2PercentLabel = FindViewById<TextView>(Resource.Id.margin2_perc_value)!;
        Margin2Percent = FindViewById<SeekBar>(Resource.Id.margin2_perc)!;
        ApplyToRadars = FindViewById<CheckBox>(Resource.Id.appliesto_radars)!;
        ApplyToAvgSpeed = FindViewById<CheckBox>(Resource.Id.appliesto_avgspeedzones)!;

        // Every speed bar uses a different maximum and offset depending on this flag.
        bool isMetricUnits = App.Current!.RegionSystem!.Units == UnitsType.Metric;

        // Margin 1
        Margin1Speed.Max = isMetricUnits ? 35 : 23;

        Margin1SpeedLabel.Text = string.Format("{0}{1:F0} {2}",
            (App.Current!.Settings!.ToleranceMargin1Speed >= 0 ? "+" : string.Empty),
            isMetricUnits ? App.Current.Settings.ToleranceMargin1Speed : App.Current.Settings.ToleranceMargin1Speed * 0.621371192237334,
            App.Current.RegionSystem!.SpeedUnits);

        // The bar position is the margin plus an offset so negative margins fit. Metric uses +5 on
        // a maximum of 35 to cover -5..+30; non-metric uses +3 on 23 to cover -3..+20. For
        // example, a stored metric margin of 10 gives progress 15.
        double val = isMetricUnits ? App.Current.Settings.ToleranceMargin1Speed + 5 : App.Current.Settings. ToleranceMargin1Speed * 0.621371192237334 + 3;

        Margin1Speed.Progress = (int)Math.Round(val);

        // Fraction to percent, clamped to -5..20 and shifted by 5 for the bar: a stored 0.1
        // becomes 10 and progress 15.
        val = App.Current.Settings.ToleranceMargin1Percent * 100;

        //from -5 to 20%
        if (val > 20)
            val = 20;
        else if (val < -5)
            val = -5;

        Margin1PercentLabel.Text = string.Format("{0}{1:F0} %",
            (val >= 0 ? "+" : string.Empty),
            val);

        Margin1Percent.Progress = (int)Math.Round(val + 5);

        // Margin 2

        Margin2Threshold.Max = isMetricUnits ? 12 : 15;

        // Positive infinity means no threshold: the bar goes to its last position (12 or 15),
        // which the handler reads back as infinity.
        val = App.Current.Settings.ToleranceMargin2Threshold;
        if (double.IsPositiveInfinity(val))
        {
            Margin2Threshold.Progress = isMetricUnits ? 12 : 15;
            Margin2ThresholdLabel.Text = GetString(Resource.String.speedmargin_infinity);
        }
        else
        {
            if (isMetricUnits)
            {
                // Rounds to the nearest 10 and clamps to 50..160, so val/10 - 5 gives 0..11, below
                // the infinity position. For example, 87 rounds to 90, which gives progress 4.
                val = Math.Round(val / 10) * 10;

                //from 50 to 160 km/h
                if (val > 160)
                    val = 160;
                else if (val < 50)
                    val = 50;

                Margin2Threshold.Progress = (int)(val / 10) - 5;
            }
            else
            {
                // The scaled value is rounded to the nearest 5 and clamped to 30..100, so val/5 -
                // 6 gives 0..14. For example, a stored 112.65 scales to 70, which gives progress
                // 8.
                val = Math.Round(val * 0.621371192237334 / 5) * 5;

                //from 30 to 100 mph
                if (val > 100)
                    val = 100;
                else if (val < 30)
                    val = 30;

                Margin2Threshold.Progress = (int)(val / 5) - 6;
            }

            Margin2ThresholdLabel.Text = string.Format("{0:F0} {1}", val, App.Current.RegionSystem.SpeedUnits);
        }

        val = App.Current.Settings.ToleranceMargin2Percent * 100;

        //from -5 to 20%
        if (val > 20)
            val = 20;
        else if (val < -5)
            val = -5;

        Margin2PercentLabel.Text = string.Format("{0}{1:F0} %",
            (val >= 0 ? "+" : string.Empty),
            val);

        Margin2Percent.Progress = (int)Math.Round(val + 5);

        // ToleranceUsage is a bit set, and each box shows whether its flag bit is present.
        var tolerance_usage = (uint)App.Current.Settings.ToleranceUsage;
        ApplyToRadars.Checked = (tolerance_usage & (uint)Tolerance.Usage.Radars) != 0;
        ApplyToAvgSpeed.Checked = (tolerance_usage & (uint)Tolerance.Usage.AvgSpeedCheck) != 0;

        // display activity edge-to-edge
        Window!.AddFlags(WindowManagerFlags.LayoutNoLimits);
        ExitEdgeToEdge(Resource.Id.activity_root);

        // Handlers are attached after the initial Progress and Checked values are set, so that
        // setup does not write back into the settings.
        Margin1Speed.ProgressChanged += OnMargin1SpeedProgressChanged;
        Margin1Percent.ProgressChanged += OnMargin1PercentProgressChanged;

        Margin2Threshold.ProgressChanged += OnMargin2ThresholdProgressChanged;
        Margin2Percent.ProgressChanged += OnMargin2PercentProgressChanged;

        ApplyToRadars.CheckedChange += OnApplyToRadarsCheckedChange;
        ApplyToAvgSpeed.CheckedChange += OnApplyToAvgSpeedCheckedChange;

        App.Current.LocationServiceStopped += OnLocationServiceStopped;
    }

    /// <summary>
    /// The handlers change Settings in memory; they are saved here, when the screen leaves the
    /// foreground.
    /// </summary>
    protected override void OnPause()
    {
        base.OnPause();

        App.Current!.Settings!.SaveToleranceSettings();
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();

        App.Current.LocationServiceStopped -= OnLocationServiceStopped;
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

    /// <summary>
    /// Reverses the OnCreate mapping. Metric progress 15 gives +10, stored as it is. Non-metric
    /// progress 8 gives +5, stored as 5 / 0.621371192237334, about 8.05.
    /// </summary>
    private void OnMargin1SpeedProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            double val;

            if (App.Current!.RegionSystem!.Units == UnitsType.Metric)
            {
                val = -5 + e.Progress;
                App.Current.Settings!.ToleranceMargin1Speed = val;
            }
            else
            {
                val = -3 + e.Progress;
                App.Current.Settings!.ToleranceMargin1Speed = val / 0.621371192237334;
            }

            // The warning system gets the new value immediately, before the settings are saved in
            // OnPause.
            App.Current.WarningSystem!.Tolerance.Margin1AsSpeed = App.Current.Settings!.ToleranceMargin1Speed;

            Margin1SpeedLabel.Text = string.Format("{0}{1:F0} {2}", (val >= 0 ? "+" : string.Empty), val, App.Current.RegionSystem.SpeedUnits);
        }
    }

    private void OnMargin1PercentProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // Progress is shifted back by 5 and stored as a fraction: progress 15 becomes 10
            // percent, stored as 0.10.
            var val = e.Progress - 5;

            App.Current!.Settings!.ToleranceMargin1Percent = val / 100d;

            App.Current.WarningSystem!.Tolerance.Margin1AsPercent = App.Current.Settings.ToleranceMargin1Percent;

            Margin1PercentLabel.Text = string.Format("{0}{1:F0} %", (val >= 0 ? "+" : string.Empty), val);
        }
    }

    private void OnMargin2ThresholdProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // The last position means no threshold, so positive infinity is stored in both the
            // settings and the warning system.
            if (e.Progress == e.SeekBar!.Max)
            {
                App.Current!.Settings!.ToleranceMargin2Threshold = double.PositiveInfinity;
                App.Current.WarningSystem!.Tolerance.Margin2Threshold = double.PositiveInfinity;

                Margin2ThresholdLabel.Text = GetString( Resource.String.speedmargin_infinity);
            }
            else
            {
                double val;

                if (App.Current!.RegionSystem!.Units == UnitsType.Metric)
                {
                    // Inverts the OnCreate rounding: metric progress 4 gives 90. Non-metric
                    // progress 8 gives 70, stored as about 112.65.
                    val = e.Progress * 10 + 50;
                    App.Current.Settings!.ToleranceMargin2Threshold = val;
                }
                else
                {
                    val = e.Progress * 5 + 30;
                    App.Current.Settings!.ToleranceMargin2Threshold = val / 0.621371192237334;
                }

                App.Current.WarningSystem!.Tolerance.Margin2Threshold = App.Current.Settings.ToleranceMargin2Threshold;

                Margin2ThresholdLabel.Text = string.Format("{0:F0} {1}", val, App.Current.RegionSystem.SpeedUnits);
            }
        }
    }

    private void OnMargin2PercentProgressChanged(object? sender, SeekBar.ProgressChangedEventArgs e)
    {
        if (e.FromUser)
        {
            // Same mapping as margin 1: progress minus 5 percent, stored as a fraction.
            var val = e.Progress - 5;

            App.Current!.Settings!.ToleranceMargin2Percent = val / 100.0;

            App.Current!.WarningSystem!.Tolerance.Margin2AsPercent = App.Current.Settings.ToleranceMargin2Percent;

            Margin2PercentLabel.Text = string.Format("{0}{1:F0} %", (val >= 0 ? "+" : string.Empty), val);
        }
    }

    /// <summary>
    /// Checking sets the Radars bit; unchecking masks the usage down to the AvgSpeedCheck bit
    /// alone. The result is then passed to the warning system as a Tolerance.Usage value.
    /// </summary>
    private void OnApplyToRadarsCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
    {
        if (e.IsChecked)
        {
            App.Current!.Settings!.ToleranceUsage |= (int)Tolerance.Usage.Radars;
        }
        else
        {
            App.Current!.Settings!.ToleranceUsage &= (int)Tolerance.Usage.AvgSpeedCheck;
        }

        App.Current.WarningSystem!.Tolerance.AppliesTo = (Tolerance.Usage)App.Current.Settings.ToleranceUsage;
    }

    /// <summary>
    /// Mirrors the radars box: checking sets AvgSpeedCheck, and unchecking masks the usage down to
    /// the Radars bit alone.
    /// </summary>
    private void OnApplyToAvgSpeedCheckedChange(object? sender, CompoundButton.CheckedChangeEventArgs e)
    {
        if (e.IsChecked)
        {
            App.Current!.Settings!.ToleranceUsage |= (int)Tolerance.Usage.AvgSpeedCheck;
        }
        else
        {
            App.Current!.Settings!.ToleranceUsage &= (int)Tolerance.Usage.Radars;
        }

        App.Current.WarningSystem!.Tolerance.AppliesTo = (Tolerance.Usage)App.Current.Settings.ToleranceUsage;
    }
}
