/*
 * Tracks the connection to the location service. When the system reports a connection, it keeps
 * the returned binder, marks it bound and raises ServiceConnected so callers can reach the service
 * through it. On disconnection it only clears the bound flag and keeps the binder reference.
 */
using System;
using Android.Content;
using Android.OS;
using Java.Lang;

namespace SpeedtrapAlertAndroid.Services
{
    public class ServiceConnectedEventArgs : EventArgs
    {
        public IBinder Binder { get; set; }
    }

    public class LocationServiceConnection : Java.Lang.Object, IServiceConnection
    {
        LocationServiceBinder _Binder;
        public event System.EventHandler<ServiceConnectedEventArgs> ServiceConnected;

        public LocationServiceBinder Binder
        {
            get { return _Binder; }
            set { _Binder = value; }
        }

        /// <summary>
        /// A null binder leaves Binder unset until OnServiceConnected supplies one.
        /// </summary>
        public LocationServiceConnection(LocationServiceBinder binder)
        {
            if (binder != null)
            {
                _Binder = binder;
            }
        }

        public void OnServiceConnected(ComponentName name, IBinder service)
        {
            // Binders of any other type are ignored: no field changes and no event is raised.
            if (service is LocationServiceBinder serviceBinder)
            {
                _Binder = serviceBinder;
                _Binder.IsBound = true;
                RaiseServiceConnectedEvent(service);
            }
        }

        public void OnServiceDisconnected(ComponentName name)
        {
            // Called when the service is disconnected.
            _Binder.IsBound = false;
        }

        private void RaiseServiceConnectedEvent(IBinder service) => 
            ServiceConnected?.Invoke(this, new ServiceConnectedEventArgs() { Binder = service });
    }
}
