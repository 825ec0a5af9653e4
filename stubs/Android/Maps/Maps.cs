// Stand-in for the Android platform: the Google Maps SDK (Android.Gms.Maps and Android.Gms.Maps.Model).
// The map draws nothing; it keeps its camera, markers, polylines and tile overlays, moves the camera at
// once when asked (raising the camera events as an animation would), converts between screen and map by
// Web Mercator on a map view that fills the screen, and lets the host tap the map or a marker and move
// the camera by hand.
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.StandIn;
using Android.Views;
using AndroidX.Fragment.App;

namespace Android.Gms.Maps
{
    using Location = Android.Locations.Location;

    public interface IOnMapReadyCallback : Runtime.IJavaObject
    {
        void OnMapReady(GoogleMap googleMap);
    }

    public interface ILocationSourceOnLocationChangedListener : Runtime.IJavaObject
    {
        void OnLocationChanged(Location location);
    }

    public interface ILocationSource : Runtime.IJavaObject
    {
        void Activate(ILocationSourceOnLocationChangedListener listener);

        void Deactivate();
    }

    public sealed class GoogleMapOptions : Java.Lang.Object
    {
        public bool CompassEnabled { get; private set; } = true;

        public bool RotateGesturesEnabled { get; private set; } = true;

        public bool TiltGesturesEnabled { get; private set; } = true;

        public GoogleMapOptions InvokeCompassEnabled(bool enabled)
        {
            CompassEnabled = enabled;
            return this;
        }

        public GoogleMapOptions InvokeRotateGesturesEnabled(bool enabled)
        {
            RotateGesturesEnabled = enabled;
            return this;
        }

        public GoogleMapOptions InvokeTiltGesturesEnabled(bool enabled)
        {
            TiltGesturesEnabled = enabled;
            return this;
        }
    }

    /// <summary>The fragment showing the map; the map is ready as soon as the UI thread gets to it.</summary>
    public class SupportMapFragment : Fragment
    {
        private GoogleMap _Map;

        public GoogleMapOptions Options { get; private set; }

        public static SupportMapFragment NewInstance(GoogleMapOptions options) => new() { Options = options };

        /// <summary>
        /// The map fragment's view here is an empty FrameLayout that draws nothing, unlike the
        /// SDK's SupportMapFragment, whose view renders the map.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, OS.Bundle savedInstanceState) =>
            new Widget.FrameLayout(inflater.Context);

        public void GetMapAsync(IOnMapReadyCallback callback) => Platform.Post(() => callback.OnMapReady(_Map ??= new GoogleMap(Options)));

        /// <summary>The map once ready, for the host.</summary>
        public GoogleMap Map => _Map;
    }

    public sealed class UiSettings : Java.Lang.Object
    {
        public bool MyLocationButtonEnabled { get; set; } = true;
    }

    /// <summary>A change of the camera: a function of the current position.</summary>
    public sealed class CameraUpdate : Java.Lang.Object
    {
        internal CameraUpdate(Func<CameraPosition, CameraPosition> apply)
        {
            Apply = apply;
        }

        internal Func<CameraPosition, CameraPosition> Apply { get; }
    }

    public sealed class CameraUpdateFactory : Java.Lang.Object
    {
        public static CameraUpdate NewCameraPosition(CameraPosition position) => new(_ => position);

        public static CameraUpdate NewLatLngZoom(LatLng target, float zoom) => new(c => new CameraPosition(target, zoom, c.Tilt, c.Bearing));

        public static CameraUpdate NewLatLng(LatLng target) => new(c => new CameraPosition(target, c.Zoom, c.Tilt, c.Bearing));

        public static CameraUpdate ZoomTo(float zoom) => new(c => new CameraPosition(c.Target, zoom, c.Tilt, c.Bearing));
    }

    public sealed class GoogleMap : Java.Lang.Object
    {
        public const int MapTypeNormal = 1;
        public const int MapTypeSatellite = 2;

