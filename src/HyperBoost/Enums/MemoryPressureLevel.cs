namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Normalized memory pressure level used by adaptive scheduling decisions.
/// </summary>
public enum MemoryPressureLevel
{
    Low,
    Moderate,
    High,
    Critical,
    /// <summary>
    /// Unknown comes after Critical, so ordinal comparisons rank it above Critical.
    /// </summary>
    Unknown
}
