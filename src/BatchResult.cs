namespace AutoMiner;

/// <summary>
/// Outcome of one batch step: OreWork, BulkOil and the panel's planet batch tally it.
/// </summary>
internal enum BatchResult { Placed, Existing, Blocked, NoStock, Interrupted, Busy, Stale }
