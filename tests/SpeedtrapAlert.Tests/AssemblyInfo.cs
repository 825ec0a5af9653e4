using Xunit;

// The tests share the app's process-wide state (isolated storage, the stand-in's UI thread and App.Current), so they
// run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
