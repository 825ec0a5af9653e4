/*
 * A shape placed on a map that can remove itself from it.
 */
namespace SpeedtrapAlertAndroid.Map
{
    public interface IMapShape
    {
        void RemoveFromMap();
    }
}
