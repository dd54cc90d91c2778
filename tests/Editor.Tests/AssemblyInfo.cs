// Tests create forms and controls on the test thread: run them one after another.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
