// Stand-in for the device (the host's part): plays the steps of a script on the app running in the Android
// stand-in, as the user's fingers and the phone's receiver would, and prints what the app shows and logs.
using System.Diagnostics;
using System.Globalization;
using Android.App;
using Android.Content;
using Android.Locations;
using Android.StandIn;
using Android.Views;
using Android.Widget;
using AlertDialog = AndroidX.AppCompat.App.AlertDialog;

namespace AndroidHost
{
    public sealed class ScriptRunner : IDisposable
    {
        private readonly TextWriter _Out;
        private readonly string _BaseDirectory;
        private readonly List<string> _Pending = new();
        private readonly ActivityListener _Http;
        private string _Overlays = "";

        public ScriptRunner(TextWriter output, string baseDirectory)
        {
            _Out = output;
            _BaseDirectory = baseDirectory;
            Platform.Logged += OnLogged;

            // HTTP is .NET's own client; its requests are logged as they end, with their whole address.
            AppContext.SetSwitch("System.Net.Http.DisableUriRedaction", true);
            _Http = new ActivityListener
            {
                ShouldListenTo = source => source.Name == "System.Net.Http",
                Sample = (ref ActivityCreationOptions<ActivityContext> _) => ActivitySamplingResult.AllData,
                ActivityStopped = a => Platform.WriteLog("http", $"{a.GetTagItem("http.request.method")} {a.GetTagItem("url.full")} -> {a.GetTagItem("http.response.status_code") ?? a.GetTagItem("error.type")}"),
            };
            ActivitySource.AddActivityListener(_Http);
        }

        /// <summary>Starts the app as the phone does: the [Application] class, then the MainLauncher activity.</summary>
        public void Start()
        {
            var application = Platform.StartApplication();
            _Out.WriteLine("> started " + application.GetType().Name);
            Check(Platform.MainLauncher != null, "the app has no MainLauncher activity");
            var activity = Platform.Launch();
            _Out.WriteLine("> launched " + activity?.GetType().Name);
            Flush();
        }

        /// <summary>Plays the steps, one a line; stops at the first step that fails. False when a step failed or the app crashed.</summary>
        public bool Run(TextReader script)
        {
            string line;
            while ((line = script.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                _Out.WriteLine("> " + line);
                try
                {
                    Step(line);
                }
                catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or FormatException or IOException or InvalidCastException or IndexOutOfRangeException)
                {
                    Flush();
                    _Out.WriteLine("! " + ex.Message);
                    return false;
                }

                Flush();
            }

            return Platform.Crashes.Count == 0;
        }

