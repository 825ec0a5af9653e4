/*
 * Android side of the tracking system. It turns platform fixes into AleLocation values, feeds them
 * to the base class's NewLocation, and republishes the results as StateChanged and MapUpdate
 * events. A timer handler detects loss of GPS signal and keeps sunrise, sunset and DayTime
 * current. _LockObject serialises fix handling against timer handling, but a fix gives up after 50
 * ms while the timer waits indefinitely. The class also manages the list of average-speed sections
 * for IAverageSpeedCounter.
 */
using System;
using System.Linq;
using System.Threading;
using Android.Locations;
using BraveRia.Spherical;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.Communication;
using BraveRia.SpeedtrapAlert.LocationTracking;
using BraveRia.SpeedtrapAlert.RadarSources.Realtime;
using SpeedtrapAlertAndroid.LocationProvider;
using SpeedtrapAlertAndroid.Map;
using SpeedtrapAlertAndroid.Communication;

namespace SpeedtrapAlertAndroid.LocationTrackingSystem
{
    public class TrackingSystemStateChangedEventArgs
    {
        public TrackingSystemEventType EventType;
        public TrackingSystem TrackingSystem;
        public Android.Locations.Location NewLocation;
    }

    public class TrackingSystemMapUpdateEventArgs
    {
        public AleLocation NewLocation;
        public double AverageHeading;
        public TrackingSystem TrackingSystem;
    }

    public class TrackingSystem : TrackingSystemBase, IAverageSpeedCounter
    {
        /// <summary>
        /// Used in seconds for the signal-gap checks, and as the accuracy value when a fix carries
        /// none.
        /// </summary>
        protected const double NO_SIGNAL_INTERVAL = 10;
        /// <summary>
        /// These names are passed to RealtimeSource.SetLocationRange to choose how wide an area to
        /// request.
        /// </summary>
        public const string REALTIME_SMALL_DISTANCE_NAME = "small";
        public const string REALTIME_MEDIUM_DISTANCE_NAME = "med";
        public const string REALTIME_LARGE_DISTANCE_NAME = "large";

        public event EventHandler<TrackingSystemStateChangedEventArgs> StateChanged;
        public event EventHandler<TrackingSystemMapUpdateEventArgs> MapUpdate;

        public MapLocationSource MapSource { get; protected set; }
        public CommunicationSystem CommSystem { get; set; }
        public RealtimeSource RealtimeSource { get; set; }
        
        /// <summary>
        /// Reset to MinValue by ResetState.
        /// </summary>
        protected DateTimeOffset _LastStatusChange = DateTimeOffset.MinValue;
        protected Object _LockObject = new Object();

        public TrackingSystem() 
            : base()
        {
            MapSource = new MapLocationSource();
        }

        /// <summary>
        /// Uses the large range until a realtime request has succeeded, and the small range
        /// afterwards or when the location is null. A null location sends 0,0 coordinates. Returns
        /// true when AddClient reports a non-negative result, so CommSystem must be set whenever
        /// RealtimeSource is.
        /// </summary>
        protected override bool DynamicDataLoad(AleLocation newLocation)
        {
            if (RealtimeSource != null)
            {
                RealtimeSource.SetLocationRange(newLocation?.Longitude() ?? 0, newLocation?.Latitude() ?? 0,
                    RealtimeSource.FirstRealtimeRequestSuccess || newLocation==null ? REALTIME_SMALL_DISTANCE_NAME : REALTIME_LARGE_DISTANCE_NAME);

                return CommSystem.AddClient(RealtimeSource) >= 0;
            }

            return false;
        }

        #region Public parts

        /// <summary>
        /// Pushes a synthetic fix straight to the map source without touching tracking state. The
        /// provider is "gps" for Satellite and "network" otherwise. Returns false when either the
        /// location or MapSource is null.
        /// </summary>
        public bool ApplyLastLocationToMapSource(AleLocation lastLocation)
        {
            bool done = lastLocation != null && MapSource != null;

            if (done)
            {
                Android.Locations.Location androidLocation = new Android.Locations.Location(lastLocation.LocationProvider == LocationProviderType.Satellite ? "gps" : "network")
                {
                    Latitude = lastLocation.Latitude(),
                    Longitude = lastLocation.Longitude(),
                    Accuracy = (float)lastLocation.Accuracy
                };

                MapSource.RaiseOnLocationChangedEvent(androidLocation);
            }

            return done;
        }

