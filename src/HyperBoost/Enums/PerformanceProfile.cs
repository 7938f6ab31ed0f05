namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Controls how aggressively cleanup work is scheduled.
/// </summary>
public enum PerformanceProfile
{
    /// <summary>
    /// Light is zero, so an unset profile falls back to Light.
    /// </summary>
    Light,
    Balanced,
    Deep
}
