namespace BraveRia.Mvvm;

/// <summary>
/// Base of the models: keeps the view models bound to it and tells them of changes.
/// </summary>
public class ModelDataContext : IModelDataContext
{
    private readonly List<IViewModel> _ViewModels = new();
    private readonly object _ViewModelsLock = new();

    public void BindViewModel(IViewModel viewModel)
    {
        lock (_ViewModelsLock)
        {
            if (!_ViewModels.Contains(viewModel))
                _ViewModels.Add(viewModel);
        }
    }

    public bool UnbindViewModel(IViewModel viewModel)
    {
        lock (_ViewModelsLock)
            return _ViewModels.Remove(viewModel);
    }

    /// <summary>
    /// Runs the action for each bound view model, on a copy of the list so that it may bind or unbind meanwhile.
    /// </summary>
    public void IterateViewModels(Action<IViewModel> action)
    {
        IViewModel[] viewModels;
        lock (_ViewModelsLock)
            viewModels = _ViewModels.ToArray();

        foreach (var viewModel in viewModels)
            action(viewModel);
    }

    /// <summary>
    /// By default a model has no children.
    /// </summary>
    public virtual void IterateChildren(Action<IModelDataContext> action) { }

    protected void UpdateViewModels(int changedValues = 0, IModelDataContext? value = null) =>
        IterateViewModels(vm => vm.OnDataContextChange(changedValues, value));
}
