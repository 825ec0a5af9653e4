// Stand-in for the Android platform: location (Android.Locations and the fused provider of
// Android.Gms.Location). There is no receiver: the host feeds fixes (Platform.FeedLocation), which reach
// the LocationManager listeners of their provider and the fused callbacks on the UI thread, each as its own
// copy, and become the last known location. The geocoder answers from the regions the host names.
using Android.Content;
using Android.Gms.Location;
using Android.Locations;
using Android.OS;
using Android.StandIn;

namespace Android.Locations
{
    public enum Accuracy
    {
        NoRequirement = 0,
        Fine = 1,
        Coarse = 2,
    }

    public enum Power
    {
        NoRequirement = 0,
        Low = 1,
        Medium = 2,
        High = 3,
    }

    public enum Availability
    {
        OutOfService = 0,
        TemporarilyUnavailable = 1,
        Available = 2,
    }

    public class Location : Java.Lang.Object, IParcelable
    {
        private float _Accuracy;
        private float _Bearing;
        private float _Speed;
        private double _Altitude;

        public Location(string provider)
        {
            Provider = provider;
        }

        public Location(Location other)
        {
            Provider = other.Provider;
            Latitude = other.Latitude;
            Longitude = other.Longitude;
            Time = other.Time;
            _Accuracy = other._Accuracy;
            _Bearing = other._Bearing;
            _Speed = other._Speed;
            _Altitude = other._Altitude;
            HasAccuracy = other.HasAccuracy;
            HasBearing = other.HasBearing;
            HasSpeed = other.HasSpeed;
            HasAltitude = other.HasAltitude;
        }

        public string Provider { get; set; }

        public double Latitude { get; set; }

        public double Longitude { get; set; }

        /// <summary>Fix time in milliseconds since the Unix epoch (UTC).</summary>
        public long Time { get; set; }

        public bool HasAccuracy { get; private set; }

        public bool HasBearing { get; private set; }

        public bool HasSpeed { get; private set; }

        public bool HasAltitude { get; private set; }

        /// <summary>Radius of 68% confidence in metres.</summary>
        public float Accuracy
        {
            get => _Accuracy;
            set
            {
                _Accuracy = value;
                HasAccuracy = true;
            }
        }

        /// <summary>Degrees east of true north, in [0, 360).</summary>
        public float Bearing
        {
            get => _Bearing;
            set
            {
                _Bearing = ((value % 360f) + 360f) % 360f;
                HasBearing = true;
            }
        }

        /// <summary>Metres per second.</summary>
        public float Speed
        {
            get => _Speed;
            set
            {
                _Speed = value;
                HasSpeed = true;
            }
        }

        /// <summary>Metres above the WGS84 ellipsoid.</summary>
        public double Altitude
        {
            get => _Altitude;
            set
            {
                _Altitude = value;
                HasAltitude = true;
            }
        }

        public override string ToString() => FormattableString.Invariant($"Location[{Provider} {Latitude:0.000000},{Longitude:0.000000}{(HasAccuracy ? $" hAcc={Accuracy}" : "")} t={Time}{(HasSpeed ? $" vel={Speed}" : "")}{(HasBearing ? $" bear={Bearing}" : "")}]");
    }

    public class LocationChangedEventArgs : EventArgs
    {
        public LocationChangedEventArgs(Location location)
        {
            Location = location;
        }

        public Location Location { get; }
    }

    public interface ILocationListener : Runtime.IJavaObject
    {
        void OnLocationChanged(Location location);

        void OnProviderDisabled(string provider);

        void OnProviderEnabled(string provider);

        void OnStatusChanged(string provider, Availability status, Bundle extras);
    }

    public class Criteria : Java.Lang.Object
    {
        public Accuracy Accuracy { get; set; }

        public Power PowerRequirement { get; set; }
    }

    /// <summary>The location system service: listeners by provider and the last fix of each provider.</summary>
    public class LocationManager : Java.Lang.Object
    {
        public const string GpsProvider = "gps";
        public const string NetworkProvider = "network";

        private readonly List<(string Provider, ILocationListener Listener)> _Listeners = new();
        private readonly Dictionary<string, Location> _LastKnown = new();

        internal LocationManager()
        {
        }

