// The host tests start and stop one host each, so no two test classes run at once.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