        public async void OnLocationChanged(object sender, LocationChangedEventArgs e)
        {
            Android.Locations.Location androidLocation = e.Location;
            // Speed is converted from m/s to km/h and rounded. For example, 13.9 m/s becomes 50.04
            // and then 50.
            AleLocation newLocation = new AleLocation(androidLocation.Latitude, androidLocation.Longitude, androidLocation.HasAccuracy ? androidLocation.Accuracy : NO_SIGNAL_INTERVAL, LocationProviderType.Satellite);

            if (androidLocation.HasAltitude)
            {
                newLocation.Altitude = androidLocation.Altitude;
            }

            if (androidLocation.HasSpeed)
            {
                newLocation.MeasuredSpeed = Math.Round(androidLocation.Speed * 3.6);
            }

            // Android's Time is milliseconds since the Unix epoch in UTC.
            newLocation.Timestamp = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(androidLocation.Time);
            newLocation.LocalTimestamp = DateTime.UtcNow;

            // Read before NewLocation runs, so this is the previous fix.
            AleLocation prev = LastGPSLocation;

            //correct timestamp when gps signal is poor
            if (prev != null && newLocation.Timestamp.Subtract(prev.Timestamp).TotalSeconds > NO_SIGNAL_INTERVAL)
            {
                TimeSpan delta;

                // The correction applies only when GPS time has jumped by more than 10 s while
                // less than 10 s of wall-clock time has passed. For example, with GPS times 15 s
                // apart and a local delta of 1.2 s, the new timestamp becomes the previous one
                // plus 1.2 s.
                if ((delta = newLocation.LocalTimestamp.Subtract(prev.LocalTimestamp)).TotalSeconds < NO_SIGNAL_INTERVAL)
                {
                    newLocation.Timestamp = prev.Timestamp.Add(delta);
                }
            }

            bool mapUpdated = false;
            double averageHeading = 0;

            // If the timer holds the lock for more than 50 ms, this fix is skipped entirely. The
            // base is not updated and no event or map update is raised.
            if (Monitor.TryEnter(_LockObject, 50))
            {
                try
                {
                    if (GeolocatorEventsCount == 0)
                    {
                        //get sunrise, sunset for current location
                        GetSunriseSunset(newLocation, DateTimeOffset.Now);

                        GenericLocationProvider locationProvider = sender as GenericLocationProvider;

                        //try to deduce if we're in Russia (countrycode "RU")
                        //if yes, use the RU mirror
                        if (locationProvider != null && !String.IsNullOrEmpty(locationProvider.StartedInRegion))
                        {
                            RealtimeSource.SetRUMirror(locationProvider.StartedInRegion == "RU");
                        }
                    }

                    NewLocation(newLocation);
                    RaiseStateChangedEvent(TrackingSystemEventType.NewLocationReceived, androidLocation);

                    // update android location from kalman filter
                    androidLocation.Bearing = newLocation.BearingDegrees;
                    // Captured inside the lock so the map update uses the heading that matches
                    // this fix.
                    averageHeading = AverageHeading;
                    mapUpdated = true;
                }
                finally
                {
                    Monitor.Exit(_LockObject);
                }
            }

            // Map events are raised after the lock is released, so slow handlers do not hold up
            // the timer.
            if (mapUpdated)
            {
                // Update map (user selected tracking mode/mylocation button on map)
                MapSource.RaiseOnLocationChangedEvent(androidLocation);
                RaiseMapUpdateEvent(newLocation, averageHeading);
            }
        }

        public void OnNextTimerInterval(object sender, GenericLocationProvider e)
        {
            //process functions depending on time

            AleLocation lastLocation = LastGPSLocation;
            // Requires NoGPSSignal to be false, so the no-signal event fires once on the change to
            // no signal rather than on every tick.
            bool noGPSSignalDetected = lastLocation != null && !NoGPSSignal && DateTime.UtcNow.Subtract(lastLocation.LocalTimestamp).TotalSeconds >  NO_SIGNAL_INTERVAL;

            if (noGPSSignalDetected)
            {
                NoGPSSignal = true;
            }

            // Unlike the fix handler, the timer waits as long as needed for the lock.
            Monitor.Enter(_LockObject);

            try
            {
                if (noGPSSignalDetected)
                {
                    UpdateViewModels(0, null);
                    // The reported location reuses the last fix's coordinates under a "network"
                    // provider.
                    RaiseStateChangedEvent(TrackingSystemEventType.NoSignalDetected, new Android.Locations.Location("network") { Latitude = lastLocation.Latitude(), Longitude = lastLocation.Longitude() });
                }

                // The counter comes from the provider passed as the event argument. On multiples
                // of 30, including 0, sunrise and sunset are recalculated from its last location.
                // On other ticks DayTime is recomputed from the stored times.
                if (e.TimerCounter % 30 == 0)
                {
                    //every 30s update sunrise/sunset
                    AleLocation lastPos;
                    if (e.TryGetLastLocation(out lastPos))
                    {
                        GetSunriseSunset(lastPos, DateTimeOffset.Now);
                    }
                }
                else
                {
                    DateTime current = DateTime.Now;
                    // Both comparisons are strict, so the exact sunrise or sunset moment counts as
                    // night.
                    DayTime = current > Sunrise && current < Sunset;
                }

                //check all timeouts
                UpdateViewModels(4, null);
            }
            finally
            {
                Monitor.Exit(_LockObject);
            }
        }

