/*
 * Carries a set of road networks together with Success and Online flags, for handing results to
 * listeners.
 */
using BraveRia.RoadNetwork;

namespace BraveRia.SpeedtrapAlert.RoadNetwork.Manager
{
    public class RoadNetworkDataReadyEventArgs
    {
        public IEnumerable<OSMRoadNetwork> RoadNetworks { get; set; }
        public bool Success { get; set; }
        public bool Online { get; set; }
    }    
}
