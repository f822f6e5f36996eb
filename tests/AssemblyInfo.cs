using Xunit;

// The parts keep their state in statics (Global, singletons): tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
[assembly: Tests.RestoresThreadPoolLimit]
