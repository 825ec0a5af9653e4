/*
 * Checks that a road network file view model takes its values from the model set as its
 * DataContext and raises PropertyChanged when it does. It then follows that model's later updates
 * until the DataContext is cleared, and ignores the model after that.
 */
using System.Xml.Linq;
using BraveRia.SpeedtrapAlert.RoadNetwork;
using BraveRia.SpeedtrapAlert.ViewModel;
using Xunit;

namespace SpeedtrapAlert.Tests;

public class MvvmTests
{
    /// <summary>
    /// Builds a model from XML with a fixed size of 2048 and a Loaded value of 1, which the test
    /// expects to read back as RoadNetworkFileLoadState.Loaded.
    /// </summary>
    private static RoadNetworkFileBase Entry(string name, uint version) =>
        new(XElement.Parse($"<RoadNetworkFile Id=\"{Guid.Empty}\"><Name>{name}</Name><Size>2048</Size><Version>{version}</Version><Loaded>1</Loaded></RoadNetworkFile>"));

    [Fact]
    public void ViewModelFollowsItsModelUntilDetached()
    {
        var file = Entry("Bavaria", 3);
        var vm = new RoadNetworkFileViewModel();
        var changed = new List<string>();
        vm.PropertyChanged += (s, e) => changed.Add(e.PropertyName);

        vm.DataContext = file;
        Assert.Equal(("Bavaria", 3u, 2048L, RoadNetworkFileLoadState.Loaded), (vm.Name, vm.Version, vm.Size, vm.LoadState));
        Assert.Contains(nameof(vm.Name), changed);

        // Marking the model as needing an update with a newer entry carries that entry's name and
        // version into the attached view model.
        file.SetUpdateRequired(true, Entry("Bavaria and Swabia", 4));
        Assert.Equal(("Bavaria and Swabia", 4u, true), (vm.Name, vm.Version, vm.UpdateRequired));

        // Every view model reads its model without a null check, so a detach that called it would throw.
        vm.DataContext = null;
        // Cleared after detaching, so that any notification raised by the next model change would
        // show up in the list.
        changed.Clear();
        file.SetUpdateRequired(false, Entry("Swabia", 5));
        Assert.Equal("Bavaria and Swabia", vm.Name);
        Assert.Empty(changed);
    }
}