        private void Step(string line)
        {
            var parts = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            var rest = parts.Length > 1 ? parts[1].Trim() : "";
            var args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (parts[0])
            {
                case "start":
                    StartActivity(args[0], args.Length > 1 ? args[1] : null);
                    break;
                case "tap":
                    Check(Ui.Tap(View(rest)) || Window(rest) is View window && Ui.Touch(window, 0, 0, 0), "nothing happens on a tap of " + rest);
                    break;
                case "menu":
                    Check(Platform.SelectOptionsItem(rest == "home" ? Android.Resource.Id.Home : Id(rest)), "no menu item " + rest);
                    break;
                case "drawer":
                    var navigation = Platform.RunOnUiThread(() => Views(Platform.CurrentActivity?.Window.DecorView).OfType<Google.Android.Material.Navigation.NavigationView>().FirstOrDefault());
                    Check(navigation != null && Ui.SelectNavigationItem(navigation, Id(rest)), "no drawer item " + rest);
                    break;
                case "popup":
                    Check(Ui.SelectPopupItem(Id(rest)), "no popup item " + rest);
                    break;
                case "button":
                    var which = rest switch { "positive" => -1, "negative" => -2, "neutral" => -3, _ => throw new ArgumentException("button positive|negative|neutral") };
                    Check(Ui.TapDialogButton(which), "no dialog button " + rest);
                    break;
                case "pref":
                    var choice = rest.Split('=', 2, StringSplitOptions.TrimEntries);
                    Check(choice.Length > 1 ? Ui.ChoosePreference(choice[0], choice[1]) : Ui.TapPreference(rest), "no preference " + choice[0]);
                    break;
                case "snackbar":
                    Check(Ui.TapSnackbarAction(), "no snackbar action");
                    break;
                case "type":
                    Ui.Type((TextView)View(args[0]), rest.Substring(args[0].Length).Trim());
                    break;
                case "switch":
                    var button = (CompoundButton)View(args[0]);
                    if (button.Checked != (args[1] == "on"))
                    {
                        Ui.Tap(button);
                        Check(button.Checked == (args[1] == "on"), "the switch " + args[0] + " can't be set");
                    }

                    break;
                case "slide":
                    Ui.Slide((SeekBar)View(args[0]), int.Parse(args[1], CultureInfo.InvariantCulture));
                    break;
                case "select":
                    Ui.Select((AdapterView)View(args[0]), int.Parse(args[1], CultureInfo.InvariantCulture));
                    break;
                case "item":
                    Check(Ui.TapListItem((AdapterView)View(args[0]), int.Parse(args[1], CultureInfo.InvariantCulture)), "nothing happens on a tap of item " + rest);
                    break;
                case "reorder":
                    Check(Ui.Drag((AndroidX.RecyclerView.Widget.RecyclerView)View(args[0]), int.Parse(args[1], CultureInfo.InvariantCulture), int.Parse(args[2], CultureInfo.InvariantCulture)), "the list " + args[0] + " can't be dragged");
                    break;
                case "pair":
                    Platform.PairBluetoothDevice(rest.Substring(args[0].Length).Trim(), args[0]);
                    break;
                case "bluetooth":
                    Platform.SetBluetoothConnected(args[0], args[1] == "on");
                    break;
                case "pick":
                    Check(Ui.PickDocument(rest == "cancel" ? null : Path.GetFullPath(rest, _BaseDirectory)), "no document picker open");
                    break;
                case "grant" when rest.Length > 0:
                    Platform.GrantedPermissions.Add(rest.Contains('.') ? rest : "android.permission." + rest);
                    break;
                case "grant":
                case "deny":
                    Check(Platform.AnswerPermissionRequest(parts[0] == "grant"), "no permission request");
                    break;
                case "fix":
                    Fix(Number(args[0]), Number(args[1]), args.Length > 2 ? Number(args[2]) : double.NaN, args.Length > 3 ? Number(args[3]) : double.NaN, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    break;
                case "track":
                    Track(Path.GetFullPath(args[0], _BaseDirectory), args.Length > 1 ? Number(args[1].TrimStart('x')) : 1);
                    break;
                case "network":
                    Platform.NetworkTransport = rest == "none" ? null : Enum.Parse<Android.Net.TransportType>(rest, true);
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(Number(rest)));
                    break;
                case "back":
                    Platform.PressBack();
                    break;
                case "map":
                    Platform.RunOnUiThread(PrintMap);
                    break;
                case "marker":
                    // The marker nearest the point; of markers at one place, the one on top (added last).
                    var marker = Platform.RunOnUiThread(() => ShownMap()?.Markers.Reverse().MinBy(m => Math.Pow(m.Position.Latitude - Number(args[0]), 2) + Math.Pow(m.Position.Longitude - Number(args[1]), 2)));
                    Check(marker != null, "no marker on the map");
                    Platform.RunOnUiThread(() => ShownMap().PerformMarkerClick(marker));
                    break;
                case "pan":
                    var map = Platform.RunOnUiThread(ShownMap) ?? throw new InvalidOperationException("no map on the screen");
                    Platform.RunOnUiThread(() => map.PerformGesture(new Android.Gms.Maps.Model.CameraPosition(new Android.Gms.Maps.Model.LatLng(Number(args[0]), Number(args[1])),
                        args.Length > 2 ? (float)Number(args[2]) : map.CameraPosition.Zoom, map.CameraPosition.Tilt, map.CameraPosition.Bearing)));
                    break;
                case "screen":
                    Platform.RunOnUiThread(PrintScreen);
                    break;
                case "log":
                    foreach (var entry in Platform.Log)
                    {
                        _Out.WriteLine("  " + entry);
                    }

                    break;
                case "press":
                    Check(Ui.LongPress(View(rest)) || Window(rest) is View pressed && Ui.Touch(pressed, 0, 0, 700), "nothing happens on a long press of " + rest);
                    break;
                case "drag":
                    Check(Window(args[0]) is View dragged && Ui.Touch(dragged, (int)Number(args[1]), (int)Number(args[2]), 0), "no window with " + args[0] + " to drag");
                    break;
                case "home":
                    Platform.PressHome();
                    break;
                case "rotate":
                    var landscape = rest == "landscape";
                    Platform.DisplayRotation = landscape ? SurfaceOrientation.Rotation90 : SurfaceOrientation.Rotation0;
                    var configuration = new Android.Content.Res.Configuration { Orientation = landscape ? Android.Content.Res.Orientation.Landscape : Android.Content.Res.Orientation.Portrait };
                    (configuration.ScreenWidthDp, configuration.ScreenHeightDp) = landscape ? (configuration.ScreenHeightDp, configuration.ScreenWidthDp) : (configuration.ScreenWidthDp, configuration.ScreenHeightDp);
                    Platform.ChangeConfiguration(configuration);
                    break;
                case "remove" when rest == "task":
                    Platform.RemoveTask();
                    break;
                case "notification":
                    var notification = Platform.RunningServices.Select(s => s.ForegroundNotification).FirstOrDefault(n => n != null);
                    var intent = rest.Length == 0 ? notification?.ContentIntent : notification?.Actions.FirstOrDefault(a => a.Title == rest).Intent;
                    Check(intent != null, "no notification" + (rest.Length == 0 ? "" : " action " + rest));
                    Platform.RunOnUiThread(intent.Send);
                    break;
                case "widget":
                    var provider = Platform.Application.GetType().Assembly.GetTypes().First(t => typeof(Android.Appwidget.AppWidgetProvider).IsAssignableFrom(t));
                    if (rest == "add")
                    {
                        Platform.AddAppWidget(provider);
                    }
                    else
                    {
                        Check(Platform.RunOnUiThread(() => Android.Appwidget.AppWidgetManager.GetInstance(Platform.Application).ViewsOf(provider)?.PerformClick(Id(rest)) == true), "no widget view " + rest);
                    }

                    Platform.WaitIdle();
                    var views = Android.Appwidget.AppWidgetManager.GetInstance(Platform.Application).ViewsOf(provider);
                    _Out.WriteLine($"  widget: icon alpha {views?.ValueOf(Id("icon"), "setImageAlpha")}");
                    break;
                default:
                    throw new ArgumentException("unknown step " + parts[0]);
            }
        }

