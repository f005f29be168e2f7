using Xunit;

// The engine keeps its state in static members (GlobalService, the singletons), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
