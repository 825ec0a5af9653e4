/*
 * Manages the floating warning windows. UpdatePopup keeps one popup matching the primary warning,
 * and FillPopup writes the primary's name, pictogram, distance, progress, limits and the other
 * warnings into it. TestPopup builds a separate, draggable sample window from a made-up speedtrap.
 * CreatePopup picks the layout by the alert's window type through PopupLayouts. Cancelling the
 * live popup silences its warning and removes the window, and BackgroundMode is passed both to new
 * windows and to the one showing.
 */
using Android.Content;
using Android.Views;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Alerts;
using BraveRia.SpeedtrapAlert.Speedtraps;
using BraveRia.SpeedtrapAlert.Warning;
using SpeedtrapAlertAndroid.Graphics;
using SpeedtrapAlertAndroid.UIHelpers;

namespace SpeedtrapAlertAndroid.Warning
{
    /// <summary>
    /// The popup window of the primary warning and the test popup.
    /// </summary>
    public partial class WarningSystem
    {
        /// <summary>
        /// The popup layouts by WarningWindowType.
        /// </summary>
        protected static readonly int[] PopupLayouts = new int[]
        {
            0,
            Resource.Layout.window_warning_basic,
            Resource.Layout.window_warning_text,
            Resource.Layout.window_warning_horizontal,
            Resource.Layout.window_warning_vertical,
            Resource.Layout.window_warning_small_horizontal,
            Resource.Layout.window_warning_small_vertical,
        };

        protected WarningWindow _Popup;
        protected WarningWindow _TestPopup;
        protected bool _BackgroundMode;

        /// <summary>
        /// The app is in the background: popups take their background place.
        /// </summary>
        public bool BackgroundMode
        {
            get { return _BackgroundMode; }
            set
            {
                _BackgroundMode = value;
                // CreatePopup reads the stored flag for new windows, while the popup already
                // showing is told on the UI thread; the null check skips this when there is none.
                RunOnUIThread(() => _Popup?.AdjustMode(value));
            }
        }

        /// <summary>
        /// Shows a sample warning 750 m before a speedtrap with limit 50 under the alert, with the
        /// message as its name. It can be dragged; closed (tapped twice) after a move, its place
        /// and window type become those of every alert.
        /// </summary>
        public void TestPopup(Context context, Alert alert, string message)
        {
            RunOnUIThread(() =>
            {
                // Any earlier test popup is removed first, so a repeated test replaces the old
                // sample.
                _TestPopup = _TestPopup?.RemoveWindow();
                var speedtrap = new Speedtrap { Id = "test", SpeedtrapType = (int)POITypeCode.FixedSpeedCamera, Alert = alert, SpeedLimit = 50, Distance = 750 };
                // DetectedAt is the alert's first warning distance in the current region units,
                // while the speedtrap itself sits 750 m ahead.
                var warning = new SpeedtrapWarning { Id = speedtrap.Id, Speedtrap = speedtrap, SpeedLimit = 50, DetectedAt = Alert.FirstWarningDistanceMetric(alert, RegionSystem.Units) };
                _TestPopup = CreatePopup(context, warning, alert, true);
                if (_TestPopup == null)
                    return;
                FillPopup(_TestPopup, new List<SpeedtrapWarning> { warning }, 0, message);
                // Closing the sample removes it, and it stores its window settings in the alert
                // list and saves them only when the window was moved off its default position.
                _TestPopup.Cancelled += (s, e) =>
                {
                    _TestPopup = _TestPopup?.RemoveWindow();
                    if (!alert.DefaultWindowPosition)
                    {
                        _AlertsManager.ApplyPopupWindow(alert);
                        _AlertsManager.SaveAlertsList();
                    }
                };
            });
        }

        partial void UpdatePopup(IList<SpeedtrapWarning> warnings, int primary)
        {
            // No popup is shown while the HUD is active or when the primary warning is not to be
            // visualized.
            var warning = primary >= 0 && !HUDIsActive && warnings[primary].Visualize ? warnings[primary] : null;
            // The popup is rebuilt rather than refilled when the warning goes away, another
            // warning becomes primary, or the limit sign's visibility no longer matches. For
            // example, a window created with its limit view hidden is rebuilt once the warning
            // gets a limit above 0, because FillPopup sets the limit text but never changes that
            // view's visibility.
            if (_Popup != null && (warning == null || _Popup.PrimaryWarning != warning || (_Popup.SpeedLimit != null && (warning.SpeedLimit > 0) != (_Popup.SpeedLimit.Visibility != ViewStates.Gone))))
                RemovePopup();
            if (warning == null)
                return;
            if (_Popup == null)
            {
                _Popup = CreatePopup(_Context, warning, null, false);
                if (_Popup == null)
                    return;
                _Popup.Cancelled += OnPopupCancelled;
            }
            FillPopup(_Popup, warnings, primary, null);
        }

