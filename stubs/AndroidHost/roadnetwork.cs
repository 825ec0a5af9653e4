// Test data for the road networks script (roadnetworks.txt): writes a zip of a small road network in the app's
// .rndb format, for the API server's data folder, as the server serves them from DATA/rn:
//   dotnet run stubs/AndroidHost/roadnetwork.cs -- DATA/rn/Town.zip
// The town: along 50.11°N, the road of drive.txt, Main Street (30 km/h) from 8.65°E east to the junction at 8.67°E,
// then the Ring Road (70 km/h) to 8.69°E.
#:project ../../src/SpeedtrapAlertAndroid/SpeedtrapAlertAndroid.csproj
using System.IO.Compression;
using BraveRia.RoadNetwork;

var west = new OSMNode(50.11, 8.65);
var junction = new OSMNode(50.11, 8.67);
var east = new OSMNode(50.11, 8.69);
var path = Path.GetFullPath(args[0]);
Directory.CreateDirectory(Path.GetDirectoryName(path)!);
File.Delete(path);
using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
using var stream = zip.CreateEntry("town.rndb").Open();
OSMRoadNetwork.Write(stream, [
    new OSMWay { Id = 1, Name = "Main Street", MaxSpeedForward = 30, MaxSpeedBackward = 30, Nodes = [west, junction] },
    new OSMWay { Id = 2, Name = "Ring Road", MaxSpeedForward = 70, MaxSpeedBackward = 70, Nodes = [junction, east] }]);
