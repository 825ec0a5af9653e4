using System.ComponentModel;

namespace BraveRia.Mvvm;

/// <summary>
/// Base of the view models: holds the model it is bound to and raises PropertyChanged for the values it copies from it.
/// </summary>
public abstract class ViewModelBase : IViewModel, INotifyPropertyChanged
{
    private IModelDataContext? _DataContext;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// The code of the last change this view model took from its model.
    /// </summary>
    public int ChangedValues { get; protected set; }

    /// <summary>
    /// Binding a model copies all its values (change code 0); null detaches without a call.
    /// </summary>
    public IModelDataContext? DataContext
    {
        get => _DataContext;
        set
        {
            if (ReferenceEquals(_DataContext, value))
                return;

            var old = _DataContext;
            _DataContext = value;
            old?.UnbindViewModel(this);

            if (value != null)
            {
                value.BindViewModel(this);
                OnDataContextChange(0, value);
            }
        }
    }

    public abstract void OnDataContextChange(int changedValues, IModelDataContext? value);

    public void UnbindContext(IModelDataContext context)
    {
        if (ReferenceEquals(DataContext, context))
            DataContext = null;
    }

    /// <summary>
    /// Raises PropertyChanged for each name without changing a value.
    /// </summary>
    public void RefreshProperties(params string[] propertyNames)
    {
        foreach (var name in propertyNames)
            NotifyPropertyChanged(name);
    }

    protected void NotifyPropertyChanged(string propertyName) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