        // Reasons of a camera move.
        private const int ReasonGesture = 1;
        private const int ReasonDeveloperAnimation = 3;

        private readonly List<Marker> _Markers = new();
        private readonly List<Polyline> _Polylines = new();
        private readonly List<TileOverlay> _TileOverlays = new();
        private readonly MyLocationListener _LocationListener;
        private ILocationSource _LocationSource;
        private bool _MyLocationEnabled;
        private int _NextId;
        private int _MovesUnderWay;
        private int _MoveReason;

        internal GoogleMap(GoogleMapOptions options)
        {
            Options = options ?? new GoogleMapOptions();
            UiSettings = new UiSettings();
            _LocationListener = new MyLocationListener(this);
            var metrics = new Util.DisplayMetrics();
            ViewWidth = metrics.WidthPixels;
            ViewHeight = metrics.HeightPixels;
            Density = metrics.Density;
        }

        public event EventHandler CameraIdle;

        public event EventHandler CameraMove;

        public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;

        public event EventHandler<MapClickEventArgs> MapClick;

        public event EventHandler<MarkerClickEventArgs> MarkerClick;

        public event EventHandler<MyLocationChangeEventArgs> MyLocationChange;

        public GoogleMapOptions Options { get; }

        public UiSettings UiSettings { get; }

        public CameraPosition CameraPosition { get; private set; } = new CameraPosition(new LatLng(0, 0), 2f, 0f, 0f);

        /// <summary>
        /// Both zoom bounds are fixed here (21 and 2). In the SDK, the maximum zoom depends on the
        /// camera position and the map type; satellite or terrain may allow less zoom than the
        /// normal map.
        /// </summary>
        public float MaxZoomLevel => 21f;

        public float MinZoomLevel => 2f;

        public int MapType { get; set; } = MapTypeNormal;

        public bool TrafficEnabled { get; set; }

        public MapStyleOptions MapStyle { get; private set; }

        /// <summary>
        /// No location permission is checked here, while the SDK's setter throws a
        /// SecurityException without it. With no source set through SetLocationSource, nothing is
        /// activated and MyLocation stays unset. The SDK falls back to its own built-in location
        /// provider instead.
        /// </summary>
        public bool MyLocationEnabled
        {
            get => _MyLocationEnabled;
            set
            {
                _MyLocationEnabled = value;
                UpdateLocationSource(_LocationSource);
            }
        }

        /// <summary>The last location the location source gave while the my-location layer was on.</summary>
        public Location MyLocation { get; private set; }

        public IReadOnlyList<Marker> Markers => _Markers.ToArray();

        public IReadOnlyList<Polyline> Polylines => _Polylines.ToArray();

        public IReadOnlyList<TileOverlay> TileOverlays => _TileOverlays.ToArray();

        /// <summary>The map view's size in pixels and the screen density (a map dp tile is 256 dp).</summary>
        internal int ViewWidth { get; }

        internal int ViewHeight { get; }

        internal float Density { get; }

        /// <summary>
        /// Tilt is ignored: screen points map through a flat, rotated Mercator view. The SDK's
        /// projection of a tilted camera is a perspective view, so points away from the centre
        /// differ.
        /// </summary>
        public Projection Projection => new(this, CameraPosition);

        /// <summary>Valid JSON styles apply; others are refused as the SDK does.</summary>
        public bool SetMapStyle(MapStyleOptions style)
        {
            if (style != null)
            {
                try
                {
                    // This only checks that the text is valid JSON, so any well-formed JSON is
                    // accepted. The SDK also returns false for unrecognised feature types, element
                    // types or styler keys.
                    System.Text.Json.JsonDocument.Parse(style.Json).Dispose();
                }
                catch (System.Text.Json.JsonException)
                {
                    return false;
                }
            }

            MapStyle = style;
            return true;
        }

        public void SetLocationSource(ILocationSource source) => UpdateLocationSource(source);