        public void OnRealtimeSourceCommunicationCompleted(object sender, CommunicationCompletedEventArgs e)
        {
            // Any status other than Failed clears the flag.
            DynamicDataFail = e.Status == CommunicationStatus.Failed;
            UpdateViewModels(2, null);
        }

        public void ResetState()
        {
            base.ResetState();
            _LastStatusChange = DateTimeOffset.MinValue;
            
            if (RealtimeSource != null)
            {
                // Clearing this makes the next DynamicDataLoad request the large range again.
                RealtimeSource.FirstRealtimeRequestSuccess = false;
            }
        }

        #endregion

        #region Helpers
        protected void RaiseStateChangedEvent(TrackingSystemEventType eventType, Android.Locations.Location location)
        {
            StateChanged?.Invoke(this, new TrackingSystemStateChangedEventArgs { EventType = eventType, NewLocation = location, TrackingSystem = this });
        }

        protected void RaiseMapUpdateEvent(AleLocation newLocation, double averageHeading)
        {
            MapUpdate?.Invoke(this, new TrackingSystemMapUpdateEventArgs { NewLocation = newLocation, AverageHeading = averageHeading, TrackingSystem = this });
        }

        #endregion Helpers

        #region IAverageSpeedCounter

        public AverageSpeedSection GetAverageSpeedSection(String id)
        {
            // Linear search that returns null when no section has the id.
            return AverageSpeedSections.FirstOrDefault(avs => avs.Id == id);
        }

        /// <summary>
        /// An existing section is reset in place and keeps its list position. A new one is
        /// appended, starting at the fix's timestamp with AverageSpeed seeded from KalmanSpeed.
        /// location must not be null.
        /// </summary>
        public AverageSpeedSection StartAverageSpeedSection(String id, AleLocation location, double totalDistance)
        {
            AverageSpeedSection section = GetAverageSpeedSection(id);

            if (section != null)
            {
                section.Reset(location);
                section.TotalDistance = totalDistance;
            }
            else
            {
                AverageSpeedSections.Add(section = new AverageSpeedSection()
                {
                    Id = id,
                    TimeStart = location.Timestamp,
                    TotalDistance = totalDistance,
                    DistanceCovered = 0,
                    AverageSpeed = location.KalmanSpeed
                });
            }

            return section;
        }

        public bool StopAverageSpeedSection(String id)
        {
            // The section whose id equals this system's own Id is never removed. Otherwise every
            // section with the id is removed, and the method returns true if at least one was.
            if (id == Id)
            {
                return false;
            }

            return AverageSpeedSections.RemoveAll(avs => avs.Id == id) > 0;
        }

        public void ResetGlobalAverageSpeed(AleLocation location)
        {
            // A null location leaves the global average untouched.
            if (location != null)
            {
                ResetAverageGlobal(location.Timestamp, location.KalmanSpeed);
            }
        }

        /// <summary>
        /// Requires at least one section. It swaps rather than moves, so [A,B,C] with id C becomes
        /// [C,B,A], and an unknown id leaves the list unchanged.
        /// </summary>
        public void DisplaySectionFirst(String id)
        {
            if (AverageSpeedSections[0].Id != id)
            {
                int indexOfSection = AverageSpeedSections.FindIndex(avs => avs.Id == id);

                if (indexOfSection >= 0)
                {
                    AverageSpeedSection first = AverageSpeedSections[0];
                    AverageSpeedSections[0] = AverageSpeedSections[indexOfSection];
                    AverageSpeedSections[indexOfSection] = first;
                }
            }
        }

        #endregion IAverageSpeedCounter
    }
}
