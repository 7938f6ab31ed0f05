using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// Operation kinds guarded by filesystem safety validation.
/// </summary>
public enum SafetyOperationType
{
    /// <summary>
    /// DeleteFile is zero, so an unset operation type reads as file deletion.
    /// </summary>
    DeleteFile,
    DeleteDirectory,
    CompactFile,
    CompactDirectory,
    Enumerate
}
