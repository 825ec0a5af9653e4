/*
 * Wraps either the fused location client or the platform LocationManager, chosen once in the
 * constructor. Fixes from both paths go through OnNewLocation, which caches the fix and raises
 * LocationChanged. StartUpdates sets GeolocatorEventsCount to -1, so the first fix after it is
 * reverse-geocoded into StartedInRegion before being passed on. RemoveUpdates unregisters and
 * nulls whichever client was in use. The last-location accessors prefer the newest streamed fix
 * over the system's cached one.
 */
using System;
using Android.Content;
using Android.Locations;
using Android.OS;
using Android.Gms.Location;
using BraveRia.SpeedtrapAlert;
using System.Linq;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace SpeedtrapAlertAndroid.LocationProvider
{
    /// <summary>
    /// Adapts fused-client callbacks to the provider's OnNewLocation.
    /// </summary>
    internal class FusedProviderCallback : LocationCallback
    {
        private readonly GenericLocationProvider _fusedProvider;

        public FusedProviderCallback(GenericLocationProvider fusedProvider)
        {
            _fusedProvider = fusedProvider;
        }

        public override async void OnLocationResult(LocationResult result)
        {
            if (result.Locations.Any())
            {
                //callback only comes from gps/network
                Location location = result.Locations.First();
                // Only the first location of a batch is used. Its provider is overwritten to
                // "gps", so downstream code treats fused fixes like satellite fixes.
                location.Provider = "gps";

                await _fusedProvider.OnNewLocation(location);
            }
        }
    }

    public class GenericLocationProvider : Java.Lang.Object, ILocationListener
    {
        public event EventHandler<LocationChangedEventArgs> LocationChanged;

        /// <summary>
        /// Keeps the callback instance so that RemoveUpdates can unregister the same object.
        /// </summary>
        private FusedProviderCallback _FusedCallback;

        /// <summary>
        /// _LastAcquired is set only by streamed updates, while _LastKnown is also filled from the
        /// system's cached location.
        /// </summary>
        private Location _LastAcquired;
        private Location _LastKnown;
        private Context _context;

        public LocationManager LocManager { get; protected set; }
        public IFusedLocationProviderClient FusedClient { get; protected set; }

        public int TimerCounter { get; set; }
        public string StartedInRegion { get; protected set; }

        public int GeolocatorEventsCount { get; set; }

        /// <summary>
        /// Both cached values are labelled Satellite. The property returns null when nothing has
        /// been received or looked up yet.
        /// </summary>
        public AleLocation LastLocation
        {
            get
            {
                if (_LastAcquired != null)
                {
                    return new AleLocation(_LastAcquired.Latitude, _LastAcquired.Longitude, _LastAcquired.Accuracy, LocationProviderType.Satellite);
                }

                if (_LastKnown != null)
                {
                    return new AleLocation(_LastKnown.Latitude, _LastKnown.Longitude, _LastKnown.Accuracy, LocationProviderType.Satellite);
                }

                return null;
            }
        }

        public GenericLocationProvider(Context context, bool useFuse)
        {
            _context = context;

            if (useFuse)
            {
                FusedClient = LocationServices.GetFusedLocationProviderClient(context);
            }
            else
            {
                LocManager = context.GetSystemService(Context.LocationService) as LocationManager;
            }
        }

        /// <summary>
        /// Uses the same preference order as LastLocation and never queries the system.
        /// </summary>
        public bool TryGetLastLocation(out AleLocation location)
        {
            if (_LastAcquired != null)
            {
                location = new AleLocation(_LastAcquired.Latitude, _LastAcquired.Longitude, _LastAcquired.Accuracy, LocationProviderType.Satellite);
            }
            else if (_LastKnown != null)
            {
                location = new AleLocation(_LastKnown.Latitude, _LastKnown.Longitude, _LastKnown.Accuracy, LocationProviderType.Satellite);
            }
            else
            {
                location = null;
            }

            return location != null;
        }

        /// <summary>
        /// Cached fixes are returned first, labelled Satellite. Only when both are null does it ask
        /// the system: GPS then network for LocationManager, or the fused client asynchronously.
        /// Any exception yields null, and a location found by the system is labelled Unknown.
        /// </summary>
        public async Task<AleLocation> GetLastKnownLocation()
        {
            if (_LastAcquired != null)
            {
                return new AleLocation(_LastAcquired.Latitude, _LastAcquired.Longitude, _LastAcquired.Accuracy, LocationProviderType.Satellite);
            }

            if (_LastKnown != null)
            {
                return new AleLocation(_LastKnown.Latitude, _LastKnown.Longitude, _LastKnown.Accuracy, LocationProviderType.Satellite);
            }

            try
            {
                if (LocManager != null)
                {
                    _LastKnown = LocManager.GetLastKnownLocation(LocationManager.GpsProvider);

                    if (_LastKnown == null)
                    {
                        _LastKnown = LocManager.GetLastKnownLocation(LocationManager.NetworkProvider);
                    }
                }
                else if (FusedClient != null)
                {
                    _LastKnown = await FusedClient.GetLastLocationAsync();
                }
                else
                {
                    _LastKnown = null;
                }
            }
            catch
            {
                _LastKnown = null;
            }

            return _LastKnown != null ? new AleLocation(_LastKnown.Latitude, _LastKnown.Longitude, _LastKnown.Accuracy, LocationProviderType.Unknown) : null;
        }

        public void StartUpdates()
        {
            // -1 marks that the next fix is the first one since updates started, which triggers
            // reverse geocoding in OnNewLocation.
            GeolocatorEventsCount = -1;

            if (FusedClient != null)
            {
                // Asks for high accuracy roughly every 1000 ms, never faster than 500 ms, with at
                // most 1000 ms of batching delay.
                var locationRequest = new LocationRequest.Builder(1000)
                                    .SetPriority(Priority.PriorityHighAccuracy)
                                    .SetMinUpdateIntervalMillis(500)
                                    .SetMaxUpdateDelayMillis(1000)
                                    .Build();

                _FusedCallback = new FusedProviderCallback(this);
                // The registration task is not awaited, so a failure to register is not observed
                // here.
                FusedClient.RequestLocationUpdatesAsync(locationRequest, _FusedCallback, null);
            }
            else
            {
                var locCriteria = new Criteria()
                {
                    Accuracy = Accuracy.NoRequirement,
                    PowerRequirement = Power.NoRequirement
                };

                // Only enabled providers are considered. If none is enabled, no updates are
                // requested and no error is raised.
                string best = LocManager.GetBestProvider(locCriteria, true);

                if (best != null)
                {
                    // Requests updates with a 1000 ms minimum interval and a 0 m minimum distance.
                    LocManager.RequestLocationUpdates(best, 1000, 0, this);
                }
            }
        }

        public void RemoveUpdates()
        {
            if (LocManager != null)
            {
                LocManager.RemoveUpdates(this);
                LocManager = null;
            }
            else if (FusedClient != null)
            {
                FusedClient.RemoveLocationUpdates(_FusedCallback);
                FusedClient = null;
            }
        }

        /// <summary>
        /// Trace: StartUpdates sets -1, so the first fix raises it to 0, geocodes, then falls
        /// through to 1 and raises the event. Later fixes just count up and raise. A fix that
        /// arrives while the count is 0, during the first fix's geocoding await, is dropped. If
        /// StartUpdates was never called, the count stays 0 and every fix is dropped.
        /// </summary>
        public async Task OnNewLocation(Location location)
        {
            if (GeolocatorEventsCount<0)
            {
                GeolocatorEventsCount++;

                Geocoder geo = new Geocoder(_context);

                try
                {
                    // Asks for at most one address and keeps its country code, upper-cased.
                    IList<Address> allAddr = await geo.GetFromLocationAsync(location.Latitude, location.Longitude, 1);

                    if (allAddr.Any())
                    {
                        StartedInRegion = allAddr.First().CountryCode.ToUpper();
                    }
                }
                catch
                {
                    // A geocoding failure leaves the region null, but the fix is still raised
                    // below.
                    StartedInRegion = null;
                }
            }
            else if (GeolocatorEventsCount == 0)
            {
                return;
            }

            GeolocatorEventsCount++;
            RaiseLocationChangedEvent(location);
        }

        //ILocationListener interface
        async void ILocationListener.OnLocationChanged(Location location)
        {
            await OnNewLocation(location);
        }

        void ILocationListener.OnProviderDisabled(string provider)
        {
        }

        void ILocationListener.OnProviderEnabled(string provider)
        {
        }

        void ILocationListener.OnStatusChanged(string provider, Availability status, Bundle extras)
        {
        }

        /// <summary>
        /// Both caches are updated before the event, so handlers that read LastLocation already see
        /// this fix.
        /// </summary>
        private void RaiseLocationChangedEvent(Location location)
        {
            _LastAcquired = location;
            _LastKnown = location;
            LocationChanged?.Invoke(this, new LocationChangedEventArgs(location));
        }
    }
}
