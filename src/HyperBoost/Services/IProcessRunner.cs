namespace WinMemoryCleaner.HyperBoost.Services;

/// <summary>
/// Runs external tools through a process execution service.
/// </summary>
public interface IProcessRunner
{
    /// <summary>
    /// Executes the configured process and returns its result.
    /// </summary>
    ProcessExecutionResult Run(ProcessExecutionOptions options);
}
