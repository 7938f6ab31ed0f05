namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Lifecycle state of a cleanup or optimization operation.
/// </summary>
public enum OperationStatus
{
    /// <summary>
    /// Pending is zero, so a freshly created, unset status reads as Pending.
    /// </summary>
    Pending,
    Running,
    Paused,
    Cancelling,
    Completed,
    PartialSuccess,
    Skipped,
    Failed,
    Cancelled
}
