/*
 * Binder handed to clients that bind the location service; it gives them the service instance and
 * a bound flag that the connection object sets and clears.
 */
using Android.OS;

namespace SpeedtrapAlertAndroid.Services
{
    public class LocationServiceBinder : Binder
    {
        SpeedtrapAlertLocationService _Service;
        public SpeedtrapAlertLocationService Service => _Service;
        public bool IsBound { get; set; }
        public LocationServiceBinder(SpeedtrapAlertLocationService service) => _Service = service;
    }
}
