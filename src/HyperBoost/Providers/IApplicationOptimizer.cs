using System;
using System.Threading;

namespace WinMemoryCleaner.HyperBoost.Providers;

/// <summary>
/// Provides optimization and analysis capabilities for specific third-party applications.
/// </summary>
public interface IApplicationOptimizer
{
    /// <summary>
    /// Gets the display name of the application.
    /// </summary>
    string Name { get; }

    /// <summary>
    /// Gets the category of the application.
    /// </summary>
    string Category { get; }

    /// <summary>
    /// Checks if the application is installed on the system.
    /// </summary>
    /// <returns>True if installed; otherwise, false.</returns>
    bool IsInstalled();

    /// <summary>
    /// Scans the application's storage footprint.
    /// </summary>
    ApplicationScanResult Scan(CancellationToken token);

    /// <summary>
    /// Executes optimization operations on the application's caches.
    /// </summary>
    /// <param name="token">Cancellation token to stop the operation.</param>
    /// <param name="logProgress">Callback to report status updates.</param>
    ApplicationOptimizationResult Optimize(CancellationToken token, Action<string> logProgress);
}
