/*
 * Data holders for launching an external executable: the path, the arguments, a cancellation token
 * and per-line output callbacks go in, and start, exit, cancellation, hang-guard and error details
 * come back.
 */
namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// What an external tool is started with.
/// </summary>
public class ProcessExecutionOptions
{
    public string ExecutablePath { get; set; } = string.Empty;
    /// <summary>
    /// The list is get-only, so arguments are added to it rather than replaced.
    /// </summary>
    public List<string> Arguments { get; } = new();
    public CancellationToken CancellationToken { get; set; }
    public Action<string>? OnOutputLine { get; set; }
    public Action<string>? OnErrorLine { get; set; }
}

/// <summary>
/// How an external tool ran.
/// </summary>
public class ProcessExecutionResult
{
    public bool Started { get; set; }
    public bool ExitedNormally { get; set; }
    /// <summary>
    /// ExitCode stays -1 unless it is set to a real exit code.
    /// </summary>
    public int ExitCode { get; set; } = -1;
    public int ProcessId { get; set; }
    public DateTime? StartTime { get; set; }
    public bool WasCancelled { get; set; }
    public bool WasTerminatedByHangGuard { get; set; }
    public string? HangReason { get; set; }
    public string? ErrorMessage { get; set; }
}