        public void Dispose()
        {
            Platform.Logged -= OnLogged;
            _Http.Dispose();
        }

        private void OnLogged(object sender, string line)
        {
            lock (_Pending)
            {
                _Pending.Add(line);
            }
        }

        /// <summary>Prints the log lines written since the last step, and the overlay windows when they changed.</summary>
        private void Flush()
        {
            Platform.WaitIdle();
            string[] lines;
            lock (_Pending)
            {
                lines = _Pending.ToArray();
                _Pending.Clear();
            }

            foreach (var line in lines)
            {
                _Out.WriteLine("  " + line);
            }

            var overlays = Platform.RunOnUiThread(() => string.Join(Environment.NewLine, Platform.Overlays.Select(o => "  overlay: " + Summary(o))));
            if (overlays != _Overlays)
            {
                _Out.WriteLine(overlays.Length > 0 ? overlays : "  overlay: none");
                _Overlays = overlays;
            }
        }

        private static void Check(bool done, string message)
        {
            if (!done)
            {
                throw new InvalidOperationException(message);
            }
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

        private static int Id(string name)
        {
            var id = ResourceTable.IdOf("id", name);
            return id != 0 ? id : throw new ArgumentException("no id " + name);
        }

        /// <summary>The view with the id in the top dialog or the current activity, else in an overlay window.</summary>
        private static View View(string name)
        {
            // ID:N is the N-th view with the id in the top dialog, the screen or an overlay window, as in the rows of a list.
            if (name.Split(':') is [var row, var number])
            {
                return Platform.RunOnUiThread(() => Platform.ShownDialogs.Reverse().Select(d => d.Window.DecorView).Append(Platform.CurrentActivity?.Window.DecorView).Concat(Platform.Overlays.Reverse())
                    .Select(root => Views(root).Where(v => v.Id == Id(row)).ElementAtOrDefault(int.Parse(number) - 1)).FirstOrDefault(v => v != null))
                    ?? throw new InvalidOperationException("no view " + name + " on the screen");
            }

            var id = Id(name);
            return Ui.Find(id)
                ?? Platform.RunOnUiThread(() => Platform.Overlays.Reverse().Select(o => o.FindViewById(id)).FirstOrDefault(v => v != null))
                ?? throw new InvalidOperationException("no view " + name + " on the screen");
        }

        /// <summary>The overlay window that holds the view with the id.</summary>
        private static View Window(string name)
        {
            var id = Id(name);
            return Platform.RunOnUiThread(() => Platform.Overlays.Reverse().FirstOrDefault(o => o.FindViewById(id) != null));
        }

        private static void StartActivity(string name, string data)
        {
            var type = Platform.Application.GetType().Assembly.GetTypes()
                .FirstOrDefault(t => typeof(Android.App.Activity).IsAssignableFrom(t) && (t.Name == name || t.FullName == name));
            var intent = type != null ? new Intent(Platform.Application, type) : new Intent(name, data != null ? Android.Net.Uri.Parse(data) : null);
            intent.AddFlags(ActivityFlags.NewTask);
            Platform.RunOnUiThread(() => Platform.Application.StartActivity(intent));
        }

        /// <summary>A fix of the receiver: speed in km/h, bearing in degrees (NaN when unknown), time in ms since 1970.</summary>
        private static void Fix(double latitude, double longitude, double speed, double bearing, long time)
        {
            // Every fix comes from the GPS provider with a fixed accuracy of 5 metres, unlike a
            // real receiver, whose fixes each carry their own accuracy estimate; the speed given
            // in km/h is stored in metres per second, as Location expects (36 km/h becomes 10
            // m/s).
            var location = new Location(LocationManager.GpsProvider) { Latitude = latitude, Longitude = longitude, Accuracy = 5, Time = time };
            if (!double.IsNaN(speed))
            {
                location.Speed = (float)(speed / 3.6);
            }

            if (!double.IsNaN(bearing))
            {
                location.Bearing = (float)bearing;
            }

            Platform.FeedLocation(location);
            Platform.WaitIdle();
        }

        /// <summary>Feeds the fixes of a track file (lat, lon, km/h, bearing, seconds from the start), at its pace times a factor.</summary>
        private void Track(string path, double factor)
        {
            var rows = File.ReadLines(path).Select(l => l.Split('#')[0].Trim()).Where(l => l.Length > 0)
                .Select(l => l.Split(new[] { ',', ' ', '\t', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray())
                .ToList();
            var start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var clock = Stopwatch.StartNew();
            foreach (var row in rows)
            {
                var at = row[4] - rows[0][4];
                var wait = TimeSpan.FromSeconds(at / factor) - clock.Elapsed;
                if (wait > TimeSpan.Zero)
                {
                    Thread.Sleep(wait);
                }

                _Out.WriteLine(FormattableString.Invariant($"  fix {row[0]:0.000000},{row[1]:0.000000} {row[2]:0} km/h {row[3]:0}° +{at:0.#} s"));
                Fix(row[0], row[1], row[2], row[3], start + (long)(at * 1000));
                Flush();
            }
        }

        private void PrintScreen()
        {
            var activity = Platform.CurrentActivity;
            _Out.WriteLine("  activity " + activity?.GetType().Name);
            Print(activity?.Window.DecorView, 2);
            foreach (var map in (activity as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.Fragments.OfType<Android.Gms.Maps.SupportMapFragment>().Select(f => f.Map).Where(m => m != null) ?? [])
            {
                _Out.WriteLine("  map markers: " + string.Join(" ", map.Markers.Select(m => FormattableString.Invariant($"{m.Position.Latitude:0.000000},{m.Position.Longitude:0.000000}"))));
            }

            PrintMenu("menu", activity?.OptionsMenu);
            foreach (var navigation in Views(activity?.Window.DecorView).OfType<Google.Android.Material.Navigation.NavigationView>())
            {
                PrintMenu("drawer", navigation.Menu);
            }

            foreach (var preference in Ui.Preferences())
            {
                var state = preference.Key != null && preference.SharedPreferences.All.TryGetValue(preference.Key, out var value) && value is bool on ? (on ? " (on)" : " (off)") : "";
                _Out.WriteLine($"  preference {preference.Key} \"{preference.Title}\"{(string.IsNullOrEmpty(preference.Summary) ? "" : ": " + preference.Summary)}{state}");
            }

            foreach (var dialog in Platform.ShownDialogs)
            {
                var alert = dialog as AlertDialog;
                var buttons = new[] { (-1, "positive"), (-2, "negative"), (-3, "neutral") }
                    .Where(b => alert?.GetButton(b.Item1) != null).Select(b => $" [{b.Item2}: {alert.GetButton(b.Item1).Text}]");
                _Out.WriteLine($"  dialog {alert?.Title} {alert?.Message}{string.Concat(buttons)}");
                Print(dialog.Window.DecorView, 2);
            }

            foreach (var overlay in Platform.Overlays)
            {
                var at = overlay.LayoutParameters as WindowManagerLayoutParams;
                _Out.WriteLine(at != null ? $"  overlay at {at.X},{at.Y} size {at.Width}x{at.Height}" : "  overlay");
                Print(overlay, 4);
            }

            if (Platform.ShownSnackbar is Google.Android.Material.Snackbar.Snackbar snackbar && snackbar.View.Visibility == ViewStates.Visible)
            {
                _Out.WriteLine($"  snackbar {snackbar.Text} [{snackbar.ActionView?.Text}]");
            }
        }

        private void PrintMenu(string kind, IMenu menu)
        {
            if (menu == null)
            {
                return;
            }

            var items = Enumerable.Range(0, menu.Size()).Select(menu.GetItem).Where(i => i.IsVisible)
                .Select(i => $"{ResourceTable.NameOf(i.ItemId)?.Name} \"{i.TitleFormatted}\"{(i.IsEnabled ? "" : " (disabled)")}{(i.IsChecked ? " (checked)" : "")}");
            _Out.WriteLine($"  {kind}: {string.Join(", ", items)}");
        }

        /// <summary>Prints the shown views that have an id or a text: id, class, text and state.</summary>
        private void Print(View view, int indent)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                return;
            }

            var name = view.Id != Android.Views.View.NoId ? ResourceTable.NameOf(view.Id)?.Name : null;
            var text = (view as TextView)?.Text ?? DrawnText(view);
            if (name != null || !string.IsNullOrEmpty(text))
            {
                var state = view switch
                {
                    CompoundButton b => b.Checked ? " (on)" : " (off)",
                    ProgressBar p => $" ({p.Progress}/{p.Max})",
                    _ => "",
                };
                // A shape the app colours (the background of an icon...) shows its colour.
                state += view.Background is Android.Graphics.Drawables.GradientDrawable shape ? $" ({shape.Color})" : "";
                _Out.WriteLine($"{new string(' ', indent)}{name ?? "-"} {view.GetType().Name}{(string.IsNullOrEmpty(text) ? "" : $" \"{text}\"")}{state}{(view.Enabled ? "" : " (disabled)")}");
                indent += 2;
            }

            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    Print(group.GetChildAt(i), indent);
                }
            }
        }

