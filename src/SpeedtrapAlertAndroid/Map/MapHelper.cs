/*
 * Keeps a Google map in step with the device position and draws speedtraps, route speed limits and
 * route geometry on it. SetMap connects the map's camera, click, marker and location events to
 * this helper. The tracking methods then move, tilt, rotate and zoom the camera, but only while
 * TrackMeModeState is above zero and MapCameraChanging is zero; the camera events update both
 * fields. UpdateContent draws a tile overlay of grouped speedtraps below FullZoom and individual
 * markers keyed by sphere grid quad keys at or above it, then refreshes the speed limit signs.
 * Reset removes every drawn object and cached grouping, and SetMap calls it before it switches
 * maps.
 */
using Android.Animation;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.Graphics;
using Android.Locations;
using Android.Text;
using Android.Util;
using Android.Views;
using Android.Widget;
using BraveRia.Helpers;
using BraveRia.HysteresisSwitch;
using BraveRia.Spherical;
using BraveRia.Spherical.Grid;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Speedtraps;
using SpeedtrapAlertAndroid.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using static Android.Gms.Maps.GoogleMap;
using static Android.Gms.Maps.Model.BitmapDescriptorFactory;

namespace SpeedtrapAlertAndroid.Map
{
    /// <summary>
    /// Implements the location listener interface, so SetPositionCursor can pass this instance to
    /// ILocationSource.Activate and receive fixes in OnLocationChanged without the map's own
    /// location layer.
    /// </summary>
    public class MapHelper: Java.Lang.Object, Android.Gms.Maps.ILocationSourceOnLocationChangedListener
    {
        public const bool MAP_STANDARD_TRACKING = false;
        public const float MAP_DETAILED_ZOOM = 15;
        public const float MAP_TILT = 55;
        /// <summary>
        /// In continuous tracking, a speed at or above this value resets TrackDelayCounter, so
        /// every fix moves the camera; below it, fixes are thinned.
        /// </summary>
        public const double MAP_AUTO_ZOOM_SPEED = 40;
        public const double MAP_AUTO_ZOOM_TRIGGER_DISTANCE = 200;
        public const float MAP_AUTO_ZOOM_CHANGE = 2;
        public const int MAP_AUTO_ZOOM_TRIGGER_EVENTS = 5;

        /// <summary>
        /// Dark theme numbers are offsets from this index into Styles, and any CurrentTheme at or
        /// above it counts as dark. For example, DarkTheme 1 selects Styles[4].
        /// </summary>
        public const int DARK_THEME_START_INDEX = 3;

        /// <summary>
        /// ShowGeometry replaces the polyline stored under this id on each call, while it draws a
        /// polyline under any other id only once.
        /// </summary>
        public const string DEFAULT_GEOMETRY_ID = "#Default_Geometry#";
        protected Dictionary<int, long> _DefaultPOITypesMarkerKeys;
        /// <summary>
        /// Speedtraps grouped by their quad key masked to TileLevel, so each list holds the
        /// speedtraps of one grid tile. It is rebuilt when the tile level changes or a rebuild is
        /// forced, and AddSpeedtrap appends to it.
        /// </summary>
        protected Dictionary<long, List<Speedtrap>> AllMapObjects;
        protected Android.Gms.Maps.Model.TileOverlay MapOverlay;
        protected SpeedtrapsTileProvider MapTileProvider;
        /// <summary>
        /// Grid polygon around the viewport that is currently covered by markers. Null means it
        /// must be recomputed, which forces a full marker rebuild in UpdateMapObjects.
        /// </summary>
        protected List<CartesianValue> ContentArea;
        protected int TilesCount;
        /// <summary>
        /// Sphere grid level of the current quad keys; -1 means not yet known. Reset restores -1,
        /// and AddSpeedtrap then computes a level itself.
        /// </summary>
        protected int TileLevel = -1;
        /// <summary>
        /// Divisor for the top padding of the tracking rectangle in TrackMapStandard. With 6 the
        /// top edge is at 1/6 of the height; with 2 it is at half, so the position may sit lower on
        /// screen before the camera moves.
        /// </summary>
        protected double MapTrackFactor;
        /// <summary>
        /// Two while the camera follows the position. Each camera move start subtracts one, so the
        /// helper's own animation leaves it at one, and a further move such as a gesture drops it
        /// to zero and stops following. The tracking methods set it back to two; the zoom buttons
        /// and RotateMapStandard restore two only from one.
        /// </summary>
        protected int TrackMeModeState = 2;
        /// <summary>
        /// Reason code of the camera move in progress, set when a move starts and cleared when the
        /// camera goes idle. While it is non-zero the position update methods return at once, so a
        /// fix never interrupts a running animation or gesture.
        /// </summary>
        protected int MapCameraChanging;
        /// <summary>
        /// Zoom at the last camera idle. UpdateContent compares it with the current zoom to detect
        /// a change of integer zoom level.
        /// </summary>
        protected float PreviousZoom;
        /// <summary>
        /// True until the first fix arrives. OnLocationChanged then centers the map once at
        /// InitialZoom and clears it; nothing shown sets it back.
        /// </summary>
        protected bool InitMapCenterZoom = true;
        protected float InitialZoom = MAP_DETAILED_ZOOM;
        /// <summary>
        /// Turns a speed into an index into ZoomValues, with a lag of 7 around the boundaries 60
        /// and 100. OnCameraMoveStarted resets it when following stops.
        /// </summary>
        protected HysteresisSwitch<double> ZoomSwitch = new()
        {
            Lag = 7,
            Boundaries = [60, 100]
        };
        /// <summary>
        /// Zoom levels for auto zoom, chosen by the ZoomSwitch index; index 0 gives the closest
        /// view.
        /// </summary>
        protected float[] ZoomValues = [17, 16, 15];
        protected ValueAnimator MapCursorAnimator;
        /// <summary>
        /// Counts camera move events and wraps to zero instead of overflowing.
        /// </summary>
        protected int MapMoveCounter = -1;
        /// <summary>
        /// Polylines drawn by ShowGeometry, keyed by their id. Created on first use and nulled by
        /// Reset.
        /// </summary>
        protected Dictionary<string, Polyline> SectionPolylines;
        /// <summary>
        /// Number of further fixes that UpdateMapPositionContinuous skips before it moves the
        /// camera again.
        /// </summary>
        protected int TrackDelayCounter;
        /// <summary>
        /// Builds a marker bitmap from an icon key, a modification value from
        /// GraphicSystem.MarkerModification and a size type of 0 or 1. It must be set before
        /// markers are drawn.
        /// </summary>
        public Func<long, int, int, Bitmap> MarkersFactory;
        public Func<int, Bitmap> SpeedLimitIconsFactory;
        /// <summary>
        /// Indexes 0 to 2 are light styles and 3 to 5 dark ones, matching DARK_THEME_START_INDEX.
        /// LightTheme and DarkTheme must stay within these ranges, or SetMapStyle is handed an
        /// index outside the array.
        /// </summary>
        protected readonly string[] Styles = [MapStyles.Standard, MapStyles.Retro, MapStyles.Aubergine, MapStyles.Night, MapStyles.Dark, MapStyles.Aubergine];

        public GoogleMap Map { get; protected set; }
        public View MapFrame { get; set; }
        /// <summary>
        /// Markers on the map, grouped by the speedtrap quad key masked to TileLevel.
        /// UpdateMapObjects rekeys the groups whenever the level changes.
        /// </summary>
        public Dictionary<long, List<SpeedtrapMapMarker>> SpeedtrapMarkers { get; set; } = [];

        public bool HasMap { get { return Map != null; } }
        /// <summary>
        /// Reads the camera, so callers must check HasMap first.
        /// </summary>
        public float CurrentZoom { get { return Map.CameraPosition.Zoom; } }
        public float BaseZoom { get { return DetailedZoom; } }
        /// <summary>
        /// True only when GroupsFactory is set and reports high density. This raises the zoom
        /// thresholds by one and lowers the per-tile marker count from 4 to 3.
        /// </summary>
        protected bool HighDensity { get { return GroupsFactory != null && GroupsFactory.HighDensity; } }
        /// <summary>
        /// Zoom at which UpdateContent switches from the tile overlay to individual markers: 12
        /// normally, 13 in high density.
        /// </summary>
        protected float FullZoom
        {
            get
            {
                if (HighDensity)
                    return 13;
                else
                    return 12;
            }
        }
        /// <summary>
        /// Two steps above FullZoom, so 14 or 15. From this zoom up, markers are always full size.
        /// </summary>
        protected float DetailedZoom { get { return FullZoom + 2; } }

        public bool TrackMeMode { get { return TrackMeModeState > 0; } }
        public bool LargeScreen { get; set; }
        public bool AutoRotateMode { get; protected set; }
        public bool ShowTraffic { get; protected set; }
        public bool FollowMeSetsZoom { get; set; }
        public bool AutoZoomMode { get; protected set; }
        public int CurrentTheme { get; protected set; }
        public int LightTheme { get; set; }
        public int DarkTheme { get; set; }
        public Marker MapCursor { get; protected set; }
        public BitmapDescriptor MapCursorIcon { get; set; }
        public BitmapDescriptor MapPositionIcon { get; set; }
        public List<PolylineWithLimit> MapPolylineWithLimits { get; set; }

