// Replacement for the app's API server: starts it on 127.0.0.1 until stopped.
// Arguments: [port (default 5443)] [data folder (default "data" beside the program)].
var port = args.Length > 0 ? int.Parse(args[0]) : ApiServer.Server.DefaultPort;
var dataFolder = args.Length > 1 ? args[1] : Path.Combine(AppContext.BaseDirectory, "data");

var server = await ApiServer.Server.StartAsync(port, dataFolder);
Console.WriteLine($"API server on https://{server.Host}, data in {Path.GetFullPath(dataFolder)}");
await server.App.WaitForShutdownAsync();
