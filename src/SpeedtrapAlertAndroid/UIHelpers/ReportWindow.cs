/*
 * Shows a floating overlay where the user picks a point-of-interest type and a direction and sends
 * a report for the current location. Create builds and attaches the window and wires the send
 * button, the back button, the outside-touch cancel and the POI list. When a speed reading is
 * present it also starts a one-second timer that drains a bar indicator. Results leave through
 * ReportPost, carrying the chosen type, direction, location and speed limit, or through
 * ReportCancelled. The window stays on screen until the owner calls RemoveWindow.
 */
using System;
using System.Threading;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.RecyclerView.Widget;
using BraveRia.SpeedtrapAlert;
using Android.Content;
using SpeedtrapAlertAndroid.Display;
using Android.Graphics;
using SpeedtrapAlertAndroid.CustomViews;

namespace SpeedtrapAlertAndroid.UIHelpers
{
    /// <summary>
    /// Report payload; Auto is true only when the countdown sent the report without a tap.
    /// </summary>
    public class RealtimeReportPostEventArgs
    {
        public int POITypeCode { get; set; }

        public int DirectionType { get; set; }

        public bool Auto { get; set; }

        public AleLocation Location { get; set; }

        public double SpeedLimit { get; set; }
    }

    public class ReportWindow
    {
        protected POIsToReportListAdapter Adapter;
        protected POIToReport[] Items;
        protected AleLocation Location;
        protected Context Context;
        protected int Selection;
        protected bool AutoSend;
        protected double SpeedLimit;
        protected BarIndicator Progress;
        /// <summary>
        /// Fraction of the bar removed on each timer tick; Create overwrites the default whenever
        /// it starts the timer.
        /// </summary>
        protected float _ProgressDecrement = 0.1f;

        protected Timer _Timer;

        #region Windows

        public IWindowManager WindowManager { get; set; }

        public View Layout { get; set; }

        public RecyclerView POIList { get; set; }

        public TextView POIName { get; set; }

        #endregion
        #region Events

        public event EventHandler<RealtimeReportPostEventArgs> ReportPost;
        public event EventHandler ReportCancelled;

        #endregion

        /// <summary>
        /// Returns null when the window manager refuses the overlay, so callers must check the
        /// result before subscribing to events.
        /// </summary>
        public static ReportWindow Create(int resId, Context context,
            POIToReport[] items, AleLocation location,
            double speedLimit, bool autoSend)
        {
            IWindowManager wm = context.GetSystemService(Context.WindowService).JavaCast<IWindowManager>();
            
            Metrics metrics = new Metrics(context, wm);

            float density = metrics.Density;
            // Width is the shorter screen side minus 5 dp on each side. With density 2 on a 1080
            // by 2340 screen that gives 1080 - 20 = 1060 pixels, and the height of 250 dp gives
            // 500 pixels.
            int width = (metrics.WidthPixels < metrics.HeightPixels ? metrics.WidthPixels : metrics.HeightPixels)
                - (int)(5 * metrics.Density * 2);
            int height = (int)(250 * metrics.Density);

            View layout = LayoutInflater.From(context).Inflate(resId, null);

            FocusableLayout flout = new FocusableLayout(context);
            flout.AddView(layout, new ViewGroup.LayoutParams(ViewGroup.LayoutParams.MatchParent, ViewGroup.LayoutParams.MatchParent));

            // NotTouchModal lets touches outside the overlay reach other windows.
            // WatchOutsideTouch still delivers them here as Outside events, which OnLayoutTouch
            // treats as a cancel.
            WindowManagerLayoutParams wmParams = new WindowManagerLayoutParams(
                width,
                height,
                WindowManagerTypes.ApplicationOverlay,
                WindowManagerFlags.NotTouchModal | WindowManagerFlags.WatchOutsideTouch,
                Android.Graphics.Format.Rgba8888)
            {
                X = 0,
                Y = (int)(5 * density),
                Gravity = GravityFlags.Bottom | GravityFlags.CenterHorizontal
            };

            // If adding the overlay throws, the exception is swallowed and Create returns no
            // window.
            try
            {
                wm.AddView(flout, wmParams);
            }
            catch
            {
                return null;
            }

            ReportWindow rwnd = new ReportWindow()
            {
                WindowManager = wm,
                Items = items,
                Location = location,
                SpeedLimit = speedLimit,
                Context = context,
                Selection = 0,
                AutoSend = autoSend,
                Layout = flout
            };

            flout.BackPressed += rwnd.OnBackPressed;
            flout.Touch += rwnd.OnLayoutTouch;

            Button sendButton = layout.FindViewById<Button>(Resource.Id.sendReport);
            if (location != null)
            {
                // The countdown runs only when the speed is not negative; otherwise the window
                // waits for a tap or a cancel.
                if (location.KalmanSpeed >= 0)
                {
                    rwnd.Progress = layout.FindViewById<BarIndicator>(Resource.Id.sendProgress);
                    rwnd.Progress.BarsCount = autoSend ? 10 : 20;
                    rwnd.Progress.Inversed = true;
                    rwnd.Progress.Progress = 1;
                    rwnd.Progress.Visibility = ViewStates.Visible;

                    // One bar per second: auto-send uses 10 bars over 10 s and manual mode 20 bars
                    // over 20 s. The decrement is therefore 1000/10000 = 0.1 or 1000/20000 = 0.05
                    // of the bar per tick.
                    int interval = autoSend ? 10000 : 20000;

                    rwnd._ProgressDecrement = 1000f / interval;

                    rwnd._Timer = new Timer(rwnd.OnTimerTick);
                    // The first tick comes after one second, then one every second.
                    rwnd._Timer.Change(1000, 1000);
                }

                sendButton.Click += rwnd.OnSendClick;
            }
            else
            {
                // Without a location there is nothing to report, so the button is dimmed and never
                // gets a click handler.
                sendButton.Enabled = false;
                sendButton.Alpha = 0.5f;
            }

            ImageButton backButton = layout.FindViewById<ImageButton>(Resource.Id.backButton);
            if (backButton != null)
            {
                backButton.Click += rwnd.OnBackPressed;
            }

            RecyclerView list = layout.FindViewById<RecyclerView>(Resource.Id.poilist);
            POIsToReportListAdapter adapter = new POIsToReportListAdapter() { Items = items };
            // Preselects the item whose type code is 100400 and falls back to the first row when
            // none matches.
            int default_index = Array.FindIndex(items, p => { return p.POIType.Code == 100400; });
            adapter.Selected = default_index < 0 ? 0 : default_index;
            adapter.SelectionChanged += rwnd.OnSelectionChanged;

            list.SetAdapter(adapter);

            rwnd.Selection = default_index;

            rwnd.POIList = list;
            rwnd.POIName = layout.FindViewById<TextView>(Resource.Id.poiName);

            return rwnd;
        }