        public ISpeedtrapsStorage GroupsFactory { get; set; }
        /// <summary>
        /// Flat pairs of speed threshold and allowed heading difference in radians, in increasing
        /// order of speed; ChangeMapHeading reads it.
        /// </summary>
        public double[] SpeedHeadingTable { get; set; }

        /// <summary>
        /// The setter also passes the dictionary to an existing tile provider, so the overlay and
        /// the markers use the same default icon keys.
        /// </summary>
        public Dictionary<int, long> DefaultPOITypesMarkerKeys
        {
            get { return _DefaultPOITypesMarkerKeys; }
            set
            {
                _DefaultPOITypesMarkerKeys = value;
                if (MapTileProvider != null)
                    MapTileProvider.DefaultPOITypesMarkerKeys = _DefaultPOITypesMarkerKeys;
            }
        }

        /// <summary>
        /// Raised after the helper has handled the map's camera idle event and before PreviousZoom
        /// is updated, so handlers still see the previous value.
        /// </summary>
        public event System.EventHandler CameraIdle;
        public event System.EventHandler CameraMove;
        public event EventHandler<CameraMoveStartedEventArgs> CameraMoveStarted;
        public event EventHandler<MapClickEventArgs> MapClick;
        public event EventHandler<SpeedtrapMapMarker> MarkerClick;

        public string ZoomFormatted
        {
            get
            {
                if (Map == null)
                    return null;
                else
                    return CurrentZoom.ToString("F1");
            }
        }

        public CartesianValue? MapCenter
        {
            get
            {
                if (Map == null)
                    return null;
                else
                {
                    var target = Map.CameraPosition.Target;
                    return new CartesianValue(target.Latitude, target.Longitude, true);
                }
            }
        }

        /// <summary>
        /// Satellite imagery, or any style index of 2 or more, counts as dark; index 2 is the
        /// Aubergine style.
        /// </summary>
        public bool MapIsDark
        {
            get
            {
                return Map != null && (Map.MapType == GoogleMap.MapTypeSatellite || CurrentTheme >= 2);
            }
        }

        /// <summary>
        /// Stores InitialZoom, which OnLocationChanged uses for the first centering. It then
        /// detaches the handlers from the old map and attaches them to the new one.
        /// </summary>
        public void SetMap(GoogleMap map, float zoom)
        {
            InitialZoom = zoom;
            // Runs before Map is replaced, so the old map's markers, overlay and cursor are
            // removed from that map and not left behind.
            Reset();
            if (Map != null)
            {
                Map.MapClick -= OnMapClick;
                Map.CameraIdle -= OnCameraIdle;
                Map.CameraMoveStarted -= OnCameraMoveStarted;
                Map.CameraMove -= OnCameraMove;
                Map.MarkerClick -= OnMarkerClick;
                Map.MyLocationChange -= OnMyLocationChange;
            }
            if (map != null)
            {
                map.MapClick += OnMapClick;
                map.CameraIdle += OnCameraIdle;
                map.CameraMoveStarted += OnCameraMoveStarted;
                map.CameraMove += OnCameraMove;
                map.MarkerClick += OnMarkerClick;
                map.MyLocationChange += OnMyLocationChange;
            }
            Map = map;
        }

        /// <summary>
        /// The flag is stored even without a map, but it is only applied to a map that is already
        /// set.
        /// </summary>
        public void SetShowTraffic(bool show)
        {
            ShowTraffic = show;
            if (Map != null)
                Map.TrafficEnabled = show;
        }

        /// <summary>
        /// Mode 3 is satellite, mode 0 light, mode 1 dark, and mode 2 follows dayTime; any other
        /// mode uses style 0. The first value of the result is true for dark style indexes (3 or
        /// more) and for satellite; the second is true from index 2. For example, mode 2 at night
        /// with DarkTheme 1 selects Styles[4] and returns true and true. Mode 0 with LightTheme 2
        /// returns false and true. The values are returned even when no map is set.
        /// </summary>
        public (bool DarkWidgets, bool DarkMapCenterCross) SetMapMode(int mode, bool dayTime)
        {
            bool darkElements;
            bool darkMenu;
            if (mode == 3)
            {
                if (Map != null)
                {
                    CurrentTheme = 0;
                    Map.MapType = GoogleMap.MapTypeSatellite;
                }
                darkElements = true;
                darkMenu = true;
            }
            else
            {
                int theme;
                if (mode == 0)
                    theme = LightTheme;
                else if (mode == 1)
                    theme = DarkTheme + DARK_THEME_START_INDEX;
                else if (mode == 2)
                    theme = dayTime ? LightTheme : DarkTheme + DARK_THEME_START_INDEX;
                else
                    theme = 0;

                if (Map != null)
                {
                    // The style is reapplied only when the index changes or the map is leaving
                    // satellite, because satellite mode left CurrentTheme at 0 and would otherwise
                    // match a light theme 0.
                    if (CurrentTheme != theme || Map.MapType == GoogleMap.MapTypeSatellite)
                    {
                        CurrentTheme = theme;
                        Map.SetMapStyle(new MapStyleOptions(Styles[theme]));
                        Map.MapType = GoogleMap.MapTypeNormal;
                    }
                }
                darkElements = theme >= DARK_THEME_START_INDEX;
                darkMenu = theme >= 2;
            }
            return (darkElements, darkMenu);
        }

        /// <summary>
        /// LightTheme is always stored. The style is applied at once only on a normal map that
        /// currently shows a light style. Returns the applied index, or -1 when nothing changed on
        /// screen.
        /// </summary>
        public int SetMapLightTheme(int theme)
        {
            LightTheme = theme;
            if (HasMap && Map.MapType == GoogleMap.MapTypeNormal && CurrentTheme < DARK_THEME_START_INDEX)
            {
                CurrentTheme = LightTheme;
                Map.SetMapStyle(new MapStyleOptions(Styles[CurrentTheme]));
            }
            else
                theme = -1;
            return theme;
        }

        /// <summary>
        /// DarkTheme is always stored and applied only while a dark style is showing. Returns the
        /// Styles index used, DarkTheme plus 3; otherwise theme becomes -4, so the result is -1, as
        /// in SetMapLightTheme.
        /// </summary>
        public int SetMapDarkTheme(int theme)
        {
            DarkTheme = theme;
            if (Map != null && Map.MapType == GoogleMap.MapTypeNormal && CurrentTheme >= DARK_THEME_START_INDEX)
            {
                CurrentTheme = DarkTheme + DARK_THEME_START_INDEX;
                Map.SetMapStyle(new MapStyleOptions(Styles[CurrentTheme]));
            }
            else
                theme = -1 - DARK_THEME_START_INDEX;
            return theme + DARK_THEME_START_INDEX;
        }