        public void AnimateCamera(CameraUpdate update) => AnimateCamera(update, 0, null);

        /// <summary>
        /// The duration is ignored and the camera jumps at once, with the events posted afterwards.
        /// The SDK animates the camera over durationMs, and the one-argument overload uses a
        /// default animation length.
        /// </summary>
        public void AnimateCamera(CameraUpdate update, int durationMs, ICancelableCallback callback) =>
            MoveCamera(update.Apply(CameraPosition), ReasonDeveloperAnimation, callback);

        public Marker AddMarker(MarkerOptions options)
        {
            var marker = new Marker(this, "m" + _NextId++, options);
            _Markers.Add(marker);
            return marker;
        }

        public Polyline AddPolyline(PolylineOptions options)
        {
            var polyline = new Polyline(this, "pl" + _NextId++, options);
            _Polylines.Add(polyline);
            return polyline;
        }

        public TileOverlay AddTileOverlay(TileOverlayOptions options)
        {
            var overlay = new TileOverlay(this, options);
            _TileOverlays.Add(overlay);
            return overlay;
        }

        /// <summary>Removes the markers, polylines and tile overlays.</summary>
        public void Clear()
        {
            // Only these three lists are emptied; a Polygon's IsRemoved stays false. The SDK's
            // clear also takes polygons, circles and ground overlays off the map.
            _Markers.Clear();
            _Polylines.Clear();
            _TileOverlays.Clear();
        }

        /// <summary>The user taps the map at a screen point.</summary>
        public void PerformMapClick(Point point) => MapClick?.Invoke(this, new MapClickEventArgs(Projection.FromScreenLocation(point)));

        /// <summary>The user taps a marker; unless a handler takes the tap, the camera centres on it.</summary>
        public bool PerformMarkerClick(Marker marker)
        {
            var args = new MarkerClickEventArgs(marker);
            MarkerClick?.Invoke(this, args);
            if (!args.Handled)
            {
                MoveCamera(new CameraPosition(marker.Position, CameraPosition.Zoom, CameraPosition.Tilt, CameraPosition.Bearing), ReasonGesture, null);
            }

            return args.Handled;
        }

        /// <summary>The user pans, zooms or turns the map with a gesture.</summary>
        public void PerformGesture(CameraPosition position) => MoveCamera(position, ReasonGesture, null);

        internal void Remove(Marker marker) => _Markers.Remove(marker);

        internal void Remove(Polyline polyline) => _Polylines.Remove(polyline);

        internal void Remove(TileOverlay overlay) => _TileOverlays.Remove(overlay);

        /// <summary>Puts the camera at the position (zoom kept in the map's bounds) and reports the move in order on the UI thread.
        /// A move made while another is under way (not yet reported) goes on from it: its start is reported only when the
        /// reason changes, and the camera is idle once the last of them has been reported.</summary>
        private void MoveCamera(CameraPosition position, int reason, ICancelableCallback callback)
        {
            var zoom = Math.Clamp(position.Zoom, MinZoomLevel, MaxZoomLevel);
            var bearing = ((position.Bearing % 360) + 360) % 360;
            CameraPosition = new CameraPosition(position.Target, zoom, Math.Clamp(position.Tilt, 0f, 90f), bearing);
            var started = _MovesUnderWay == 0 || _MoveReason != reason;
            _MovesUnderWay++;
            _MoveReason = reason;
            Platform.Post(() =>
            {
                if (started)
                {
                    CameraMoveStarted?.Invoke(this, new CameraMoveStartedEventArgs(reason));
                }

                CameraMove?.Invoke(this, EventArgs.Empty);
                if (--_MovesUnderWay == 0)
                {
                    CameraIdle?.Invoke(this, EventArgs.Empty);
                }

                // Every callback gets OnFinish, even when a later move follows before this one is
                // reported. OnCancel is never called here, while the SDK cancels an animation that
                // another camera change interrupts.
                callback?.OnFinish();
            });
        }

