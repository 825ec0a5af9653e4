// The device's part (a stand-in for the phone): starts the app in the Android stand-in as the phone would and
// plays the user's and the device's part from a script of steps (a file, or standard input).
//   AndroidHost [--data <folder>] [--api <host:port>] [script]
// Without --data the app starts fresh, as just installed, in a temporary folder that is removed at the end;
// the folder holds the app's preferences, its isolated storage and the permissions granted to it.
// --api points the app's api_host setting at another API server of this machine.
using Android.StandIn;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string data = null, api = null;
            int start = 0;
            for (; start + 1 < args.Length && args[start].StartsWith("--"); start += 2)
            {
                data = args[start] == "--data" ? args[start + 1] : data;
                api = args[start] == "--api" ? args[start + 1] : api;
            }

            var script = args.Skip(start).FirstOrDefault();
            if (api != null)
            {
                ResourceTable.SetString("api_host", api);
            }

            Platform.DataDirectory = data ?? Path.Combine(Path.GetTempPath(), "androidhost-" + Environment.ProcessId);

            // The app's isolated storage (its lists and caches) lives in the same folder, as on the phone.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Platform.DataDirectory);

            // The phone remembers the permissions granted to the app.
            var granted = Path.Combine(Platform.DataDirectory, "granted_permissions.txt");
            if (File.Exists(granted))
            {
                Platform.GrantedPermissions.UnionWith(File.ReadAllLines(granted));
            }

            try
            {
                // Files the script names are found beside it.
                using var runner = new ScriptRunner(Console.Out, script != null ? Path.GetDirectoryName(Path.GetFullPath(script)) : Directory.GetCurrentDirectory());
                runner.Start();
                using var reader = script != null ? new StreamReader(script) : Console.In;
                return runner.Run(reader) ? 0 : 1;
            }
            finally
            {
                if (data == null && Directory.Exists(Platform.DataDirectory))
                {
                    Directory.Delete(Platform.DataDirectory, true);
                }
                else if (data != null)
                {
                    Directory.CreateDirectory(data);
                    File.WriteAllLines(granted, Platform.GrantedPermissions);
                }
            }
        }
    }
}
