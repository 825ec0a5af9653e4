namespace BraveRia.Mvvm;

/// <summary>
/// Change codes of a model that holds a list: 0 stays the code of a new binding.
/// </summary>
public static class ModelDataContextEvent
{
    public const int Loaded = 1;
    public const int AddItem = 2;
    public const int RemoveItem = 3;
}
