/*
 * Keeps an observable list of road network file view models in step with a model whose children
 * are the files, driven by the change code passed to OnDataContextChange. Codes 0 and 1 detach any
 * existing children and build a new collection from the model's children, code 2 appends one file,
 * and code 3 detaches and removes one. Each child gets the manager's DisplayFormat when it is
 * created. Items, the indexer and ItemsCount need a 0 or 1 change to have run first.
 */
using BraveRia.Mvvm;
using BraveRia.SpeedtrapAlert.RadarSources;
using BraveRia.SpeedtrapAlert.RadarSources.Manager;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using System.Collections.ObjectModel;
using System.Linq;

namespace BraveRia.SpeedtrapAlert.ViewModel
{
    public class RoadNetworkManagerViewModel : ViewModelBase, IViewModel
    {
        public ObservableCollection<RoadNetworkFileViewModel> Items { get; set; }

        /// <summary>
        /// Copied into each child at creation only; changing it later does not reach existing items
        /// until the list is rebuilt.
        /// </summary>
        public RoadNetworkFileDisplayFormat DisplayFormat { get; set; }

        public RoadNetworkFileViewModel this[int i]
        {
            get { return Items[i]; }
        }

        public int ItemsCount => Items.Count;

        public override void OnDataContextChange(int changedValues, IModelDataContext value)
        {
            // Every old child is detached before replacement. Items then gets a new collection
            // instance instead of being cleared, so a holder of the previous collection keeps the
            // old, detached items. DataContext must be a ModelDataContext.
            if (changedValues == 0 || changedValues == 1)
            {
                RoadNetworkFileViewModel vm;
                if (Items != null)
                {
                    foreach (RoadNetworkFileViewModel old in Items)
                    {
                        old.DataContext = null;
                    }
                }
                Items = [];
                (DataContext as ModelDataContext).IterateChildren((ch) =>
                {
                    vm = new RoadNetworkFileViewModel();
                    vm.DisplayFormat = DisplayFormat;
                    vm.DataContext = ch;
                    Items.Add(vm);
                });
            }
            else if (changedValues == 2)
            {
                // Code 2 appends a view model for the single file in value, so Items must already
                // exist.
                RoadNetworkFileViewModel vm = new RoadNetworkFileViewModel();
                vm.DisplayFormat = DisplayFormat;
                vm.DataContext = value;
                Items.Add(vm);
            }
            else if (changedValues == 3)
            {
                // Finds the match by the reference held in DataContext and clears its context
                // before removing it.
                RoadNetworkFileViewModel vm = Items.FirstOrDefault((vm) => vm.DataContext == value);
                if (vm != null)
                {
                    vm.DataContext = null;
                    Items.Remove(vm);
                }
            }
        }

        /// <summary>
        /// Only detaches the matching view model and leaves it in Items; an unknown context is
        /// ignored.
        /// </summary>
        public void UnbindContext(IModelDataContext context)
        {
            RoadNetworkFileViewModel vm = Items.FirstOrDefault((vm) => vm.DataContext == context);
            if (vm != null)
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
