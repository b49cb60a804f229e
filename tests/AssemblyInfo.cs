using Xunit;

// The tests share the stand-ins' static state (live objects, time, the local player).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
