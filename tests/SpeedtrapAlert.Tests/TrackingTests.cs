using Android.Locations;
using Android.StandIn;
using SpeedtrapAlertAndroid;
using SpeedtrapAlertAndroid.LocationProvider;
using SpeedtrapAlertAndroid.LocationTrackingSystem;
using SpeedtrapAlertAndroid.ViewModel;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class TrackingTests
{
    const double Latitude = 48.0;

    /// <summary>
    /// Fixes driving east, 1 s apart: four steps of 20 m, then three of 10 m. The fused client hands
    /// them to the location provider, the provider to the tracking system, and its view model shows
    /// the result. When the service's timer ticks more than 10 s after the last fix, the signal is
    /// lost.
    /// </summary>
    [Fact]
    public void FixesFromTheFusedClientShowAsSpeedHeadingDistanceAndAverageUntilTheSignalIsLost()
    {
        var tracking = new TrackingSystem();
        var provider = new GenericLocationProvider(new Android.Content.ContextWrapper(null), true);
        var viewModel = new TrackingSystemViewModel { RegionSystem = new RegionSystem() };
        var events = new List<TrackingSystemEventType>();
        provider.LocationChanged += tracking.OnLocationChanged;
        tracking.StateChanged += (s, e) => events.Add(e.EventType);
        viewModel.DataContext = tracking;
        provider.StartUpdates();
        try
        {
            var time = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60_000;
            var metres = 0.0;
            double[] steps = [0, 20, 20, 20, 20, 10, 10, 10];
            for (var i = 0; i < steps.Length; i++)
            {
                metres += steps[i];
                Platform.FeedLocation(new Location("gps")
                {
                    Latitude = Latitude,
                    Longitude = 11 + metres / (6.371e6 * Math.Cos(Latitude * Math.PI / 180)) * 180 / Math.PI,
                    Accuracy = 5,
                    Time = time + i * 1000,
                });
                // The first fix waits for the region lookup; fixes arriving meanwhile would be dropped.
                Assert.True(SpinWait.SpinUntil(() => tracking.GeolocatorEventsCount == i + 1, 5000));
                // The heading is taken from the first leg on, not held at north until the start is over.
                if (i >= 2)
                    Assert.Equal(90, viewModel.Heading, 0.5);
            }

            Assert.False(viewModel.NoGPSSignal);
            Assert.Equal(36, viewModel.Speed, 1);
            Assert.Equal(90, viewModel.Heading, 0.5);
            Assert.Equal(110, viewModel.TotalDistance, 0.5);
            Assert.Equal(3.6 * 110 / 7, viewModel.AverageSpeed, 0.5);
            Assert.Equal(8, events.Count(e => e == TrackingSystemEventType.NewLocationReceived));

            // The device clock moves past the no-signal interval before the timer ticks.
            tracking.LastGPSLocation.LocalTimestamp -= TimeSpan.FromSeconds(11);
            tracking.OnNextTimerInterval(null, provider);

            Assert.True(viewModel.NoGPSSignal);
            Assert.Equal(TrackingSystemEventType.NoSignalDetected, events.Last());
        }
        finally
        {
            provider.RemoveUpdates();
        }
    }
}
