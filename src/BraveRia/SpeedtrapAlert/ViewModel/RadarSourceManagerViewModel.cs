/*
 * Keeps an observable list of per-source view models in step with a RadarSourcesManager model,
 * driven by the integer change code passed to OnDataContextChange. Codes 0 and 1 rebuild the list
 * from the manager's sources, code 2 appends one view model for the source passed in, and code 3
 * detaches and removes the view model bound to that source. The list is built lazily, so Items,
 * the indexer and NumSources need a 0 or 1 change to have run first.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using System.Collections.ObjectModel;
using System.Linq;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class RadarSourceManagerViewModel : ViewModelBase, IViewModel
    {
        public ObservableCollection<RadarSourceViewModel> Items { get; set; }

        /// <summary>
        /// Read-only access by position; like NumSources it dereferences Items directly.
        /// </summary>
        public RadarSourceViewModel this[int i]
        {
            get { return Items[i]; }
        }

        public int NumSources => Items.Count;

        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            // Codes 0 and 1 rebuild the whole list inside the existing Items collection, so bound
            // views follow the change without rebinding.
            if (changedValues == 0 || changedValues == 1)
            {
                // Requires DataContext to be a RadarSourcesManager; otherwise dc is null and the
                // iteration below throws.
                RadarSourcesManager dc = DataContext as RadarSourcesManager;
                RadarSourceViewModel vm;
                if (Items == null)
                {
                    Items = new ObservableCollection<RadarSourceViewModel>();
                }
                else
                {
                    Items.Clear();
                }
                // The captured vm is reassigned on every callback, so each source gets its own new
                // view model, added in iteration order.
                dc.IterateSources((src) => 
                {
                    vm = new RadarSourceViewModel();
                    vm.DataContext = src;
                    Items.Add(vm);
                });
            }
            else if (changedValues == 2)
            {
                // Code 2 appends a view model for the single source in value; Items must already
                // exist from an earlier 0 or 1 change.
                RadarSourceViewModel vm = new RadarSourceViewModel();
                vm.DataContext = value;
                Items.Add(vm);
            }
            else if (changedValues == 3)
            {
                // Matches by the reference held in DataContext; the view model's context is
                // cleared before removal so it is detached from the model.
                RadarSourceViewModel vm = Items.FirstOrDefault((vm) => vm.DataContext == value);
                if (vm != null)
                {
                    vm.DataContext = null;
                    Items.Remove(vm);
                }
            }
        }

        /// <summary>
        /// Unlike change code 3, this only detaches the matching view model and leaves it in Items;
        /// an unknown context is ignored.
        /// </summary>
        public void UnbindContext(IModelDataContext context)
        {
            RadarSourceViewModel vm = Items.FirstOrDefault((vm) => vm.DataContext == context);
            if(vm != null)
            {
                vm.DataContext = null;
            }
        }

        void IViewModel.UnbindContext(IModelDataContext context)
        {
            UnbindContext(context);
        }

    }
}
