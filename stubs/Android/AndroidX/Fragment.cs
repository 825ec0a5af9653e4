// Stand-in for the Android platform: AndroidX.Fragment. Transactions run on the UI thread after Commit;
// fragments follow their activity's resume, pause and destroy; the back stack undoes transactions.
using Android.Content;
using Android.OS;
using Android.StandIn;
using Android.Views;

namespace AndroidX.Fragment.App
{
    public class Fragment : Java.Lang.Object
    {
        public Bundle Arguments { get; set; }

        public FragmentActivity Activity { get; internal set; }

        public Context Context => Activity;

        public string Tag { get; internal set; }

        public int Id { get; internal set; }

        public bool IsAdded => Activity != null;

        public bool IsResumed { get; internal set; }

        public View View { get; internal set; }

        /// <summary>
        /// Only OnCreate, OnCreateView, OnResume, OnPause and OnDestroy are called; AndroidX also
        /// calls OnAttach, OnViewCreated, OnStart, OnStop, OnDestroyView and OnDetach.
        /// </summary>
        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState) => null;

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnDestroy()
        {
        }

        internal bool Created { get; set; }
    }

    public class FragmentActivity : AndroidX.Activity.ComponentActivity
    {
        private FragmentManager _FragmentManager;

        public FragmentManager SupportFragmentManager => _FragmentManager ??= new FragmentManager(this);

        internal override void PerformResume()
        {
            base.PerformResume();
            _FragmentManager?.HostResumed();
        }

        internal override void PerformPause()
        {
            _FragmentManager?.HostPaused();
            base.PerformPause();
        }

        internal override void PerformDestroy()
        {
            _FragmentManager?.HostDestroyed();
            base.PerformDestroy();
        }
    }

    public class FragmentManager : Java.Lang.Object
    {
        private readonly FragmentActivity _Host;
        private readonly List<Fragment> _Added = new();
        private readonly List<Transaction> _BackStack = new();

        internal FragmentManager(FragmentActivity host)
        {
            _Host = host;
        }

        public int BackStackEntryCount => _BackStack.Count;

        public IList<Fragment> Fragments => _Added.ToArray();

        /// <summary>
        /// Only fragments currently added are searched; AndroidX also finds fragments kept on the
        /// back stack, which here are in no list until the stack is popped.
        /// </summary>
        public Fragment FindFragmentByTag(string tag) => _Added.LastOrDefault(f => f.Tag == tag);

        public Fragment FindFragmentById(int id) => _Added.LastOrDefault(f => f.Id == id);

        public FragmentTransaction BeginTransaction() => new Transaction(this);

        public void PopBackStack()
        {
            Platform.Post(() =>
            {
                if (_BackStack.Count == 0)
                {
                    return;
                }

                var transaction = _BackStack[^1];
                _BackStack.RemoveAt(_BackStack.Count - 1);
                foreach (var (containerId, fragment, _) in transaction.Added)
                {
                    Remove(fragment, true);
                }

                foreach (var (containerId, fragment, tag) in transaction.Removed)
                {
                    Add(containerId, fragment, tag);
                }
            });
        }

        internal void Execute(Transaction transaction)
        {
            foreach (var (containerId, fragment, tag) in transaction.Operations)
            {
                if (transaction.IsReplace(fragment))
                {
                    foreach (var old in _Added.Where(f => f.Id == containerId).ToArray())
                    {
                        Remove(old, !transaction.AddToStack);
                        transaction.Removed.Add((containerId, old, old.Tag));
                    }
                }

                Add(containerId, fragment, tag);
                transaction.Added.Add((containerId, fragment, tag));
            }

            if (transaction.AddToStack)
            {
                _BackStack.Add(transaction);
            }
        }

        private void Add(int containerId, Fragment fragment, string tag)
        {
            fragment.Activity = _Host;
            fragment.Id = containerId;
            fragment.Tag = tag;
            _Added.Add(fragment);
            if (!fragment.Created)
            {
                fragment.Created = true;
                fragment.OnCreate(null);
            }

            var container = _Host.FindViewById<ViewGroup>(containerId);
            fragment.View = fragment.OnCreateView(LayoutInflater.From(_Host), container, null);
            if (fragment.View != null && container != null)
            {
                container.AddView(fragment.View);
            }

            if (_Host.State == global::Android.App.ActivityState.Resumed)
            {
                fragment.IsResumed = true;
                fragment.OnResume();
            }
        }

        private void Remove(Fragment fragment, bool destroy)
        {
            _Added.Remove(fragment);
            if (fragment.IsResumed)
            {
                fragment.IsResumed = false;
                fragment.OnPause();
            }

            if (fragment.View != null)
            {
                (fragment.View.ParentGroup)?.RemoveView(fragment.View);
                fragment.View = null;
            }

            if (destroy)
            {
                fragment.OnDestroy();
                fragment.Activity = null;
                fragment.Created = false;
            }
        }

        internal void HostResumed()
        {
            foreach (var fragment in _Added.Where(f => !f.IsResumed).ToArray())
            {
                fragment.IsResumed = true;
                fragment.OnResume();
            }
        }

        internal void HostPaused()
        {
            foreach (var fragment in _Added.Where(f => f.IsResumed).ToArray())
            {
                fragment.IsResumed = false;
                fragment.OnPause();
            }
        }

        internal void HostDestroyed()
        {
            foreach (var fragment in _Added.ToArray())
            {
                Remove(fragment, true);
            }

            foreach (var fragment in _BackStack.SelectMany(t => t.Removed).Select(r => r.Fragment).Where(f => f.Created))
            {
                fragment.OnDestroy();
                fragment.Created = false;
            }

            _BackStack.Clear();
        }

        internal sealed class Transaction : FragmentTransaction
        {
            private readonly FragmentManager _Manager;
            private readonly HashSet<Fragment> _Replacing = new();
            private bool _Committed;

            public Transaction(FragmentManager manager)
            {
                _Manager = manager;
            }

            public List<(int ContainerId, Fragment Fragment, string Tag)> Operations { get; } = new();

            public List<(int ContainerId, Fragment Fragment, string Tag)> Added { get; } = new();

            public List<(int ContainerId, Fragment Fragment, string Tag)> Removed { get; } = new();

            public bool AddToStack { get; private set; }

            public string BackStackName { get; private set; }

            public bool IsReplace(Fragment fragment) => _Replacing.Contains(fragment);

            public override FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
            {
                Operations.Add((containerViewId, fragment, tag));
                return this;
            }

            public override FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
            {
                _Replacing.Add(fragment);
                Operations.Add((containerViewId, fragment, tag));
                return this;
            }

            public override FragmentTransaction AddToBackStack(string name)
            {
                AddToStack = true;
                BackStackName = name;
                return this;
            }

            public override int Commit()
            {
                if (_Committed)
                {
                    throw new Java.Lang.IllegalStateException("commit already called");
                }

                _Committed = true;
                Platform.Post(() => _Manager.Execute(this));
                return AddToStack ? _Manager.BackStackEntryCount : -1;
            }
        }
    }

    public abstract class FragmentTransaction : Java.Lang.Object
    {
        public abstract FragmentTransaction Add(int containerViewId, Fragment fragment, string tag);

        public abstract FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag);

        public FragmentTransaction Replace(int containerViewId, Fragment fragment) => Replace(containerViewId, fragment, null);

        public abstract FragmentTransaction AddToBackStack(string name);

        public abstract int Commit();
    }
}
