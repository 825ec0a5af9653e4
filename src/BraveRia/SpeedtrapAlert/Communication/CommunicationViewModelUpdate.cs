namespace BraveRia.SpeedtrapAlert.Communication;

/// <summary>
/// Change codes of a model that downloads: all values, its state, its progress counters.
/// </summary>
public static class CommunicationViewModelUpdate
{
    public const int All = 0;
    public const int CurrentItems = 1;
    public const int Progress = 2;
}
