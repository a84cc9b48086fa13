using Xunit;

// The tests share VaProfileManager's static profile and fixed ports, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
