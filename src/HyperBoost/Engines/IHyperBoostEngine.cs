using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Engines;

/// <summary>
/// One step of a HyperBoost run: a read-only analysis (dry run) or the real execution.
/// </summary>
public interface IHyperBoostEngine
{
    string EngineName { get; }

    EngineResult Analyze(CancellationToken token, Action<EngineProgressReport>? onProgress = null);

    EngineResult Execute(CancellationToken token, Action<EngineProgressReport>? onProgress = null);
}

/// <summary>
/// Source of the system memory figures read by the memory pressure analysis.
/// </summary>
public interface IMemoryTelemetryProvider
{
    MemoryPressureReport GetMemoryMetrics();
}
