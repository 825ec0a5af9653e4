/*
 * Lets the map's registered listener receive pushed locations; between Deactivate and Activate,
 * raised locations are silently dropped.
 */
using Android.Gms.Maps;
using Android.Locations;
using Java.Lang;

namespace SpeedtrapAlertAndroid.Map;

public class MapLocationSource : Java.Lang.Object, ILocationSource {
  private ILocationSourceOnLocationChangedListener? _Listener;

  public void Activate(ILocationSourceOnLocationChangedListener listener) {
    _Listener = listener;
  }

  public void Deactivate() {
    _Listener = null;
  }

  public void RaiseOnLocationChangedEvent(Location? location) {
    _Listener?.OnLocationChanged(location);
  }
}
