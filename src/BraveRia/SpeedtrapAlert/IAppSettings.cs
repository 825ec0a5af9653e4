/*
 * Reads typed settings by string key, each getter taking a caller-supplied default.
 */
namespace BraveRia.SpeedtrapAlert
{
    public interface IAppSettings
    {
        bool GetBooleanValue(string key, bool defValue);
        int GetIntValue(string key, int defValue);
        string GetStringValue(string key, string defValue);
    }
}
