namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Read-only classification used to evaluate trim safety and UI recommendations.
/// </summary>
public enum ProcessCategory
{
    /// <summary>
    /// Critical is zero, so an uninitialized category reads as Critical, not Unknown.
    /// </summary>
    Critical,
    Security,
    Driver,
    Windows,
    UserForeground,
    Development,
    Background,
    Unknown
}