        /// <summary>
        /// Starts following: the state goes to two and the camera moves onto the fix, or stays on
        /// its current target when location is null.
        /// </summary>
        public void SetTrackMeMode(AleLocation location)
        {
            TrackMeModeState = 2;
            if (Map != null)
            {
                var zoom = Map.CameraPosition.Zoom;
                if (FollowMeSetsZoom)
                {
                    // With FollowMeSetsZoom, auto zoom takes the level for the current speed;
                    // otherwise MAP_DETAILED_ZOOM is used.
                    zoom = AutoZoomMode && location != null
                        ? ZoomValues[ZoomSwitch.TestValue(location.KalmanSpeed, out bool _)]
                        : MAP_DETAILED_ZOOM;
                }
                else
                {
                    // Without FollowMeSetsZoom, only a wide view is zoomed in. With DetailedZoom
                    // 14, any zoom below 7 jumps to 14, and a zoom of 8.4 (at most 9.33) becomes
                    // Ceiling(10.4) = 11. Views above 9.33 keep their zoom.
                    if (zoom < DetailedZoom / 2)
                        zoom = DetailedZoom;
                    else if (zoom <= DetailedZoom * 2 / 3)
                    {
                        zoom = (float)Math.Ceiling(zoom + 2);
                        if (zoom > Map.MaxZoomLevel)
                            zoom = Map.MaxZoomLevel;
                    }
                }
                // Auto-rotate tilts the camera by MAP_TILT and turns it to the fix bearing, or to
                // north when there is no fix. The track factor of 2.4 lowers the top edge of the
                // tracking rectangle.
                if (AutoRotateMode)
                {
                    MapTrackFactor = 2.4;
                    LatLng center;
                    float bearing;
                    if (location != null)
                    {
                        center = new LatLng(location.Latitude(), location.Longitude());
                        bearing = location.BearingDegrees;
                    }
                    else
                    {
                        center = Map.CameraPosition.Target;
                        bearing = 0;
                    }
                    Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(center, zoom, MAP_TILT, bearing)));
                }
                else
                {
                    var center = location != null ? new LatLng(location.Latitude(), location.Longitude()) : Map.CameraPosition.Target;
                    Map.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(center, zoom));
                }
            }
        }

        public void SetAutoRotateMode(bool autoRotate, AleLocation lastLocation)
        {
            AutoRotateMode = autoRotate;
            // Applies the same track factors as the tracking methods: 2.4 lets the position sit
            // lower on a rotated map, and 6 keeps it nearer the middle otherwise.
            MapTrackFactor = autoRotate ? 2.4 : 6;
            if (Map != null)
            {
                RotateMapStandard(lastLocation, autoRotate);
            }
        }

        /// <summary>
        /// Acts only when the mode really changes. When turning it on with a fix, the camera zooms
        /// to the level for the current speed; otherwise the current zoom is kept and the camera is
        /// only recentered.
        /// </summary>
        public void SetAutoZoomMode(bool autoZoom, AleLocation lastLocation)
        {
            if (AutoZoomMode != autoZoom)
            {
                AutoZoomMode = autoZoom; 
                if (Map != null)
                    AutoZoomMap(lastLocation, autoZoom && lastLocation != null
                        ? ZoomValues[ZoomSwitch.TestValue(lastLocation.KalmanSpeed, out bool _)]
                        : CurrentZoom);
            }
        }

        /// <summary>
        /// The standard cursor hands locationSrc to the map's own location layer and removes any
        /// drawn cursor. Otherwise the layer is turned off and the source is activated with this
        /// helper as listener, so OnLocationChanged draws its own cursor marker.
        /// </summary>
        public void SetPositionCursor(bool standard, ILocationSource locationSrc)
        {
            if (Map != null)
            {
                if (standard)
                {
                    if (MapCursor != null)
                    {
                        MapCursor.Remove();
                        MapCursor = null;
                    }
                    // The source is deactivated before being handed to the map, because the map
                    // activates it again once its location layer is enabled.
                    locationSrc.Deactivate();
                    Map.SetLocationSource(locationSrc);
                    Map.MyLocationEnabled = true;
                }
                else
                {
                    Map.SetLocationSource(null);
                    Map.MyLocationEnabled = false;
                    locationSrc.Activate(this);
                }
            }
        }

        /// <summary>
        /// Snaps the zoom to a half step. Below DetailedZoom it adds one whole level; above it,
        /// half a level. With DetailedZoom 14, a zoom of 12.3 snaps to 12.5, becomes 13.5 and
        /// rounds to 14 under Math.Round's default round-half-to-even; a zoom of 14.2 snaps to 14.0
        /// and becomes 14.5. Returns false when there is no map or the zoom is already at the
        /// maximum.
        /// </summary>
        public bool ZoomIn()
        {
            if (Map == null) return false;
            float zoom = CurrentZoom;
            if (zoom < Map.MaxZoomLevel)
            {
                zoom = (float)Math.Round(zoom / 0.5) * 0.5f;
                if (zoom < DetailedZoom)
                {
                    zoom += 1;
                    if (zoom < DetailedZoom)
                        zoom = (float)Math.Round(zoom);
                }
                else
                    zoom += 0.5f;
                if (zoom > Map.MaxZoomLevel)
                    zoom = Map.MaxZoomLevel;
                // A zoom button press should not end following. Its own animation will subtract
                // one again, so a state of one is raised back to two; a state of zero stays off.
                if (TrackMeModeState == 1)
                    TrackMeModeState = 2;
                Map.AnimateCamera(CameraUpdateFactory.ZoomTo(zoom));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// The mirror of ZoomIn. At or below DetailedZoom it steps down one whole level; above it,
        /// by half a level. With DetailedZoom 14, 14.2 snaps to 14.0 and becomes 13, while 15.3
        /// snaps to 15.5 and becomes 15.
        /// </summary>
        public bool ZoomOut()
        {
            if (Map == null) return false;
            float zoom = CurrentZoom;
            if (zoom > Map.MinZoomLevel)
            {
                zoom = (float)Math.Round(zoom / 0.5) * 0.5f;
                if (zoom <= DetailedZoom)
                {
                    zoom -= 1;
                    zoom = (float)Math.Round(zoom);
                }
                else
                    zoom -= 0.5f;
                if (zoom < Map.MinZoomLevel)
                    zoom = Map.MinZoomLevel;
                if (TrackMeModeState == 1)
                    TrackMeModeState = 2;
                Map.AnimateCamera(CameraUpdateFactory.ZoomTo(zoom));
                return true;
            }
            else
                return false;
        }

        /// <summary>
        /// Clamps the requested zoom to the map's range. It keeps the current tilt and bearing,
        /// restarts following, and chooses a center that depends on the rotate mode.
        /// </summary>
        protected void AutoZoomMap(AleLocation location, float zoom)
        {
            if (zoom > Map.MaxZoomLevel)
                zoom = Map.MaxZoomLevel;
            else if (zoom < Map.MinZoomLevel)
                zoom = Map.MinZoomLevel;

            LatLng center;
            if (location == null)
                center = Map.CameraPosition.Target;
            else if (!AutoRotateMode)
                center = new LatLng(location.Declination, location.RightAscension);
            else
            {
                double distanceToCenter;
                try
                {
                    LatLng point1 = Map.Projection.FromScreenLocation(new Point(MapFrame.MeasuredWidth / 2, MapFrame.MeasuredHeight));
                    LatLng cent = Map.CameraPosition.Target;
                    // The look-ahead is two thirds of the ground distance from the camera target
                    // to the bottom center of the view, scaled to the new zoom. Going from 15 to
                    // 17 multiplies it by 2^(15-17) = 0.25, because each zoom level halves the
                    // ground shown. If the projection fails, the distance is zero and the camera
                    // centers on the fix.
                    distanceToCenter = new LatLonValue(cent.Latitude, cent.Longitude).DistanceTo(point1.Latitude, point1.Longitude, 6.371e6) * 0.66
                        * Math.Pow(2.0, CurrentZoom - zoom);
                }
                catch
                {
                    distanceToCenter = 0;
                }
                // Moving the center ahead along the heading places the position in the lower part
                // of the rotated, tilted view.
                var noseCenter = location.PointTo(distanceToCenter, location.Heading, 6.371e6);

                center = new LatLng(noseCenter.Latitude(), noseCenter.Longitude());
            }
            TrackMeModeState = 2;
            Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(center, zoom, Map.CameraPosition.Tilt, Map.CameraPosition.Bearing)));
        }

        /// <summary>
        /// Paddings are fractions of the frame's measured size taken from each edge. For a 1080 by
        /// 1920 frame with paddings 1/6, 1/6, 1/6, 1/6 the rectangle is (180, 320, 900, 1600). The
        /// frame must already be measured.
        /// </summary>
        protected Rect MapRectangle(double paddingLeft, double paddingTop, double paddingRight, double paddingBottom)
        {
            var width = MapFrame.MeasuredWidth;
            var height = MapFrame.MeasuredHeight;
            return new Rect((int)(width * paddingLeft), (int)(height * paddingTop), (int)(width * (1 - paddingRight)), (int)(height * (1 - paddingBottom)));
        }

        /// <summary>
        /// Returns true when the averaged heading differs from the map bearing by more than the
        /// allowed amount; both are in radians. The table gives the limit of the first pair whose
        /// speed threshold is above the current speed. For example, with [10, 0.35, 30, 0.17] a
        /// speed of 20 allows 0.17. Faster speeds allow 5 degrees, and without a table the limit is
        /// 10 degrees.
        /// </summary>
        protected bool ChangeMapHeading(double avgHeading, double mapHeading, double speed)
        {
            double headingDelta = Math.Abs(avgHeading.BearingsDiff(mapHeading));
            if (SpeedHeadingTable != null)
            {
                for (int i = 0; i < SpeedHeadingTable.Length; i += 2)
                {
                    if (speed < SpeedHeadingTable[i])
                        return headingDelta > SpeedHeadingTable[i + 1];
                }
                return headingDelta > 5.0/180.0 * Math.PI;
            }
            else
                return headingDelta > 10.0 / 180.0 * Math.PI;
        }

        /// <summary>
        /// Moves the camera on every call it receives, unlike TrackMapStandard, which waits until
        /// the position leaves a rectangle. Heading is in radians and is converted to degrees for
        /// the camera bearing.
        /// </summary>
        protected void TrackMapContinuous(AleLocation myCarPos)
        {
            TrackMeModeState = 2;
            if (AutoRotateMode)
            {
                double distanceToCenter;
                try
                {
                    LatLng point1 = Map.Projection.FromScreenLocation(new Point(MapFrame.MeasuredWidth / 2, MapFrame.MeasuredHeight));
                    LatLng cent = Map.CameraPosition.Target;
                    // Two thirds of the distance from the camera target to the bottom center of
                    // the screen; a projection failure gives zero and the camera centers on the
                    // position.
                    distanceToCenter = new LatLonValue(cent.Latitude, cent.Longitude).DistanceTo(point1.Latitude, point1.Longitude, 6.371e6) * 0.66;
                }
                catch
                {
                    distanceToCenter = 0;
                }

                var noseCenter = myCarPos.PointTo(distanceToCenter, myCarPos.Heading, 6.371e6);

                Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new LatLng(noseCenter.Latitude(), noseCenter.Longitude()), Map.CameraPosition.Zoom, Map.CameraPosition.Tilt, (float)(myCarPos.Heading * 180 / Math.PI))));
            }
            else
                Map.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(myCarPos.Latitude(), myCarPos.Longitude())));
            MapTrackFactor = AutoRotateMode ? 2 : 6;
        }

        /// <summary>
        /// Moves the camera only when the position's screen point leaves the inner rectangle, whose
        /// top padding depends on MapTrackFactor. Returns whether a move was started.
        /// </summary>
        protected bool TrackMapStandard(AleLocation myCarPos)
        {
            LatLng point = new(myCarPos.Latitude(), myCarPos.Longitude());
            Point mapPoint = Map.Projection.ToScreenLocation(point);
            Rect mapRectangle = MapRectangle(1.0 / 6, 1 / MapTrackFactor, 1.0 / 6, 1.0 / 6);
            bool outOfContentArea = !mapRectangle.Contains(mapPoint.X, mapPoint.Y);
            if (outOfContentArea)
            {
                TrackMeModeState = 2;
                // Below zoom 11 on a north-up map, the camera simply recenters on the position.
                // Otherwise it computes a center offset along the heading.
                if (AutoRotateMode || (Map.CameraPosition.Zoom >= 11))
                {
                    if (AutoRotateMode)
                    {
                        try
                        {
                            // In rotate mode, the distance is measured to the bottom center of the
                            // view, falling back to the camera target when the projection yields
                            // nothing or throws.
                            point = Map.Projection.FromScreenLocation(new Point(MapFrame.MeasuredWidth / 2, MapFrame.MeasuredHeight));
                            if (point == null)
                                point = Map.CameraPosition.Target;
                        }
                        catch
                        {
                            point = Map.CameraPosition.Target;
                        }
                    }
                    else
                        point = Map.CameraPosition.Target;

                    LatLonValue cent = new(point.Latitude, point.Longitude);
                    // Half of the distance in rotate mode and two thirds otherwise. This value is
                    // used as the offset of the new center from the position.
                    var distanceToCenter = myCarPos.DistanceTo(cent, 6.371e6) * (AutoRotateMode ? 0.5 : 0.66);
                    var nose = myCarPos.PointTo(distanceToCenter, myCarPos.Heading.OppositeBearing(false), 6.371e6);
                    try
                    {
                        Point p = Map.Projection.ToScreenLocation(new LatLng(nose.Latitude(), nose.Longitude()));
                        // The point that far behind the position is tested against the rectangle.
                        // If it is inside, the center is put that far ahead along the heading; if
                        // not, or if projecting it throws, the center falls back to the position
                        // itself.
                        if (mapRectangle.Contains(p.X, p.Y))
                            nose = myCarPos.PointTo(distanceToCenter, myCarPos.Heading, 6.371e6);
                        else
                            nose.SetSpherical(myCarPos.Latitude() * Math.PI / 180, myCarPos.Longitude() * Math.PI / 180);
                    }
                    catch
                    {
                        nose.SetSpherical(myCarPos.Latitude() * Math.PI / 180, myCarPos.Longitude() * Math.PI / 180);
                    }
                    // In rotate mode, the bearing follows the heading converted from radians to
                    // degrees; otherwise the map is turned north-up.
                    Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(new LatLng(nose.Latitude(), nose.Longitude()), Map.CameraPosition.Zoom, Map.CameraPosition.Tilt, AutoRotateMode ? (float)(myCarPos.Heading * 180 / Math.PI) : 0)));
                }
                else
                    Map.AnimateCamera(CameraUpdateFactory.NewLatLng(new LatLng(myCarPos.Latitude(), myCarPos.Longitude())));
                MapTrackFactor = AutoRotateMode ? 2 : 6;
            }
            return outOfContentArea;
        }

        /// <summary>
        /// Switches between a tilted map turned to the fix bearing and a flat, north-up map, both
        /// centered on the fix or on the current target when there is none.
        /// </summary>
        protected void RotateMapStandard(AleLocation location, bool auto)
        {
            // Raises the state to two only when it is one, so a map the user has stopped following
            // is not made to follow again by a rotation change.
            Interlocked.CompareExchange(ref TrackMeModeState, 2, 1);
            LatLng center = location != null ? new LatLng(location.Latitude(), location.Longitude()) : Map.CameraPosition.Target;
            if (auto)
            {
                MapTrackFactor = 2.4;
                Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(center, Map.CameraPosition.Zoom, MAP_TILT, location != null ? location.BearingDegrees : 0)));
            }
            else
                Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(center, Map.CameraPosition.Zoom, 0, 0)));
        }


        /// <summary>
        /// Does nothing while following is off or the camera is moving. A change of the auto zoom
        /// band takes priority and replaces the ordinary move for this fix.
        /// </summary>
        public void UpdateMapPositionContinuous(AleLocation location)
        {
            if (Map != null && TrackMeModeState > 0 && MapCameraChanging == 0)
            {
                double speed = location.KalmanSpeed;
                if (AutoZoomMode && ZoomSwitch.TestValue(speed, out int zoomIndex))
                {
                    AutoZoomMap(location, ZoomValues[zoomIndex]);
                    return;
                }
                // After each move, the next 6 fixes are skipped at speed 10 or less, 4 at 20 or
                // less, and 2 below MAP_AUTO_ZOOM_SPEED. At or above that speed the counter is
                // reset, so every fix moves the camera.
                if (speed >= MAP_AUTO_ZOOM_SPEED)
                    TrackDelayCounter = 0;
                if (TrackDelayCounter == 0)
                {
                    TrackMapContinuous(location);
                    if (speed <= 10)
                        TrackDelayCounter = 6;
                    else if (speed <= 20)
                        TrackDelayCounter = 4;
                    else if (speed < MAP_AUTO_ZOOM_SPEED)
                        TrackDelayCounter = 2;
                }
                else
                    TrackDelayCounter--;
            }
        }

        /// <summary>
        /// Same guards as the continuous variant. After the auto zoom check, a heading change
        /// beyond the speed-dependent limit turns the map; otherwise the camera follows only when
        /// the position leaves the tracking rectangle.
        /// </summary>
        public void UpdateMapPositionStandard(AleLocation location, double averageHeading)
        {
            if (Map != null && TrackMeModeState > 0 && MapCameraChanging == 0)
            {
                if (AutoZoomMode && ZoomSwitch.TestValue(location.KalmanSpeed, out int zoomIndex))
                {
                    AutoZoomMap(location, ZoomValues[zoomIndex]);
                    return;
                }

                // The camera bearing is in degrees and is converted to radians to match the
                // averaged heading.
                if (AutoRotateMode && ChangeMapHeading(averageHeading, Map.CameraPosition.Bearing * Math.PI / 180.0, location.KalmanSpeed))
                    RotateMapStandard(location, true);
                else
                    TrackMapStandard(location);
            }
        }

        /// <summary>
        /// Adds the four corners in the order near left, far left, far right, near right.
        /// GetContentArea and AddSpeedtrap depend on this order when they read by index.
        /// </summary>
        protected static void GetMapViewPort(GoogleMap map, List<CartesianValue> viewPort)
        {
            LatLng r1 = map.Projection.VisibleRegion.FarLeft;
            LatLng r2 = map.Projection.VisibleRegion.FarRight;
            LatLng l1 = map.Projection.VisibleRegion.NearLeft;
            LatLng l2 = map.Projection.VisibleRegion.NearRight;
            viewPort.Add(new CartesianValue(l1.Latitude, l1.Longitude, true));
            viewPort.Add(new CartesianValue(r1.Latitude, r1.Longitude, true));
            viewPort.Add(new CartesianValue(r2.Latitude, r2.Longitude, true));
            viewPort.Add(new CartesianValue(l2.Latitude, l2.Longitude, true));
        }

        /// <summary>
        /// Measures the viewport width from the angle between the two far corners and its depth
        /// from the angle between near left and far left, then passes fractions of these as four
        /// margins to InflateConvex. A tilted landscape view gets a third of the width and the full
        /// depth ahead, but only half that depth on the other side. A tilted portrait view gets two
        /// thirds of each, with a quarter of the depth on the other side. A flat view gets half on
        /// every side.
        /// </summary>
        protected static void GetContentArea(List<CartesianValue> viewPort, float mapTilt, int orientation, List<CartesianValue> area)
        {
            double w, left, right;
            if (mapTilt > 0)
            {
                if (orientation > 1) // landscape
                {
                    w = viewPort[1].Angle(viewPort[2]) / 3;
                    left = viewPort[0].Angle(viewPort[1]) / 1;
                    right = left / 2;
                }
                else
                {
                    w = viewPort[1].Angle(viewPort[2]) / 1.5;
                    left = viewPort[0].Angle(viewPort[1]) / 1.5;
                    right = left / 4;
                }
            }
            else
            {
                w = viewPort[1].Angle(viewPort[2]) / 2;
                left = viewPort[0].Angle(viewPort[1]) / 2;
                right = left;
            }
            viewPort.InflateConvex([w, left, w, right], area);
        }

        /// <summary>
        /// True as soon as any viewport corner lies outside the content polygon; UpdateMapObjects
        /// then recomputes the polygon.
        /// </summary>
        public static bool OutOfContentArea(List<CartesianValue> viewPort, List<CartesianValue> contentArea)
        {
            return viewPort.Any((CartesianValue p) => !p.InsideConvex(contentArea));
        }

        /// <summary>
        /// A click can hit the main marker or one of the two direction shapes, so all three ids are
        /// compared. The first match across the groups is returned, and null when there is none.
        /// </summary>
        public SpeedtrapMapMarker FindSpeedtrapMarker(Marker marker)
        {
            SpeedtrapMapMarker sm;
            Func<SpeedtrapMapMarker, bool> identical = (SpeedtrapMapMarker sm) => sm.Marker.Id == marker.Id || sm.Shape1 != null && sm.Shape1.Id == marker.Id || sm.Shape2 != null && sm.Shape2.Id == marker.Id;
            foreach (var group in SpeedtrapMarkers.Values)
            {
                sm = group.FirstOrDefault(identical);
                if (sm != null)
                    return sm;
            }
            return null;
        }

        /// <summary>
        /// Returns (0, 0) when no map is set, instead of failing.
        /// </summary>
        public Point ToScreenLocation(LatLng location)
        {
            return Map != null
                ? Map.Projection.ToScreenLocation(location)
                : new Point(0, 0);
        }

        /// <summary>
        /// Each step tolerates the field being null. The animator is stopped and detached before
        /// being dropped, and the tile provider is reset after its overlay is removed. The marker
        /// dictionaries are emptied, not replaced. Clearing DefaultPOITypesMarkerKeys empties the
        /// caller's dictionary instance before the property is set to null.
        /// </summary>
        public void Reset()
        {
            if (MapCursorAnimator != null)
            {
                if (MapCursorAnimator.IsRunning)
                    MapCursorAnimator.Cancel();
                MapCursorAnimator.Update -= OnCursorAnimatorUpdate;
                MapCursorAnimator = null;
            }

            if (MapOverlay != null)
            {
                MapOverlay.Remove();
                MapOverlay.ClearTileCache();
                MapOverlay = null;
                MapTileProvider.Reset();
                MapTileProvider = null;
            }
            if (DefaultPOITypesMarkerKeys != null)
            {
                DefaultPOITypesMarkerKeys.Clear();
                DefaultPOITypesMarkerKeys = null;
            }
            if (AllMapObjects != null)
            {
                foreach (var spList in AllMapObjects.Values)
                    spList.Clear();
                AllMapObjects.Clear();
            }

            if (SpeedtrapMarkers != null)
            {
                foreach (var mList in SpeedtrapMarkers.Values)
                {
                    mList.ForEach((SpeedtrapMapMarker m) => m.RemoveFromMap());
                    mList.Clear();
                }
                SpeedtrapMarkers.Clear();
            }

            if (SectionPolylines != null)
            {
                SectionPolylines.Clear();
                SectionPolylines = null;
            }

            ContentArea = null;
            TileLevel = -1;
            // Map.Clear removes everything still drawn, including the cursor and the geometry
            // polylines, so MapCursor is nulled to let OnLocationChanged create a new one.
            Map?.Clear();
            MapCursor = null;
        }

        /// <summary>
        /// A null route removes the polyline for that id. A non-null route draws it once per id,
        /// and a later call with the same id keeps the existing line, except for
        /// DEFAULT_GEOMETRY_ID, which is redrawn each time.
        /// </summary>
        public void ShowGeometry(string id, IList<CartesianValue> route, uint strokeColor)
        {
            if (Map != null)
            {
                if (route != null)
                {
                    if (SectionPolylines == null)
                        SectionPolylines = [];
                    if (id == DEFAULT_GEOMETRY_ID && SectionPolylines.TryGetValue(id, out var defPolyline))
                    {
                        defPolyline.Remove();
                        SectionPolylines.Remove(DEFAULT_GEOMETRY_ID);
                    }
                    if (!SectionPolylines.ContainsKey(id))
                    {
                        var polyline = new Java.Util.ArrayList(route.Count);
                        foreach (var r in route)
                            polyline.Add(new LatLng(r.Latitude(), r.Longitude()));
                        // The stroke color is unpacked from its ARGB channels into an Android
                        // color. The line is geodesic, 8 pixels wide, with round joints.
                        var polylineOptions = new PolylineOptions().Geodesic(true).AddAll(polyline).InvokeWidth(8).InvokeJointType(JointType.Round).InvokeColor((int)Android.Graphics.Color.Argb((int)ArgbHelper.Alpha(strokeColor), (int)ArgbHelper.Red(strokeColor), (int)ArgbHelper.Green(strokeColor), (int)ArgbHelper.Blue(strokeColor)));
                        var p = Map.AddPolyline(polylineOptions);
                        SectionPolylines.Add(id, p);
                    }
                }
                else
                {
                    if (SectionPolylines != null && SectionPolylines.TryGetValue(id, out Polyline polyline))
                    {
                        polyline.Remove();
                        SectionPolylines.Remove(id);
                    }
                }
            }
        }

        private void OnCameraIdle(object sender, EventArgs e)
        {
            // Zero lets the position update methods move the camera again.
            MapCameraChanging = 0;
            CameraIdle?.Invoke(this, e);
            // Runs after CameraIdle has been raised, so UpdateContent called from that handler
            // still compares against the zoom of the previous idle.
            PreviousZoom = CurrentZoom;
        }

        private void OnCameraMove(object sender, EventArgs e)
        {
            if (MapMoveCounter == int.MaxValue)
                MapMoveCounter = 0;
            else
                MapMoveCounter++;
            CameraMove?.Invoke(this, e);
        }

        private void OnCameraMoveStarted(object sender, CameraMoveStartedEventArgs e)
        {
            // Any non-zero reason blocks the position updates until the next idle.
            MapCameraChanging = e.Reason;

            // One decrement per move start. Once following stops, the hysteresis switch is reset
            // so the next auto zoom starts without the old band.
            TrackMeModeState--;
            if (TrackMeModeState <= 0)
                ZoomSwitch.Reset();
            CameraMoveStarted?.Invoke(this, e);
        }

        private void OnMapClick(object sender, MapClickEventArgs e)
        {
            MapClick?.Invoke(this, e);
        }

        private void OnMarkerClick(object sender, MarkerClickEventArgs e)
        {
            var sm = FindSpeedtrapMarker(e.Marker);
            if (sm != null)
            {
                // Size type 1 markers below DetailedZoom zoom the map onto the speedtrap instead
                // of raising MarkerClick: to FullZoom from below it, otherwise to DetailedZoom,
                // keeping the tilt and bearing in rotate mode. Full size markers, and any marker
                // at DetailedZoom or above, raise MarkerClick.
                if (Map.CameraPosition.Zoom < DetailedZoom && sm.MarkerSizeType != 0)
                {
                    var center = new LatLng(sm.Speedtrap.Latitude, sm.Speedtrap.Longitude);
                    var zoom = Map.CameraPosition.Zoom < FullZoom ? FullZoom : DetailedZoom;
                    if (AutoRotateMode)
                        Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(center, zoom, MAP_TILT, Map.CameraPosition.Bearing)));
                    else
                        Map.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(center, zoom));
                }
                else
                    MarkerClick?.Invoke(this, sm);
            }
            // The click is marked as handled even for markers that are not speedtraps, which stops
            // the map's default response to a marker click.
            e.Handled = true;
        }

        /// <summary>
        /// The animation end value is the start plus a signed difference, so it can pass 360 or go
        /// below 0. Wrapping keeps the rotation in [0, 360); for example, 370 is shown as 10.
        /// </summary>
        private void OnCursorAnimatorUpdate(object sender, ValueAnimator.AnimatorUpdateEventArgs e)
        {
            float val = (float)e.Animation.AnimatedValue;
            if (val < 0)
                val += 360;
            else if (val >= 360)
                val -= 360;
            MapCursor.Rotation = val;
        }

        private void OnMyLocationChange(object sender, MyLocationChangeEventArgs e)
        {
            OnLocationChanged(e.Location);
        }

        /// <summary>
        /// Expects Map to be set. A GPS fix with accuracy of 50 or less counts as good, shows the
        /// cursor icon and turns with the bearing. Any other fix shows the position icon,
        /// unrotated. The provider string kept in the marker Tag records which icon is shown, so a
        /// change of quality swaps it.
        /// </summary>
        public void OnLocationChanged(Android.Locations.Location location)
        {
            string provider;
            if (location.Provider == LocationManager.GpsProvider)
                provider = location.Accuracy <= 50 ? "gps" : "bad_gps";
            else
                provider = location.Provider ?? string.Empty;

            LatLng latLong = new(location.Latitude, location.Longitude);

            float bearing = location.HasBearing ? location.Bearing : 0;
            // The cursor is drawn only when the map's own location layer is off, that is, when
            // SetPositionCursor chose the custom cursor.
            if (!Map.MyLocationEnabled)
            {
                if (MapCursor == null)
                {
                    MapCursor = Map.AddMarker(new MarkerOptions().SetPosition(latLong).Anchor(0.5f, 0.5f).SetRotation(bearing).SetIcon(provider == "gps" ? MapCursorIcon : MapPositionIcon));
                    // ZIndex 100 stacks the cursor over speedtrap markers, which use 8, 14 or 10
                    // plus priority.
                    MapCursor.ZIndex = 100;
                    MapCursor.Tag = provider;
                    MapCursor.Flat = true;
                }
                else if (provider == "gps")
                {
                    if (MapCursor.Tag.ToString() != "gps")
                    {
                        MapCursor.SetIcon(MapCursorIcon);
                        MapCursor.SetAnchor(0.5f, 0.5f);
                        MapCursor.Tag = "gps";
                        MapCursor.Rotation = bearing;
                    }
                    else
                    {
                        float headingDif;
                        // Bearing changes under 5 are applied directly. Larger ones are animated
                        // over 500 ms from the current rotation to the rotation plus the
                        // difference, reusing one animator and cancelling any run still in
                        // progress.
                        if (Math.Abs(headingDif = MapCursor.Rotation.BearingsDiff(bearing, true)) < 5)
                            MapCursor.Rotation = bearing;
                        else
                        {
                            if (MapCursorAnimator == null)
                            {
                                MapCursorAnimator = ValueAnimator.OfFloat([MapCursor.Rotation, MapCursor.Rotation + headingDif]);
                                MapCursorAnimator.SetDuration(500);
                                MapCursorAnimator.RepeatMode = ValueAnimatorRepeatMode.Restart;
                                MapCursorAnimator.RepeatCount = 0;
                                MapCursorAnimator.Update += OnCursorAnimatorUpdate;
                            }
                            else
                            {
                                if (MapCursorAnimator.IsRunning)
                                    MapCursorAnimator.Cancel();
                                MapCursorAnimator.SetFloatValues([MapCursor.Rotation, MapCursor.Rotation + headingDif]);
                            }
                            MapCursorAnimator.Start();
                        }
                    }
                    MapCursor.Position = latLong;
                }
                else
                {
                    if (MapCursor.Tag.ToString() == "gps")
                    {
                        MapCursor.SetIcon(MapPositionIcon);
                        MapCursor.SetAnchor(0.5f, 0.5f);
                        MapCursor.Rotation = 0;
                        MapCursor.Tag = provider;
                    }
                    MapCursor.Position = latLong;
                }
            }
            // The first fix centers the map at InitialZoom with a 1 ms animation, tilted when
            // auto-rotate is on, and facing north.
            if (InitMapCenterZoom)
            {
                if (AutoRotateMode)
                    Map.AnimateCamera(CameraUpdateFactory.NewCameraPosition(new CameraPosition(latLong, InitialZoom, MAP_TILT, 0)), 1, null);
                else
                    Map.AnimateCamera(CameraUpdateFactory.NewLatLngZoom(latLong, InitialZoom), 1, null);
                InitMapCenterZoom = false;
            }
        }

        /// <summary>
        /// Redraws the main marker of an already drawn speedtrap, matched by reference, so a
        /// changed state shows. Its size type and direction shapes are kept, and only the shapes'
        /// alpha is updated. A speedtrap that is hidden or has no marker is ignored.
        /// </summary>
        public void UpdateSpeedtrap(Speedtrap speedtrap)
        {
            if (Map == null || speedtrap == null || speedtrap.HideOnMap)
                return;
            SpeedtrapMapMarker found = null;
            foreach (var group in SpeedtrapMarkers.Values)
            {
                if ((found = group.FirstOrDefault(sm => sm.Speedtrap == speedtrap)) != null)
                    break;
            }
            
            if (found != null)
            {
                int size = found.MarkerSizeType;
                float anchorX = 0, anchorY = 1;
                long mMarker;
                // The icon key comes from the alert's color and icon when there is an alert,
                // otherwise from the default key for the speedtrap type, and is 0 when the type
                // has none.
                if (found.Speedtrap.Alert != null)
                    mMarker = GraphicSystem.IconColorKey(found.Speedtrap.Alert.ColorArgb, found.Speedtrap.Alert.IconIndex);
                else if (!DefaultPOITypesMarkerKeys.TryGetValue(found.Speedtrap.SpeedtrapType, out mMarker))
                    mMarker = 0;
                int mMod = GraphicSystem.MarkerModification(found.Speedtrap);
                found.Marker?.Remove();
                found.Marker = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(found.Speedtrap.Latitude, found.Speedtrap.Longitude)).Anchor(anchorX, anchorY).SetIcon(FromBitmap(MarkersFactory(mMarker, mMod, size))));
                // Low-reliability real-time and inactive speedtraps are dimmed to a third and put
                // at Z 8. Otherwise section cameras sit at Z 14 and other speedtraps at 10 plus
                // their priority.
                if (found.Speedtrap.Reliability < 0.5 && found.Speedtrap.IsRealtime || !found.Speedtrap.IsActive)
                {
                    found.Marker.Alpha = 0.33f;
                    found.Marker.ZIndex = 8;
                    if (found.Shape1 != null)
                        found.Shape1.Alpha = 0.5f;
                    if (found.Shape2 != null)
                        found.Shape2.Alpha = 0.5f;
                }
                else
                {
                    if (found.Speedtrap.IsSectionCamera)
                        found.Marker.ZIndex = 14;
                    else
                        found.Marker.ZIndex = 10 + (int)found.Speedtrap.Priority;
                    if (found.Shape1 != null)
                        found.Shape1.Alpha = 1;
                    if (found.Shape2 != null)
                        found.Shape2.Alpha = 1;
                }
            }
        }

        /// <summary>
        /// Adds one speedtrap to the current marker set without a full rebuild. Below FullZoom, the
        /// overlay tiles are instead invalidated so they redraw with the new data. At or above
        /// FullZoom, the speedtrap joins the group of its tile and gets a marker and direction
        /// shapes.
        /// </summary>
        public void AddSpeedtrap(Speedtrap speedtrap, int orientation)
        {
            if (Map == null || speedtrap == null || speedtrap.HideOnMap)
                return;

            if (CurrentZoom < FullZoom)
            {
                MapOverlay?.ClearTileCache();
                return;
            }

            AllMapObjects ??= [];
            // Right after Reset the tile level is unknown, so it is derived here from the viewport
            // and content area, capped at 14, and taken from the first covering tile.
            if (TileLevel < 0)
            {
                List<CartesianValue> vPort = new(4);
                GetMapViewPort(Map, vPort);
                List<CartesianValue> cArea = new(4);
                GetContentArea(vPort, Map.CameraPosition.Tilt, orientation, cArea);
                var cTarget = Map.CameraPosition.Target;
                int level = SphereGridHelper.LevelForCircleToTriangleRatio(vPort[0].Angle(cTarget.Latitude * Math.PI / 180, cTarget.Longitude * Math.PI / 180), LargeScreen ? 16 : 4);
                var tiles = SphereGridTile.CoverPolygonByTiles(cArea, level > 14 ? 14 : level);
                TileLevel = tiles[0].Level;
            }
            long quadKeyMask = SphereGridHelper.QuadKeyMask(TileLevel);
            // Masking the quad key to TileLevel gives the key of the grid tile that contains the
            // speedtrap. This key groups both AllMapObjects and SpeedtrapMarkers.
            long metaQuadKey = speedtrap.QuadKey & quadKeyMask;
            if (AllMapObjects.TryGetValue(metaQuadKey, out var speedtraps))
            {
                speedtraps.Add(speedtrap);
                speedtraps.Sort();
            }
            else
                AllMapObjects[metaQuadKey] = [speedtrap];

            var inZoomCount = AllMapObjects[metaQuadKey].Count;
            int tilesCountValue = HighDensity ? 3 : 4;
            float anchorX = 0, anchorY = 1;

            int size, orientationIcon;
            // Size 0 is used when the tile holds fewer than 3 speedtraps in high density, or fewer
            // than 4 otherwise, and at DetailedZoom and above; a crowded tile gets size 1 and the
            // thicker direction icon. Markers already drawn in the same tile are not resized here;
            // UpdateMapObjects does that.
            if (inZoomCount < tilesCountValue || CurrentZoom >= DetailedZoom)
            {
                size = 0;
                orientationIcon = Resource.Drawable.camera_orient_line;
            }
            else
            {
                size = 1;
                orientationIcon = Resource.Drawable.camera_orient_fatline;
            }

            SpeedtrapMapMarker spm = new()
            {
                QuadKey = metaQuadKey,
                Speedtrap = speedtrap,
                MarkerSizeType = size
            };
            long mMarker;

            if (speedtrap.Alert != null)
                mMarker = GraphicSystem.IconColorKey(speedtrap.Alert.ColorArgb, speedtrap.Alert.IconIndex);
            else if (!DefaultPOITypesMarkerKeys.TryGetValue(speedtrap.SpeedtrapType, out mMarker))
                mMarker = 0;
            int mMod = GraphicSystem.MarkerModification(speedtrap);
            spm.Marker = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(speedtrap.Latitude, speedtrap.Longitude)).Anchor(anchorX, anchorY).SetIcon(FromBitmap(MarkersFactory(mMarker, mMod, size))));
            if (speedtrap.Reliability < 0.5 && speedtrap.IsRealtime || !speedtrap.IsActive)
            {
                spm.Marker.Alpha = 0.33f;
                spm.Marker.ZIndex = 8;
            }
            else if (spm.Speedtrap.IsSectionCamera)
                spm.Marker.ZIndex = 14;
            else
                spm.Marker.ZIndex = 10 + (int)spm.Speedtrap.Priority;
            if (speedtrap.DirType != 0)
            {
                // This matches the rule in UpdateMapObjects: in high density, small icons get no
                // direction shapes until near DetailedZoom.
                if (size == 0 || !HighDensity || CurrentZoom >= DetailedZoom - 1)
                {
                    spm.Shape1 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(speedtrap.Latitude, speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)spm.Speedtrap.OppositeDirection).SetIcon(FromResource(orientationIcon)));
                    spm.Shape1.Flat = true;
                    if (speedtrap.Reliability < 0.5 && speedtrap.IsRealtime)
                        spm.Shape1.Alpha = 0.5f;

                    if (speedtrap.DirType == 2)
                    {
                        spm.Shape2 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(speedtrap.Latitude, speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)speedtrap.Direction).SetIcon(FromResource(orientationIcon)));
                        spm.Shape2.Flat = true;
                        if (speedtrap.Reliability < 0.5 && speedtrap.IsRealtime)
                            spm.Shape2.Alpha = 0.5f;
                    }
                    else if (speedtrap.SecondDir >= 0)
                    {
                        // A second direction in radians is reversed and converted to degrees for
                        // the marker rotation.
                        spm.Shape2 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(speedtrap.Latitude, speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)(speedtrap.SecondDir.OppositeBearing(false) * 180 / Math.PI)).SetIcon(BitmapDescriptorFactory.FromResource(Resource.Drawable.camera_orient_line)));
                        spm.Shape2.Flat = true;
                        if (speedtrap.Reliability < 0.5 && speedtrap.IsRealtime)
                            spm.Shape2.Alpha = 0.5f;
                    }
                }
            }

            if (SpeedtrapMarkers.TryGetValue(metaQuadKey, out var markers))
                markers.Add(spm);
            else
                SpeedtrapMarkers[metaQuadKey] = [spm];
        }

        /// <summary>
        /// Removes every speedtrap marker and its shapes from the map and empties the dictionary.
        /// The overlay, the content area and the groupings are left untouched.
        /// </summary>
        protected void ClearMap()
        {
            foreach (var group in SpeedtrapMarkers.Values)
            {
                group.ForEach((SpeedtrapMapMarker m) => m.RemoveFromMap());
                group.Clear();
            }
            SpeedtrapMarkers.Clear(); 
        }

        /// <summary>
        /// At or above FullZoom, markers are updated for the given orientation. Below it, the tile
        /// overlay is used with the display density, and a rebuild is forced when the integer zoom
        /// level differs from the one at the last idle; for example, 10.8 then 11.1. Speed limit
        /// signs are refreshed in both cases.
        /// </summary>
        public void UpdateContent(bool forceUpdate, Android.Content.Context context, int orientation)
        {
            if (Map != null)
            {
                var zoom = CurrentZoom;
                if (zoom >= FullZoom)
                {
                    forceUpdate |= (zoom < DetailedZoom && CurrentZoom >= DetailedZoom) || (zoom >= DetailedZoom && CurrentZoom < DetailedZoom);
                    UpdateMapObjects(forceUpdate, orientation);
                }
                else
                {
                    var displayMetrics = new Display.Metrics(context);
                    forceUpdate |= !((int)Math.Floor(zoom) == (int)Math.Floor(PreviousZoom));
                    UpdateMapObjects(forceUpdate, displayMetrics.Density);
                }
                UpdateMapPolylineWithLimits();
            }
        }

        /// <summary>
        /// The overload taking a float density draws the tile overlay; the one taking an int
        /// orientation draws markers, so the argument type decides which runs. On first use it
        /// drops all markers and the content area and creates a provider, with groups for the
        /// integer zoom, at Z 50. A forced update regroups and clears the cached tiles.
        /// </summary>
        protected void UpdateMapObjects(bool forceUpdate, float pixelDensity)
        {
            if (MapOverlay == null)
            {
                ClearMap();
                ContentArea = null;
                MapTileProvider = new SpeedtrapsTileProvider(GroupsFactory.GroupSpeedtrapsByMapTiles((int)Math.Floor(CurrentZoom)), pixelDensity) { MaxZoom = (int)FullZoom, DefaultPOITypesMarkerKeys = DefaultPOITypesMarkerKeys };
                MapOverlay = Map.AddTileOverlay(new TileOverlayOptions().InvokeZIndex(50).InvokeTileProvider(MapTileProvider));
            }
            else if (forceUpdate)
            {
                ClearMap();
                MapTileProvider.SpeedtrapGroups = GroupsFactory.GroupSpeedtrapsByMapTiles((int)Math.Floor(CurrentZoom));
                MapOverlay.ClearTileCache();
            }
        }

        /// <summary>
        /// Incremental marker update. It removes the tile overlay, keeps a content polygon around
        /// the viewport, and derives the grid level from the view size. It returns early when
        /// nothing changed. Otherwise it regroups if needed, drops markers of tiles no longer
        /// covered, adds entries for speedtraps in covered tiles, and then creates or resizes their
        /// markers.
        /// </summary>
        protected void UpdateMapObjects(bool forceUpdate, int orientation)
        {
            if (MapOverlay != null)
            {
                // Leaving overlay mode forces a full rebuild, because the markers were cleared
                // when the overlay was created.
                MapOverlay.Remove();
                MapOverlay.ClearTileCache();
                MapOverlay = null;
                MapTileProvider.Reset();
                MapTileProvider = null;
                forceUpdate = true;
            }

            var cArea = ContentArea;
            List<CartesianValue> vPort = new List<CartesianValue> { Capacity = 4 };
            GetMapViewPort(Map, vPort);
            var isOutOfContentArea = false;
            if (cArea == null)
            {
                forceUpdate = true;
                cArea = [];
                GetContentArea(vPort, Map.CameraPosition.Tilt, orientation, cArea);
            }
            else
            {
                // While every viewport corner stays inside the content polygon, the old polygon is
                // kept, so small pans do not change the set of covered tiles.
                isOutOfContentArea = OutOfContentArea(vPort, cArea);
                if (isOutOfContentArea)
                {
                    cArea.Clear();
                    GetContentArea(vPort, Map.CameraPosition.Tilt, orientation, cArea);
                }
            }

            var cTarget = Map.CameraPosition.Target;
            // The grid level comes from the angle between the near left corner and the camera
            // target, with a larger ratio for large screens, and is capped at 14.
            int tileLevel = SphereGridHelper.LevelForCircleToTriangleRatio(vPort[0].Angle(cTarget.Latitude * Math.PI / 180, cTarget.Longitude * Math.PI / 180), LargeScreen ? 64 : 16);
            if (tileLevel > 14)
                tileLevel = 14;
            // Nothing to do when no rebuild is forced, the view has not left the content area, and
            // the level is unchanged.
            if (!forceUpdate && !isOutOfContentArea && tileLevel == TileLevel)
                return;

            var tiles = SphereGridTile.CoverPolygonByTiles(cArea, tileLevel);
            long[] quadKeys = [.. tiles.Select(t => t.QuadKey)];
            var quadKeyMask = SphereGridHelper.QuadKeyMask(tileLevel);
            ContentArea = cArea;
            TilesCount = tiles.Count;
            // A new level or a forced update regroups all speedtraps by tiles of that level.
            // Existing markers are rekeyed to the new masked quad keys so that they survive unless
            // they are cleared below.
            if (tileLevel != TileLevel || forceUpdate)
            {
                TileLevel = tileLevel;
                if (AllMapObjects != null)
                {
                    foreach (var spList in AllMapObjects.Values)
                        spList.Clear();
                    AllMapObjects.Clear();
                }
                AllMapObjects = GroupsFactory.GroupSpeedtrapsBySphereTiles(quadKeyMask);
                
                var cnt = SpeedtrapMarkers.Values.Sum(l => l.Count);
                if (cnt != 0)
                {
                    List<SpeedtrapMapMarker> markers = new List<SpeedtrapMapMarker>(cnt);
                    foreach (var group in SpeedtrapMarkers.Values)
                        markers.AddRange(group);
                    foreach (var sm in markers)
                        sm.QuadKey = sm.Speedtrap.QuadKey & quadKeyMask;
                    var lookup = markers.ToLookup(sm => sm.QuadKey);
                    SpeedtrapMarkers = lookup.ToDictionary(g => g.Key, g => g.ToList());
                }
            }
            // A forced update removes every marker. Otherwise only groups whose tile is not among
            // the covering tiles are removed, and the others keep their drawn markers.
            if (forceUpdate)
                ClearMap();
            else
            {
                var keysSet = new HashSet<long>(quadKeys);
                foreach (var mapMarkersQuadKey in SpeedtrapMarkers.Keys.ToArray())
                {
                    if (!keysSet.Contains(mapMarkersQuadKey))
                    {
                        SpeedtrapMarkers[mapMarkersQuadKey].ForEach((SpeedtrapMapMarker m) => m.RemoveFromMap());
                        SpeedtrapMarkers[mapMarkersQuadKey].Clear();
                        SpeedtrapMarkers.Remove(mapMarkersQuadKey);
                    }
                }
            }
            // Adds an entry without a drawn marker for each speedtrap of a covered tile that has
            // none yet. The loop below draws it.
            for (int tileIndex = 0; tileIndex < quadKeys.Length; tileIndex++)
            {
                if (AllMapObjects.TryGetValue(quadKeys[tileIndex], out List<Speedtrap> sets) && sets.Count != 0)
                {
                    if(!SpeedtrapMarkers.TryGetValue(quadKeys[tileIndex], out var markers))
                    {
                        markers = [];
                        SpeedtrapMarkers[quadKeys[tileIndex]] = markers;
                    }
                    foreach (var st in sets)
                    {
                        // Matching is by reference, so a speedtrap already in the group is not
                        // added twice.
                        if (markers.FindIndex((SpeedtrapMapMarker sm) => sm.Speedtrap == st) < 0)
                        {
                            var spl = new SpeedtrapMapMarker() { QuadKey = quadKeys[tileIndex], Speedtrap = st };
                            markers.Add(spl);
                        }
                    }
                }
            }
            var inZoomCount = 0;
            float zoom = CurrentZoom;
            int markerSize;
            float anchorX = 0, anchorY = 1;
            int tilesCountValue = HighDensity ? 3 : 4;
            int orientationIcon;
            foreach (var markersKvp in SpeedtrapMarkers)
            {
                inZoomCount = markersKvp.Value.Count;
                foreach (var sm in markersKvp.Value)
                {
                    // Markers stay normal when zoomed in past DetailedZoom or when a tile holds few
                    // cameras. At 3 or more cameras per tile (high density) or 4 or more (normal),
                    // they switch to the small icon. With Violations equal to 1 a marker is always
                    // small below DetailedZoom.
                    if (zoom >= DetailedZoom || (inZoomCount < tilesCountValue && sm.Speedtrap.Violations != 1))
                    {
                        markerSize = 0;
                        orientationIcon = Resource.Drawable.camera_orient_line;
                    }
                    else
                    {
                        markerSize = 1;
                        orientationIcon = Resource.Drawable.camera_orient_fatline;
                    }
                    // A marker whose size type changes is taken off the map, so the null checks
                    // below redraw it and its shapes with the new icons.
                    if (sm.MarkerSizeType != markerSize)
                    {
                        sm.RemoveFromMap();
                        sm.MarkerSizeType = markerSize;
                    }
                    if (sm.Marker == null)
                    {
                        long mMarker;
                        if (sm.Speedtrap.Alert != null)
                            mMarker = GraphicSystem.IconColorKey(sm.Speedtrap.Alert.ColorArgb, sm.Speedtrap.Alert.IconIndex);
                        else if (!DefaultPOITypesMarkerKeys.TryGetValue(sm.Speedtrap.SpeedtrapType, out mMarker))
                            mMarker = 0;
                        int mMod = GraphicSystem.MarkerModification(sm.Speedtrap);
                        sm.Marker = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(sm.Speedtrap.Latitude, sm.Speedtrap.Longitude)).Anchor(anchorX, anchorY).SetIcon(FromBitmap(MarkersFactory(mMarker, mMod, markerSize))));
                        // Here only inactive speedtraps are dimmed, and Z 14 goes to the start of
                        // a section. This differs from AddSpeedtrap and UpdateSpeedtrap, which
                        // also dim low-reliability real-time speedtraps and raise every section
                        // camera.
                        if (!sm.Speedtrap.IsActive)
                        {
                            sm.Marker.Alpha = 0.33f;
                            sm.Marker.ZIndex = 8;
                        }
                        else
                        {
                            if (sm.Speedtrap.IsSectionCameraStart)
                                sm.Marker.ZIndex = 14;
                            else
                                sm.Marker.ZIndex = 10 + (int)sm.Speedtrap.Priority;
                        }
                    }
                    if (sm.Speedtrap.DirType != 0)
                    {
                        // In high density with small icons, the direction shapes are hidden until
                        // the zoom is within one step of DetailedZoom.
                        if (markerSize == 1 && HighDensity && zoom < DetailedZoom - 1)
                            sm.RemoveDetails();
                        else
                        {
                            if (sm.Shape1 == null)
                            {
                                sm.Shape1 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(sm.Speedtrap.Latitude, sm.Speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)sm.Speedtrap.OppositeDirection).SetIcon(FromResource(orientationIcon)));
                                sm.Shape1.Flat = true;
                                if (!sm.Speedtrap.IsActive)
                                    sm.Shape1.Alpha = 0.5f;
                            }
                            if (sm.Speedtrap.DirType == 2)
                            {
                                if (sm.Shape2 == null)
                                {
                                    sm.Shape2 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(sm.Speedtrap.Latitude, sm.Speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)sm.Speedtrap.Direction).SetIcon(FromResource(orientationIcon)));
                                    sm.Shape2.Flat = true;
                                    if (!sm.Speedtrap.IsActive)
                                        sm.Shape2.Alpha = 0.5f;
                                }
                            }
                            else if (sm.Speedtrap.SecondDir >= 0)
                            {
                                if (sm.Shape2 == null)
                                {
                                    sm.Shape2 = Map.AddMarker(new MarkerOptions().SetPosition(new LatLng(sm.Speedtrap.Latitude, sm.Speedtrap.Longitude)).Anchor(0.5f, 1f).SetRotation((float)(sm.Speedtrap.SecondDir.OppositeBearing(false) * 180 / Math.PI)).SetIcon(FromResource(orientationIcon)));
                                    sm.Shape2.Flat = true;
                                    if (!sm.Speedtrap.IsActive)
                                        sm.Shape2.Alpha = 0.5f;
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Replaces all route sections with new dashed polylines colored by speed limit, with a
        /// sign marker at each section location when zoomed to FullZoom or closer. A null or empty
        /// route just removes the old ones and leaves the list null.
        /// </summary>
        public void UpdateMapPolylineWithLimits(IList<MapRouteWithLimits> route)
        {
            if (Map == null) return;

            if (MapPolylineWithLimits != null)
            {
                foreach (var poly in MapPolylineWithLimits)
                    poly.RemoveFromMap();
                MapPolylineWithLimits.Clear();
            }
            MapPolylineWithLimits = null;

            if (route != null && route.Count > 0)
            {
                MapPolylineWithLimits = new(route.Count);
                var pattern = new PatternItem[] { new Dash(8), new Gap(12) };
                foreach (var section in route)
                {
                    int polylineColor;

                    // Metric limits map 60 or less to red, below 90 to orange, below 110 to yellow
                    // green, and higher to cyan; other units use 30, 50 and 70. A negative limit
                    // is magenta and zero is gray. For example, metric 80 is orange and 55 in
                    // other units is yellow green.
                    if (section.MetricUnits)
                    {
                        if (section.Limit < 0)
                            polylineColor = (int)Android.Graphics.Color.Magenta;
                        else if (section.Limit == 0)
                            polylineColor = (int)Android.Graphics.Color.Gray;
                        else if (section.Limit <= 60)
                            polylineColor = (int)Android.Graphics.Color.Red;
                        else if (section.Limit < 90)
                            polylineColor = (int)Android.Graphics.Color.Orange;
                        else if (section.Limit < 110)
                            polylineColor = (int)Android.Graphics.Color.YellowGreen;
                        else
                            polylineColor = (int)Android.Graphics.Color.Cyan;
                    }
                    else
                    {
                        if (section.Limit < 0)
                            polylineColor = (int)Android.Graphics.Color.Magenta;
                        else if (section.Limit == 0)
                            polylineColor = (int)Android.Graphics.Color.Gray;
                        else if (section.Limit <= 30)
                            polylineColor = (int)Android.Graphics.Color.Red;
                        else if (section.Limit < 50)
                            polylineColor = (int)Android.Graphics.Color.Orange;
                        else if (section.Limit < 70)
                            polylineColor = (int)Android.Graphics.Color.YellowGreen;
                        else
                            polylineColor = (int)Android.Graphics.Color.Cyan;
                    }

                    var limitPoly = Map.AddPolyline(new PolylineOptions().Geodesic(true).AddAll(section.Path).InvokeWidth(8).InvokePattern(pattern).InvokeJointType(JointType.Round).InvokeColor(polylineColor));
                    Bitmap limitSignBmp;
                    // Signs appear only at FullZoom or closer. A negative limit asks the factory
                    // for icon -1, and a zero limit gets no sign.
                    if (Map.CameraPosition.Zoom >= FullZoom)
                    {
                        if (section.Limit < 0)
                            limitSignBmp = SpeedLimitIconsFactory(-1);
                        else if (section.Limit > 0)
                            limitSignBmp = SpeedLimitIconsFactory(section.Limit);
                        else
                            limitSignBmp = null;
                    }
                    else
                        limitSignBmp = null;
                    Marker limitMarker;
                    if (limitSignBmp != null)
                        limitMarker = Map.AddMarker(new MarkerOptions().SetPosition(section.Location).Anchor(0, 1).SetIcon(FromBitmap(limitSignBmp)));
                    else
                        limitMarker = null;
                    MapPolylineWithLimits.Add(new PolylineWithLimit()
                    {
                        LimitSign = limitMarker,
                        Route = limitPoly,
                        Limit = section.Limit,
                        MetricUnits = section.MetricUnits,
                        Location = section.Location
                    });
                }
            }
        }

        /// <summary>
        /// Keeps the signs in step with the zoom without redrawing the polylines. At FullZoom or
        /// closer, missing signs are created by the same rules as above; below it, each section's
        /// details are removed.
        /// </summary>
        public void UpdateMapPolylineWithLimits()
        {
            if (MapPolylineWithLimits != null && Map != null)
            {
                if (Map.CameraPosition.Zoom >= FullZoom)
                {
                    Marker limitMarker;
                    Bitmap limitSignBmp;
                    foreach (var section in MapPolylineWithLimits)
                    {
                        if (section.LimitSign == null)
                        {
                            if (section.Limit < 0)
                                limitSignBmp = SpeedLimitIconsFactory(-1);
                            else if (section.Limit > 0)
                                limitSignBmp = SpeedLimitIconsFactory(section.Limit);
                            else
                                limitSignBmp = null;
                            if (limitSignBmp != null)
                                limitMarker = Map.AddMarker(new MarkerOptions().SetPosition(section.Location).Anchor(0, 1).SetIcon(FromBitmap(limitSignBmp)));
                            else
                                limitMarker = null;
                            section.LimitSign = limitMarker;
                        }
                    }
                }
                else
                {
                    foreach (var section in MapPolylineWithLimits)
                        section.RemoveDetails();
                }
            }
        }
    }
}
