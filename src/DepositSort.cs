namespace AutoMiner;

/// <summary>
/// Deposit list sort key. NativePanel indexes its sort buttons by value - 1, so the keys are 1 to 3.
/// </summary>
internal enum DepositSort { None = 0, Total = 1, Covered = 2, Equivalent = 3 }