        private void UpdateLocationSource(ILocationSource source)
        {
            var wasActive = _LocationSource != null && _LocationListener.Active;
            var activate = source != null && _MyLocationEnabled;
            if (wasActive && (!activate || source != _LocationSource))
            {
                _LocationListener.Active = false;
                _LocationSource.Deactivate();
            }

            _LocationSource = source;
            if (activate && !_LocationListener.Active)
            {
                _LocationListener.Active = true;
                source.Activate(_LocationListener);
            }
        }

        private sealed class MyLocationListener : Java.Lang.Object, ILocationSourceOnLocationChangedListener
        {
            private readonly GoogleMap _Map;

            public MyLocationListener(GoogleMap map)
            {
                _Map = map;
            }

            public bool Active { get; set; }

            public void OnLocationChanged(Location location)
            {
                if (Active && location != null)
                {
                    _Map.MyLocation = location;
                    _Map.MyLocationChange?.Invoke(_Map, new MyLocationChangeEventArgs(location));
                }
            }
        }

        public interface ICancelableCallback : Runtime.IJavaObject
        {
            void OnCancel();

            void OnFinish();
        }

        public class CameraMoveStartedEventArgs : EventArgs
        {
            public CameraMoveStartedEventArgs(int reason)
            {
                Reason = reason;
            }

            public int Reason { get; }
        }

        public class MapClickEventArgs : EventArgs
        {
            public MapClickEventArgs(LatLng point)
            {
                Point = point;
            }

            public LatLng Point { get; }
        }

        public class MarkerClickEventArgs : EventArgs
        {
            public MarkerClickEventArgs(Marker marker)
            {
                Marker = marker;
            }

            public Marker Marker { get; }

            public bool Handled { get; set; }
        }

        public class MyLocationChangeEventArgs : EventArgs
        {
            public MyLocationChangeEventArgs(Location location)
            {
                Location = location;
            }

            public Location Location { get; }
        }
    }

    /// <summary>Screen to map and back, by Web Mercator around the camera target at the centre of the view, turned by the bearing.</summary>
    public sealed class Projection : Java.Lang.Object
    {
        private readonly GoogleMap _Map;
        private readonly CameraPosition _Camera;

        internal Projection(GoogleMap map, CameraPosition camera)
        {
            _Map = map;
            _Camera = camera;
        }

        private double WorldSize => 256.0 * _Map.Density * Math.Pow(2, _Camera.Zoom);

        public VisibleRegion VisibleRegion => new(
            FromScreenLocation(new Point(0, _Map.ViewHeight)),
            FromScreenLocation(new Point(_Map.ViewWidth, _Map.ViewHeight)),
            FromScreenLocation(new Point(0, 0)),
            FromScreenLocation(new Point(_Map.ViewWidth, 0)));

        public Point ToScreenLocation(LatLng location)
        {
            var (x, y) = World(location);
            var (cx, cy) = World(_Camera.Target);
            var dx = x - cx;
            var dy = y - cy;
            var size = WorldSize;
            dx -= Math.Round(dx / size) * size;
            var (rx, ry) = Rotate(dx, dy, -_Camera.Bearing);
            return new Point((int)Math.Round(_Map.ViewWidth / 2.0 + rx), (int)Math.Round(_Map.ViewHeight / 2.0 + ry));
        }

