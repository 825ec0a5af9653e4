/*
 * Contract for a view model that holds a nullable context, receives change notices and can unbind.
 */
namespace BraveRia.Mvvm;

public interface IViewModel
{
    IModelDataContext? DataContext { get; set; }

    void OnDataContextChange(int changedValues, IModelDataContext? value);
    void UnbindContext(IModelDataContext context);
}