        /// <summary>The shown views of a tree.</summary>
        private static IEnumerable<View> Views(View view)
        {
            if (view == null || view.Visibility != ViewStates.Visible)
            {
                yield break;
            }

            yield return view;
            if (view is ViewGroup group)
            {
                for (var i = 0; i < group.ChildCount; i++)
                {
                    foreach (var child in Views(group.GetChildAt(i)))
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>The texts that one of the app's own views draws.</summary>
        private static string DrawnText(View view)
        {
            if (view.GetType().Assembly == typeof(View).Assembly)
            {
                return null;
            }

            var canvas = new Android.Graphics.Canvas();
            view.Draw(canvas);
            return string.Join(" ", canvas.Texts.Select(t => t.Trim()).Where(t => t.Length > 0));
        }

        /// <summary>The map of the current activity, once it is ready.</summary>
        private static Android.Gms.Maps.GoogleMap ShownMap() =>
            (Platform.CurrentActivity as AndroidX.Fragment.App.FragmentActivity)?.SupportFragmentManager.Fragments.OfType<Android.Gms.Maps.SupportMapFragment>().LastOrDefault()?.Map;

        /// <summary>Prints the camera, the markers (with their icon when it is a drawable) and the lines of the map.</summary>
        private void PrintMap()
        {
            var map = ShownMap();
            if (map == null)
            {
                _Out.WriteLine("  no map");
                return;
            }

            var camera = map.CameraPosition;
            _Out.WriteLine(FormattableString.Invariant($"  camera {camera.Target.Latitude:0.000000},{camera.Target.Longitude:0.000000} zoom {camera.Zoom:0.0} bearing {camera.Bearing:0}{(map.MapType == Android.Gms.Maps.GoogleMap.MapTypeSatellite ? " satellite" : "")}{(map.TrafficEnabled ? " traffic" : "")}"));
            foreach (var marker in map.Markers)
            {
                var icon = marker.Icon?.ResourceId > 0 ? ResourceTable.NameOf(marker.Icon.ResourceId)?.Name : $"bitmap {marker.Icon?.Bitmap?.Width}x{marker.Icon?.Bitmap?.Height}";
                _Out.WriteLine(FormattableString.Invariant($"  marker {marker.Position.Latitude:0.000000},{marker.Position.Longitude:0.000000} {icon}"));
            }

            foreach (var line in map.Polylines)
            {
                _Out.WriteLine(FormattableString.Invariant($"  line #{line.Color:X8} {string.Join(" ", line.Points.Select(p => FormattableString.Invariant($"{p.Latitude:0.000000},{p.Longitude:0.000000}")))}"));
            }
        }

        /// <summary>The texts a window shows, else the ids of its views.</summary>
        private static string Summary(View window)
        {
            var texts = Views(window).OfType<TextView>().Select(t => t.Text).Where(t => !string.IsNullOrEmpty(t)).ToArray();
            return string.Join(" | ", texts.Length > 0 ? texts : Views(window).Where(v => v.Id != Android.Views.View.NoId).Select(v => ResourceTable.NameOf(v.Id)?.Name));
        }
    }
}