        /// <summary>
        /// The enabled provider that best meets the criteria: GPS when fine accuracy or no accuracy is asked
        /// and it is on, else the network; null when none is on (and only enabled ones are wanted).
        /// </summary>
        public string GetBestProvider(Criteria criteria, bool enabledOnly)
        {
            var order = criteria?.Accuracy == Accuracy.Coarse ? new[] { NetworkProvider, GpsProvider } : new[] { GpsProvider, NetworkProvider };
            return order.FirstOrDefault(p => !enabledOnly || Platform.EnabledLocationProviders.Contains(p));
        }

        public Location GetLastKnownLocation(string provider)
        {
            lock (_LastKnown)
            {
                // No permission check is made here or when requesting updates, whereas Android
                // throws SecurityException when the app lacks location permission.
                return _LastKnown.TryGetValue(provider, out var location) ? new Location(location) : null;
            }
        }

        public void RequestLocationUpdates(string provider, long minTimeMs, float minDistanceM, ILocationListener listener)
        {
            // Only gps and network are accepted, so Android's passive provider name also ends in
            // this exception here.
            if (provider != GpsProvider && provider != NetworkProvider)
            {
                throw new Java.Lang.IllegalArgumentException("provider doesn't exist: " + provider);
            }

            // The minimum time and distance are ignored: every fed fix of the provider reaches the
            // listener, whereas Android holds back updates that come sooner or closer than these.
            lock (_Listeners)
            {
                _Listeners.RemoveAll(l => l.Listener == listener);
                _Listeners.Add((provider, listener));
            }
        }

        public void RemoveUpdates(ILocationListener listener)
        {
            lock (_Listeners)
            {
                _Listeners.RemoveAll(l => l.Listener == listener);
            }
        }

        /// <summary>A fix of a provider: kept as its last known location and handed to its listeners.</summary>
        internal void Deliver(Location location)
        {
            lock (_LastKnown)
            {
                _LastKnown[location.Provider] = new Location(location);
            }

            ILocationListener[] listeners;
            lock (_Listeners)
            {
                listeners = _Listeners.Where(l => l.Provider == location.Provider).Select(l => l.Listener).ToArray();
            }

            foreach (var listener in listeners)
            {
                listener.OnLocationChanged(new Location(location));
            }
        }
    }

    public class Address : Java.Lang.Object
    {
        public Address(Java.Util.Locale locale)
        {
            Locale = locale;
        }

        public Java.Util.Locale Locale { get; }

        public string CountryCode { get; set; }
    }

    /// <summary>Reverse geocoding from the regions the host names (Platform.AddRegion): the regions holding the point.</summary>
    public sealed class Geocoder : Java.Lang.Object
    {
        public Geocoder(Context context)
        {
            Context = context;
        }

        public Context Context { get; }

        public Task<IList<Address>> GetFromLocationAsync(double latitude, double longitude, int maxResults)
        {
            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
            {
                throw new Java.Lang.IllegalArgumentException("latitude or longitude out of range");
            }

            // Each address carries only the default locale and a country code; Android's addresses
            // can also hold a latitude, longitude and address lines.
            return Task.Run(() => (IList<Address>)Platform.RegionsAt(latitude, longitude)
                .Take(maxResults)
                .Select(code => new Address(Java.Util.Locale.Default) { CountryCode = code })
                .ToList());
        }
    }

    /// <summary>A snapshot of the satellites the receiver sees.</summary>
    public sealed class GnssStatus : Java.Lang.Object
    {
        private GnssStatus()
        {
        }

        public abstract class Callback : Java.Lang.Object
        {
            public virtual void OnSatelliteStatusChanged(GnssStatus status)
            {
            }
        }
    }
}

namespace Android.Gms.Location
{
    public static class Priority
    {
        public const int PriorityHighAccuracy = 100;
        public const int PriorityBalancedPowerAccuracy = 102;
    }

    public sealed class LocationRequest : Java.Lang.Object
    {
        private LocationRequest()
        {
        }

        public long IntervalMillis { get; private set; }

        public long MinUpdateIntervalMillis { get; private set; }

        public long MaxUpdateDelayMillis { get; private set; }

        public int Priority { get; private set; }

        public sealed class Builder : Java.Lang.Object
        {
            private readonly LocationRequest _Request = new() { Priority = Location.Priority.PriorityBalancedPowerAccuracy };

            public Builder(long intervalMillis)
            {
                _Request.IntervalMillis = intervalMillis;
                _Request.MinUpdateIntervalMillis = intervalMillis;
            }

            public Builder SetPriority(int priority)
            {
                _Request.Priority = priority;
                return this;
            }

            public Builder SetMinUpdateIntervalMillis(long millis)
            {
                _Request.MinUpdateIntervalMillis = millis;
                return this;
            }

