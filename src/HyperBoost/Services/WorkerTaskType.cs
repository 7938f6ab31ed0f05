using System.Text.Json;

namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// Supported long-running operation types for the isolated worker process.
/// </summary>
public enum WorkerTaskType
{
    /// <summary>
    /// Values follow position, and System.Text.Json writes enums as these numbers by default.
    /// </summary>
    MetadataScan,
    FileDelete,
    DiskCompression,
    WindowsServicing
}
