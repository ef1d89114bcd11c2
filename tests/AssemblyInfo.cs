using Xunit;

// SyncManager's sign-in, open tree and settings are static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
