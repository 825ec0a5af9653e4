// Stand-in for the Android platform: Android.OS (Bundle, the main looper and its handler, build info).
using System.Collections.Concurrent;
using Android.StandIn;

namespace Android.OS
{
    public interface IParcelable : Runtime.IJavaObject
    {
    }

    public interface IBinder : Runtime.IJavaObject
    {
    }

    public class Binder : Java.Lang.Object, IBinder
    {
    }

    public sealed class Bundle : Java.Lang.Object, IParcelable
    {
        private readonly Dictionary<string, object> _Values = new();

        public Bundle()
        {
        }

        public Bundle(Bundle other)
        {
            if (other != null)
            {
                foreach (var pair in other._Values)
                {
                    _Values[pair.Key] = pair.Value;
                }
            }
        }

        internal IReadOnlyDictionary<string, object> Values => _Values;

        public bool ContainsKey(string key) => _Values.ContainsKey(key);

        public void PutString(string key, string value) => _Values[key] = value;

        public void PutInt(string key, int value) => _Values[key] = value;

        public void PutFloat(string key, float value) => _Values[key] = value;

        internal void Put(string key, object value) => _Values[key] = value;

        public string GetString(string key) => Get<string>(key, null);

        public int GetInt(string key) => Get(key, 0);

        public float GetFloat(string key) => Get(key, 0f);

        internal T Get<T>(string key, T defaultValue) => _Values.TryGetValue(key, out var value) && value is T typed ? typed : defaultValue;

        internal object Get(string key) => _Values.TryGetValue(key, out var value) ? value : null;
    }

    /// <summary>The message loop of a thread. The main looper runs on the one UI thread of the stand-in.</summary>
    public sealed class Looper : Java.Lang.Object
    {
        private static readonly Lazy<Looper> _Main = new(() => new Looper("main"));

        private readonly BlockingCollection<Action> _Queue = new();
        private readonly Thread _Thread;
        private readonly object _IdleLock = new();
        private int _Pending;

        private Looper(string name)
        {
            // The main looper runs on a background thread started on first use, not on the thread
            // that starts the app as on Android.
            _Thread = new Thread(Loop) { Name = name, IsBackground = true };
            _Thread.Start();
        }

        public static Looper MainLooper => _Main.Value;

        /// <summary>
        /// Only the main looper exists, so any other thread gets null; on Android a thread has its
        /// own looper after Looper.prepare.
        /// </summary>
        public static Looper MyLooper() => _Main.IsValueCreated && MainLooper.IsCurrentThread ? MainLooper : null;

        internal bool IsCurrentThread => System.Threading.Thread.CurrentThread == _Thread;

        internal void Post(Action action)
        {
            lock (_IdleLock)
            {
                _Pending++;
            }

            _Queue.Add(action);
        }

        /// <summary>Blocks until no posted work is waiting or running (at once on the UI thread itself).</summary>
        internal void WaitIdle(TimeSpan timeout)
        {
            if (IsCurrentThread)
            {
                return;
            }

            var end = DateTime.UtcNow + timeout;
            lock (_IdleLock)
            {
                while (_Pending > 0)
                {
                    var left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero)
                    {
                        throw new TimeoutException("the UI thread did not go idle");
                    }

                    Monitor.Wait(_IdleLock, left);
                }
            }
        }

        private void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new LooperSynchronizationContext(this));
            foreach (var action in _Queue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (System.Exception ex)
                {
                    // Posted work that throws is reported and the loop goes on; on Android an
                    // uncaught exception on the main thread ends the app.
                    Platform.ReportCrash(ex);
                }
                finally
                {
                    lock (_IdleLock)
                    {
                        _Pending--;
                        Monitor.PulseAll(_IdleLock);
                    }
                }
            }
        }

        private sealed class LooperSynchronizationContext : SynchronizationContext
        {
            private readonly Looper _Looper;

            public LooperSynchronizationContext(Looper looper)
            {
                _Looper = looper;
            }

            public override void Post(SendOrPostCallback d, object state) => _Looper.Post(() => d(state));

            public override void Send(SendOrPostCallback d, object state) => Platform.RunOnUiThread(() => d(state));

            public override SynchronizationContext CreateCopy() => this;
        }
    }

    public class Handler : Java.Lang.Object
    {
        private readonly Looper _Looper;

        public Handler(Looper looper)
        {
            _Looper = looper;
        }

        public Looper Looper => _Looper;

        /// <summary>
        /// Always true, and a null looper goes unchecked; Android's Handler throws on a null
        /// looper, and its Post returns false once the looper quits.
        /// </summary>
        public bool Post(Action action)
        {
            _Looper.Post(action);
            return true;
        }
    }

    public enum BuildVersionCodes
    {
        Q = 29,
        R = 30,
        S = 31,
        Tiramisu = 33,
        UpsideDownCake = 34,
        VanillaIceCream = 35,
    }

    public sealed class Build : Java.Lang.Object
    {
        public static class VERSION
        {
            /// <summary>The API level the stand-in reports; the host may set another.</summary>
            public static BuildVersionCodes SdkInt { get; set; } = BuildVersionCodes.VanillaIceCream;
        }
    }
}
