using Xunit;

// The engine keeps process-wide state (product info, settings storage, licence service, debug
// overrides, the scripted generator), so test classes run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
