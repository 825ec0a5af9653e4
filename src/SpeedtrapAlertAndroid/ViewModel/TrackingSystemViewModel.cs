/*
 * Copies values from the location tracking system into the bindable view-model properties each
 * time the data context reports a change.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert;
using BraveRia.SpeedtrapAlert.ViewModel;
using Android.Content;
using AndroidX.Fragment.App;
using System;


namespace SpeedtrapAlertAndroid.ViewModel
{
    public class TrackingSystemViewModel : TrackingSystemViewModelBase
    {

        /// <summary>
        /// Reads changedValues as a code: 0 refreshes everything, 1 the location group, 2
        /// DynamicDataFail and 4 the day-time values. The code is compared for equality, so a
        /// combined value such as 3 refreshes none of the groups.
        /// </summary>
        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            // DataContext is expected to be a LocationTrackingSystem.TrackingSystem; any other
            // type gives null here.
            var tsDataSource = DataContext as LocationTrackingSystem.TrackingSystem;

            if (changedValues == 0)
            {
                StartTime = tsDataSource.StartTime;
            }

            if (changedValues == 0 || changedValues == 2)
            {
                DynamicDataFail = tsDataSource.DynamicDataFail;
            }

            if (changedValues == 0 || changedValues == 1)
            {
                double avSpeed;
                int avIsGrowing;

                var oLoc = tsDataSource.LastAcquiredLocation;
                // Only the first average-speed section is shown, and only once a location has been
                // acquired.
                if (oLoc is not null && tsDataSource.AverageSpeedSections.Count > 0)
                {
                    avSpeed = tsDataSource.AverageSpeedSections[0].AverageSpeed;
                    // The growing trend is reported as 0 while there is no GPS signal.
                    avIsGrowing = tsDataSource.NoGPSSignal ? 0 : tsDataSource.AverageSpeedSections[0].IsGrowing;
                }
                else
                {
                    avSpeed = 0;
                    avIsGrowing = 0;
                }

                if (oLoc is not null)
                {
                    GeolocatorEvents = tsDataSource.GeolocatorEventsCount;
                    NoGPSSignal = tsDataSource.NoGPSSignal;
                    LocationProviderDisabled = tsDataSource.LocationProviderDisabled;

                    LocationProvider = oLoc.LocationProvider;
                    Accuracy = oLoc.Accuracy;
                    // Longitude is taken from RightAscension and latitude from Declination.
                    Longitude = oLoc.RightAscension;
                    Latitude = oLoc.Declination;
                    Altitude = oLoc.Altitude;
                    // Converts radians to degrees: a heading of π/2 is shown as 90.
                    Heading = tsDataSource.Heading * 180 / Math.PI;
                    HeadingCorrection = tsDataSource.HeadingCorrection;
                    Speed = tsDataSource.Speed;
                    AverageSpeed = avSpeed;
                    AverageIsGrowing = avIsGrowing;
                    TotalDistance = tsDataSource.TotalDistanceFromStart;
                    DistanceDelta = oLoc.Distance;
                }
                else
                {
                    // With no location yet, the GPS fields are zeroed and NoGPSSignal is set, but
                    // LocationProviderDisabled and TotalDistance are still read from the source.
                    GeolocatorEvents = 0;
                    NoGPSSignal = true;
                    LocationProviderDisabled = tsDataSource.LocationProviderDisabled;

                    LocationProvider = LocationProviderType.Unknown;
                    Accuracy = 0;
                    Longitude = 0;
                    Latitude = 0;
                    Altitude = 0;
                    Heading = 0;
                    HeadingCorrection = 0;
                    Speed = 0;
                    AverageSpeed = avSpeed;
                    AverageIsGrowing = avIsGrowing;
                    TotalDistance = tsDataSource.TotalDistanceFromStart;
                    DistanceDelta = 0;
                }
            }

            if (changedValues == 0 || changedValues == 4)
            {
                // Both day-time values are refreshed together, only for code 0 or 4.
                DayTime = tsDataSource.DayTime;
                IncreasedDayTime = tsDataSource.IncreasedDayTime;
            }

        }

    }
}