        protected void RemovePopup()
        {
            // Detaching the handler stops a removed window's later Cancelled events from reaching
            // OnPopupCancelled.
            _Popup.Cancelled -= OnPopupCancelled;
            _Popup = _Popup.RemoveWindow();
        }

        /// <summary>
        /// The driver closed the popup: its warning is silenced.
        /// </summary>
        protected void OnPopupCancelled(object sender, SpeedtrapWarning warning)
        {
            warning.NoWarning = true;
            // The warning is silenced even when the sender is no longer the current popup, but
            // only the current popup is removed.
            if (_Popup == sender)
                RemovePopup();
        }

        protected WarningWindow CreatePopup(Context context, SpeedtrapWarning warning, Alert demoModeAlert, bool moveable)
        {
            // A speedtrap with no alert uses the WithText type. The type indexes PopupLayouts,
            // where entry 0 holds no layout.
            int type = warning.Speedtrap.Alert?.PopupWindowType ?? (int)WarningWindowType.WithText;
            return WarningWindow.Create(PopupLayouts[type], _Settings.ColorPopups ? AlertColor(warning.Speedtrap) : 0, _Settings.PopupsSize, context,
                warning, demoModeAlert, BackgroundMode, _Settings.ScreenWakeUpByPopups, moveable);
        }

        /// <summary>
        /// The primary warning in the window's views (the time left in time-to-camera mode), red
        /// while speeding at the speedtrap or above the section's average, and the others in its
        /// secondary places.
        /// </summary>
        protected void FillPopup(WarningWindow window, IList<SpeedtrapWarning> warnings, int primary, string name)
        {
            var warning = warnings[primary];
            var s = warning.Speedtrap;
            // The speed falls back to 0 when no location is known.
            double speed = _Location?.KalmanSpeed ?? 0;
            if (window.AlertName != null)
            {
                window.AlertName.PrimaryText = name ?? _AlertsManager.SpeedtrapName(s);
                window.AlertName.SecondaryText = s.Description;
            }
            if (window.Pictogram != null)
            {
                window.Pictogram.Icon = Pictogram(s);
                // Section warnings use the flag modifier. Otherwise a negative marker index, or a
                // missing modifier list, leaves the pictogram without a modifier.
                int modifier = warning.Section != null ? GraphicSystem.MODIFIER_INDEX_FLAG : GraphicSystem.MarkerModifierIndex(s);
                window.Pictogram.Modifier = modifier >= 0 ? _GraphicSystem.MarkerModifiers?[modifier] : null;
            }
            window.SmallPictogram?.SetImageBitmap(Pictogram(s));
            window.Distance?.SetDistance(DistanceText(warning, speed), ' ');
            if (window.Progress != null)
                window.Progress.Progress = warning.Progress;
            if (window.SpeedLimit != null && warning.SpeedLimit > 0)
                window.SpeedLimit.SpeedLimit = warning.SpeedLimit.ToString("F0");
            if (window.AvgSpeed != null)
            {
                window.AvgSpeed.Visibility = warning.Section != null ? ViewStates.Visible : ViewStates.Gone;
                if (warning.Section != null)
                {
                    // The section's average speed is kept in metric units and is converted to the
                    // region's units, then formatted with no decimals.
                    window.AvgSpeed.Speed = Alert.FromMetricSpeed(warning.Section.AverageSpeed, RegionSystem.Units).ToString("F0");
                    window.AvgSpeed.Units = RegionSystem.SpeedUnits;
                    window.AvgSpeed.AlertState = warning.AverageSpeedAlert != AlertLevel.Zero;
                }
            }
            // The whole window turns red only on a High overspeed or average-speed level; any
            // non-zero average-speed level marks just the average-speed view.
            window.AlertState = warning.OverspeedAlert == AlertLevel.High || warning.AverageSpeedAlert == AlertLevel.High;

            int used = 0;
            // Secondary slots are filled in list order, skipping the primary, up to
            // MAX_SECONDARY_ALERTS. For example, with 4 warnings, primary 1 and a maximum of 2,
            // warnings 0 and 2 fill slots 0 and 1, and warning 3 is left out.
            for (int i = 0; i < warnings.Count && used < WarningWindow.MAX_SECONDARY_ALERTS; i++)
            {
                if (i != primary)
                    window.SetSecondaryAlert(used++, Pictogram(warnings[i].Speedtrap), RegionSystem.ConvertAndFormatDistance(warnings[i].DistanceToDisplay, true, ' '));
            }
            // Slots from used onward are cleared so entries from an earlier, longer list do not
            // stay on screen.
            window.ClearSecondaryAlerts(used);
        }

        /// <summary>
        /// The distance to the warning's speedtrap, or the time left in time-to-camera mode.
        /// </summary>
        protected string DistanceText(SpeedtrapWarning warning, double speed) =>
            _TimeToCameraMode && warning.Section == null ? RegionSystem.FormatTime(warning.TimeLeftToDisplay(speed), true, ' ') :
                RegionSystem.ConvertAndFormatDistance(warning.DistanceToDisplay, true, ' ');
    }
}
