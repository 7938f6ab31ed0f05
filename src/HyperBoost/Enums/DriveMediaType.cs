namespace WinMemoryCleaner.HyperBoost.Enums;

/// <summary>
/// Detected storage media type used to keep cleanup aggressiveness bounded.
/// </summary>
public enum DriveMediaType
{
    /// <summary>
    /// Ssd is zero, so a default-initialized value reads as Ssd, not Unknown.
    /// </summary>
    Ssd,
    Nvme,
    Hdd,
    Unknown
}
