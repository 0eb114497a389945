using Xunit;

// The vehicle tests share the engine stand-in's one scene and clock, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
