namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Describes whether estimated completion time is reliable enough to display.
/// </summary>
public enum EtaState
{
    /// <summary>
    /// Unknown is zero, so an unset ETA state defaults to Unknown.
    /// </summary>
    Unknown,
    Calculating,
    Available,
    Completed,
    Unavailable
}
