// The device's part (a stand-in for the phone): starts the app in the Android stand-in as the phone would and
// plays the user's and the device's part from a script of steps (a file, or standard input).
//   AndroidHost [--data <folder>] [script]
// Without --data the app starts fresh, as just installed, in a temporary folder that is removed at the end;
// the folder holds the app's preferences, its isolated storage and the permissions granted to it.
using Android.StandIn;

namespace AndroidHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var data = args.Length >= 2 && args[0] == "--data" ? args[1] : null;
            var script = args.Skip(data != null ? 2 : 0).FirstOrDefault();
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