        /// <summary>
        /// Stops the timer before taking the view out. Afterwards Layout and WindowManager are
        /// null, so any later timer callback posts nothing.
        /// </summary>
        public void RemoveWindow()
        {
            if (_Timer != null)
            {
                _Timer.Change(Timeout.Infinite, Timeout.Infinite);
                _Timer.Dispose();
            }
            
            WindowManager.RemoveView(Layout);
            
            Layout = null;
            WindowManager = null;
        }

        protected void OnSendClick(object sender, EventArgs e)
        {
            if (Location != null)
            {
                RaiseReportPostEvent(new RealtimeReportPostEventArgs()
                {
                    Location = Location,
                    SpeedLimit = SpeedLimit,
                    Auto = false,
                    DirectionType = GetDirectionType(),

                    POITypeCode = Items[Selection].POIType.Code,
                });
            }
        }

        protected void OnBackPressed(object sender, EventArgs e)
        {
            RaiseReportCancelledEvent();
        }

        protected void OnSelectionChanged(object sender, int e)
        {
            Selection = e;

            // Keeps the label in step with the name of the selected type.
            POIName.Text = Items[e].POIType.Name;
        }

        protected void OnLayoutTouch(object sender, View.TouchEventArgs e)
        {
            if (e.Event.Action == MotionEventActions.Outside)
            {
                OnBackPressed(sender, EventArgs.Empty);
            }
        }

        protected int GetDirectionType()
        {
            // The three radio buttons map to 0, 1 and 2. If none is checked, or the layout is
            // gone, the result is 0, the same as the first button.
            RadioButton rDir0 = Layout?.FindViewById<RadioButton>(Resource.Id.directionCross);
            if ((rDir0 != null) && rDir0.Checked)
            {
                return 0;
            }

            RadioButton rDir1 = Layout?.FindViewById<RadioButton>(Resource.Id.directionLeft);
            if ((rDir1 != null) && rDir1.Checked)
            {
                return 1;
            }

            RadioButton rDir2 = Layout?.FindViewById<RadioButton>(Resource.Id.directionRight);
            if ((rDir2 != null) && rDir2.Checked)
            {
                return 2;
            }

            return 0;
        }

        private void OnTimerTick(object state)
        {
            // Timer callbacks run off the UI thread, so the work is posted to the view's thread
            // before any widget is touched.
            Layout?.Post(() =>
            {
                if (Progress != null)
                {
                    Progress.Progress -= _ProgressDecrement;

                    // At zero, the report is sent automatically when auto-send is on and a
                    // location exists; otherwise the window raises a cancel.
                    if (Progress.Progress <= 0)
                    {
                        if (AutoSend && Location != null)
                        {
                            RaiseReportPostEvent(new RealtimeReportPostEventArgs()
                            { 
                                Location = Location,
                                SpeedLimit = SpeedLimit,
                                Auto = true,
                                DirectionType = GetDirectionType(),

                                POITypeCode = Items[Selection].POIType.Code,
                            });
                        }
                        else
                            RaiseReportCancelledEvent();
                    }
                }
            });
        }

        protected void RaiseReportPostEvent(RealtimeReportPostEventArgs e)
        {
            ReportPost?.Invoke(this, e);
        }

        protected void RaiseReportCancelledEvent()
        {
            ReportCancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
