namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Identifies the functional category of a supported cleanup target.
/// </summary>
public enum CacheCategory
{
    /// <summary>
    /// StorageRecovery is zero and members are numbered by position, so reordering changes stored
    /// values.
    /// </summary>
    StorageRecovery,
    Maintenance,
    Performance,
    Optional
}
