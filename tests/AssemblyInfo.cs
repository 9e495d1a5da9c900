// The tests share the reader's files under HOME and the process environment, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
