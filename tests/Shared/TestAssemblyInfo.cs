using Xunit;

// The server's composition registers into static, unsynchronised builder sets (001's container builder
// extensions), so containers are built one at a time: test classes do not run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