        public LatLng FromScreenLocation(Point point)
        {
            var (dx, dy) = Rotate(point.X - _Map.ViewWidth / 2.0, point.Y - _Map.ViewHeight / 2.0, _Camera.Bearing);
            var (cx, cy) = World(_Camera.Target);
            var size = WorldSize;
            var x = cx + dx;
            var y = Math.Clamp(cy + dy, 0, size);
            var longitude = x / size * 360.0 - 180.0;
            longitude = ((longitude + 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
            var n = Math.PI - 2.0 * Math.PI * y / size;
            var latitude = 180.0 / Math.PI * Math.Atan(Math.Sinh(n));
            return new LatLng(latitude, longitude);
        }

        private (double X, double Y) World(LatLng location)
        {
            var size = WorldSize;
            var sin = Math.Clamp(Math.Sin(location.Latitude * Math.PI / 180.0), -0.9999, 0.9999);
            var x = (location.Longitude + 180.0) / 360.0 * size;
            var y = (0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * size;
            return (x, y);
        }

        // Turns a screen offset by the camera bearing (clockwise degrees from north).
        private static (double X, double Y) Rotate(double x, double y, double degrees)
        {
            var a = degrees * Math.PI / 180.0;
            var cos = Math.Cos(a);
            var sin = Math.Sin(a);
            return (x * cos - y * sin, x * sin + y * cos);
        }
    }
}

namespace Android.Gms.Maps.Model
{
    public sealed class LatLng : Java.Lang.Object
    {
        public LatLng(double latitude, double longitude)
        {
            Latitude = Math.Clamp(latitude, -90.0, 90.0);
            Longitude = longitude >= -180.0 && longitude < 180.0 ? longitude : ((longitude - 180.0) % 360.0 + 360.0) % 360.0 - 180.0;
        }

        public double Latitude { get; }

        public double Longitude { get; }

        public override bool Equals(object obj) => obj is LatLng other && other.Latitude == Latitude && other.Longitude == Longitude;

        public override int GetHashCode() => HashCode.Combine(Latitude, Longitude);

        public override string ToString() => FormattableString.Invariant($"lat/lng: ({Latitude},{Longitude})");
    }

    public sealed class CameraPosition : Java.Lang.Object
    {
        /// <summary>
        /// The values are stored unchecked, so a null target or a tilt outside 0 to 90 is kept;
        /// MoveCamera later clamps the tilt and wraps the bearing. The SDK constructor throws for a
        /// null target and for a tilt outside that range.
        /// </summary>
        public CameraPosition(LatLng target, float zoom, float tilt, float bearing)
        {
            Target = target;
            Zoom = zoom;
            Tilt = tilt;
            Bearing = bearing;
        }

        public LatLng Target { get; }

        public float Zoom { get; }

        public float Tilt { get; }

        public float Bearing { get; }
    }

    public sealed class VisibleRegion : Java.Lang.Object
    {
        internal VisibleRegion(LatLng nearLeft, LatLng nearRight, LatLng farLeft, LatLng farRight)
        {
            NearLeft = nearLeft;
            NearRight = nearRight;
            FarLeft = farLeft;
            FarRight = farRight;
        }

        public LatLng NearLeft { get; }

        public LatLng NearRight { get; }

        public LatLng FarLeft { get; }

        public LatLng FarRight { get; }
    }

    public sealed class MapStyleOptions : Java.Lang.Object
    {
        public MapStyleOptions(string json)
        {
            Json = json;
        }

        public string Json { get; }
    }

    /// <summary>A marker icon: a bitmap, or a drawable resource.</summary>
    public sealed class BitmapDescriptor : Java.Lang.Object
    {
        internal BitmapDescriptor(Bitmap bitmap, int resourceId)
        {
            Bitmap = bitmap;
            ResourceId = resourceId;
        }

        public Bitmap Bitmap { get; }

        public int ResourceId { get; }
    }

    public sealed class BitmapDescriptorFactory : Java.Lang.Object
    {
        public static BitmapDescriptor FromBitmap(Bitmap image) => new(image ?? throw new ArgumentNullException(nameof(image)), 0);

        public static BitmapDescriptor FromResource(int resourceId) => new(null, resourceId);
    }

    public sealed class MarkerOptions : Java.Lang.Object
    {
        public LatLng Position { get; private set; }

        public BitmapDescriptor Icon { get; private set; }

        public float AnchorU { get; private set; } = 0.5f;

        public float AnchorV { get; private set; } = 1f;

        public float Rotation { get; private set; }

        public MarkerOptions SetPosition(LatLng position)
        {
            Position = position;
            return this;
        }

        public MarkerOptions SetIcon(BitmapDescriptor icon)
        {
            Icon = icon;
            return this;
        }

        public MarkerOptions Anchor(float u, float v)
        {
            AnchorU = u;
            AnchorV = v;
            return this;
        }

        public MarkerOptions SetRotation(float rotation)
        {
            Rotation = rotation;
            return this;
        }
    }

    public sealed class Marker : Java.Lang.Object
    {
        private readonly GoogleMap _Map;

        internal Marker(GoogleMap map, string id, MarkerOptions options)
        {
            _Map = map;
            Id = id;
            Position = options.Position ?? throw new Java.Lang.IllegalArgumentException("no position");
            Icon = options.Icon;
            AnchorU = options.AnchorU;
            AnchorV = options.AnchorV;
            Rotation = options.Rotation;
        }

        public string Id { get; }

        public LatLng Position { get; set; }

        public BitmapDescriptor Icon { get; private set; }

        public float AnchorU { get; private set; }

        public float AnchorV { get; private set; }

        public float Rotation { get; set; }

        public float Alpha { get; set; } = 1f;

        public float ZIndex { get; set; }

        public bool Flat { get; set; }

        public Java.Lang.Object Tag { get; set; }

        public void SetIcon(BitmapDescriptor icon) => Icon = icon;

        public void SetAnchor(float u, float v)
        {
            AnchorU = u;
            AnchorV = v;
        }

        public void Remove() => _Map.Remove(this);
    }

    public static class JointType
    {
        public const int Default = 0;
        public const int Bevel = 1;
        public const int Round = 2;
    }

    public class PatternItem : Java.Lang.Object
    {
        internal PatternItem(float length)
        {
            Length = length;
        }

        public float Length { get; }
    }

    public sealed class Dash : PatternItem
    {
        public Dash(float length) : base(length)
        {
        }
    }

    public sealed class Gap : PatternItem
    {
        public Gap(float length) : base(length)
        {
        }
    }

    public sealed class PolylineOptions : Java.Lang.Object
    {
        private readonly List<LatLng> _Points = new();

        public IReadOnlyList<LatLng> Points => _Points;

        public bool IsGeodesic { get; private set; }

        public int Color { get; private set; } = unchecked((int)0xFF000000);

        public float Width { get; private set; } = 10f;

        public int JointType { get; private set; }

        public IList<PatternItem> Pattern { get; private set; }

        public PolylineOptions AddAll(Java.Lang.IIterable points)
        {
            _Points.AddRange(points.OfType<LatLng>());
            return this;
        }

        public PolylineOptions Geodesic(bool geodesic)
        {
            IsGeodesic = geodesic;
            return this;
        }

        public PolylineOptions InvokeColor(int color)
        {
            Color = color;
            return this;
        }

        public PolylineOptions InvokeWidth(float width)
        {
            Width = width;
            return this;
        }

        public PolylineOptions InvokeJointType(int jointType)
        {
            JointType = jointType;
            return this;
        }

        public PolylineOptions InvokePattern(IList<PatternItem> pattern)
        {
            Pattern = pattern;
            return this;
        }
    }

    public sealed class Polyline : Java.Lang.Object
    {
        private readonly GoogleMap _Map;

        internal Polyline(GoogleMap map, string id, PolylineOptions options)
        {
            _Map = map;
            Id = id;
            Points = options.Points.ToArray();
            Color = options.Color;
            Width = options.Width;
            Pattern = options.Pattern;
        }

        public string Id { get; }

        public IReadOnlyList<LatLng> Points { get; }

        public int Color { get; set; }

        public float Width { get; set; }

        public IList<PatternItem> Pattern { get; }

        public void Remove() => _Map.Remove(this);
    }

    /// <summary>A filled shape on the map; the app only removes the ones it holds.</summary>
    public sealed class Polygon : Java.Lang.Object
    {
        public bool IsRemoved { get; private set; }

        public void Remove() => IsRemoved = true;
    }

    public interface ITileProvider : Runtime.IJavaObject
    {
        Tile GetTile(int x, int y, int zoom);
    }

    public static class TileProvider
    {
        /// <summary>The answer for a tile with nothing to draw.</summary>
        public static readonly Tile NoTile = new(-1, -1, null);
    }

    public sealed class Tile : Java.Lang.Object
    {
        public Tile(int width, int height, byte[] data)
        {
            Width = width;
            Height = height;
            Data = data;
        }

        public int Width { get; }

        public int Height { get; }

        public byte[] Data { get; }
    }

    public sealed class TileOverlayOptions : Java.Lang.Object
    {
        public ITileProvider TileProvider { get; private set; }

        public float ZIndex { get; private set; }

        public TileOverlayOptions InvokeTileProvider(ITileProvider provider)
        {
            TileProvider = provider;
            return this;
        }

        public TileOverlayOptions InvokeZIndex(float zIndex)
        {
            ZIndex = zIndex;
            return this;
        }
    }

    /// <summary>
    /// Tiles of a provider over the map. The map asks for the tiles it shows (see Tiles); they are kept
    /// until ClearTileCache.
    /// </summary>
    public sealed class TileOverlay : Java.Lang.Object
    {
        private readonly GoogleMap _Map;
        private readonly Dictionary<(int X, int Y, int Zoom), Tile> _Cache = new();

        internal TileOverlay(GoogleMap map, TileOverlayOptions options)
        {
            _Map = map;
            TileProvider = options.TileProvider;
            ZIndex = options.ZIndex;
        }

        public ITileProvider TileProvider { get; }

        public float ZIndex { get; }

        /// <summary>The tiles under the camera at its zoom, fetched from the provider the first time (NoTile ones left out).</summary>
        public IReadOnlyDictionary<(int X, int Y, int Zoom), Tile> Tiles
        {
            get
            {
                var zoom = (int)_Map.CameraPosition.Zoom;
                var count = 1 << zoom;
                var region = _Map.Projection.VisibleRegion;
                var corners = new[] { region.NearLeft, region.NearRight, region.FarLeft, region.FarRight }.Select(c => TileOf(c, count)).ToArray();
                var tiles = new Dictionary<(int, int, int), Tile>();
                for (var x = corners.Min(c => c.X); x <= corners.Max(c => c.X); x++)
                {
                    for (var y = corners.Min(c => c.Y); y <= corners.Max(c => c.Y); y++)
                    {
                        var key = (x, y, zoom);
                        lock (_Cache)
                        {
                            if (!_Cache.TryGetValue(key, out var tile))
                            {
                                // The provider is called synchronously, on whichever thread reads
                                // Tiles. A null answer is cached like any other tile until
                                // ClearTileCache, so it is never asked for again. The SDK calls
                                // GetTile on background threads and treats null as "not available
                                // yet, try again later".
                                tile = TileProvider.GetTile(x, y, zoom);
                                _Cache[key] = tile;
                            }

                            if (tile != null && tile != Model.TileProvider.NoTile)
                            {
                                tiles[key] = tile;
                            }
                        }
                    }
                }

                return tiles;
            }
        }

        public void ClearTileCache()
        {
            lock (_Cache)
            {
                _Cache.Clear();
            }
        }

        public void Remove() => _Map.Remove(this);

        private static (int X, int Y) TileOf(LatLng location, int count)
        {
            var sin = Math.Clamp(Math.Sin(location.Latitude * Math.PI / 180.0), -0.9999, 0.9999);
            var x = (int)Math.Floor((location.Longitude + 180.0) / 360.0 * count);
            var y = (int)Math.Floor((0.5 - Math.Log((1 + sin) / (1 - sin)) / (4 * Math.PI)) * count);
            return (Math.Clamp(x, 0, count - 1), Math.Clamp(y, 0, count - 1));
        }
    }
}
