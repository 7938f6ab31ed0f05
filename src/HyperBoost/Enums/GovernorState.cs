namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Operating state selected by the runtime resource governor.
/// </summary>
public enum GovernorState
{
    /// <summary>
    /// LowImpact is zero, so an unset state reads as LowImpact rather than Unknown.
    /// </summary>
    LowImpact,
    Balanced,
    Throttled,
    Paused,
    Critical,
    Unknown
}
