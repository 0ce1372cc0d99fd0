// The program keeps its records in one LiteDB file and the stand-in server on fixed ports, so tests
// run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
