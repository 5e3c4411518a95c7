using Xunit;

// The device stand-ins hold one board's state for the whole process, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