            public Builder SetMaxUpdateDelayMillis(long millis)
            {
                _Request.MaxUpdateDelayMillis = millis;
                return this;
            }

            /// <summary>
            /// Build hands out the builder's own request, so a setter called afterwards changes a
            /// request already built; Google's builder returns a new request each time.
            /// </summary>
            public LocationRequest Build() => _Request;
        }
    }

    public sealed class LocationResult : Java.Lang.Object
    {
        internal LocationResult(IList<Locations.Location> locations)
        {
            Locations = locations;
        }

        public IList<Locations.Location> Locations { get; }
    }

    public class LocationCallback : Java.Lang.Object
    {
        public virtual void OnLocationResult(LocationResult result)
        {
        }
    }

    public interface IFusedLocationProviderClient : Runtime.IJavaObject
    {
        Task<Locations.Location> GetLastLocationAsync();

        Task RequestLocationUpdatesAsync(LocationRequest request, LocationCallback callback, Looper looper);

        Task RemoveLocationUpdates(LocationCallback callback);
    }

    public static class LocationServices
    {
        public static IFusedLocationProviderClient GetFusedLocationProviderClient(Context context) => Platform.FusedClient;
    }

    /// <summary>The fused provider: every fed fix, whatever its source, goes to each registered callback.</summary>
    internal sealed class FusedLocationProviderClient : Java.Lang.Object, IFusedLocationProviderClient
    {
        private readonly List<LocationCallback> _Callbacks = new();
        private Locations.Location _Last;

        public Task<Locations.Location> GetLastLocationAsync()
        {
            lock (_Callbacks)
            {
                return Task.FromResult(_Last == null ? null : new Locations.Location(_Last));
            }
        }

        public Task RequestLocationUpdatesAsync(LocationRequest request, LocationCallback callback, Looper looper)
        {
            lock (_Callbacks)
            {
                // The request and the looper are ignored: each fix goes to the callback on its own
                // as soon as FeedLocation's post runs on the UI thread, with none of the interval,
                // priority or batching that the fused provider applies.
                _Callbacks.Remove(callback);
                _Callbacks.Add(callback);
            }

            return Task.CompletedTask;
        }

        public Task RemoveLocationUpdates(LocationCallback callback)
        {
            lock (_Callbacks)
            {
                _Callbacks.Remove(callback);
            }

            return Task.CompletedTask;
        }

        internal void Deliver(Locations.Location location)
        {
            LocationCallback[] callbacks;
            lock (_Callbacks)
            {
                _Last = new Locations.Location(location);
                callbacks = _Callbacks.ToArray();
            }

            foreach (var callback in callbacks)
            {
                callback.OnLocationResult(new LocationResult(new List<Locations.Location> { new Locations.Location(location) }));
            }
        }
    }
}

namespace Android.StandIn
{
    public static partial class Platform
    {
        private static readonly List<(string Code, double South, double West, double North, double East)> _Regions = new();
        private static readonly Lazy<FusedLocationProviderClient> _FusedClient = new(() => new FusedLocationProviderClient());

        /// <summary>Location providers switched on in the device settings.</summary>
        public static HashSet<string> EnabledLocationProviders { get; } = new() { LocationManager.GpsProvider, LocationManager.NetworkProvider };

        internal static FusedLocationProviderClient FusedClient => _FusedClient.Value;

        /// <summary>
        /// A fix from the receiver (or the network, by its provider): on the UI thread it reaches the
        /// LocationManager listeners of its provider and the fused provider's callbacks.
        /// </summary>
        public static void FeedLocation(Location location)
        {
            if (!EnabledLocationProviders.Contains(location.Provider))
            {
                return;
            }

            var fix = new Location(location);
            Post(() =>
            {
                (GetSystemService(Content.Context.LocationService) as LocationManager)?.Deliver(fix);
                FusedClient.Deliver(fix);
            });
        }

        /// <summary>Names the country whose box (degrees) holds a point, for the geocoder.</summary>
        public static void AddRegion(string countryCode, double south, double west, double north, double east)
        {
            lock (_Regions)
            {
                _Regions.Add((countryCode, south, west, north, east));
            }
        }

        internal static IEnumerable<string> RegionsAt(double latitude, double longitude)
        {
            lock (_Regions)
            {
                return _Regions.Where(r => latitude >= r.South && latitude <= r.North && longitude >= r.West && longitude <= r.East)
                    .Select(r => r.Code).ToArray();
            }
        }
    }
}
