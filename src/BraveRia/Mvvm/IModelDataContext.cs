/*
 * Contract for a context that view models can bind to and unbind from.
 */
namespace BraveRia.Mvvm;

public interface IModelDataContext
{
    void BindViewModel(IViewModel viewModel);
    bool UnbindViewModel(IViewModel viewModel);
}
