namespace WinMemoryCleaner.HyperBoost.Models;

/// <summary>
/// Lifecycle state of a volume selected for read-only analysis or later approved optimization.
/// </summary>
public enum DriveOptimizationState
{
    /// <summary>
    /// Selected is the zero value and so the default state.
    /// </summary>
    Selected,
    Analyzed,
    Eligible,
    Processed,
    Skipped,
    Failed,
    Pending,
    Deferred,
    Excluded
}
