// OrderHelpers keeps static state (bulk mode, the ids a before-hook hands to its after-hook).
[assembly: CollectionBehavior(DisableTestParallelization = true)]
