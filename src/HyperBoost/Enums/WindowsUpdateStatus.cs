namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Normalized Windows Update readiness state surfaced by the servicing helper.
/// </summary>
public enum WindowsUpdateStatus
{
    /// <summary>
    /// Idle is zero, so an unset status reads as Idle rather than Unknown.
    /// </summary>
    Idle,
    Checking,
    Downloading,
    Installing,
    RestartPending,
    Unknown
}
