using Xunit;

// TypeHelper.SetCentSeparator is process-wide state that converters set.
[assembly: CollectionBehavior(DisableTestParallelization = true)]
