/*
 * Turns a memory telemetry snapshot into an engine result that describes RAM pressure, and at High
 * or Critical pressure it also lists the largest working sets. Analyze and Execute share one path,
 * EvaluatePressure. That path reads metrics from the telemetry provider, reports one progress
 * step, yields to the resource governor, then chooses messages by pressure level. Execute differs
 * only in that it may request a managed garbage collection for this process when its own heap is
 * large. IdentifyTopMemoryConsumers enumerates processes, classifies each through
 * ProcessSafetyPolicy and returns the ten largest. No code here trims or modifies other processes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.HyperBoost.Engines
{
    /// <summary>
    /// Analyzes system memory pressure and identifies top consumer working sets.
    /// </summary>
    public sealed class MemoryPressureAnalyzer : IHyperBoostEngine
    {
        private readonly ResourceGovernor _governor;
        /// <summary>
        /// May be null; every call in this class goes through ?.Invoke, so logging is then simply
        /// skipped.
        /// </summary>
        private readonly Action<string> _log;
        /// <summary>
        /// Source of the memory snapshot; the constructor falls back to
        /// DefaultMemoryTelemetryProvider, so this is never null after construction.
        /// </summary>
        private readonly IMemoryTelemetryProvider _telemetryProvider;

        public string EngineName => "Memory Pressure Analyzer";

        public MemoryPressureAnalyzer(ResourceGovernor governor, Action<string> log, IMemoryTelemetryProvider? telemetryProvider = null)
        {
            _governor = governor;
            _log = log;
            _telemetryProvider = telemetryProvider ?? new DefaultMemoryTelemetryProvider();
        }

        public EngineResult Analyze(CancellationToken token, Action<Models.EngineProgressReport>? onProgress = null)
        {
            // Dry run is the same evaluation without the optional GC request; nothing else reads
            // the flag.
            return EvaluatePressure(isDryRun: true, token, onProgress);
        }

        public EngineResult Execute(CancellationToken token, Action<Models.EngineProgressReport>? onProgress = null)
        {
            return EvaluatePressure(isDryRun: false, token, onProgress);
        }

        private EngineResult EvaluatePressure(bool isDryRun, CancellationToken token, Action<Models.EngineProgressReport>? onProgress)
        {
            var result = new EngineResult { EngineName = EngineName, Status = OperationStatus.Running };
            var stopwatch = Stopwatch.StartNew();

            _log?.Invoke("Analyzing system memory load and commit pressure...");
            // The snapshot is read before any cancellation check, so even a cancelled run performs
            // one telemetry query.
            var report = _telemetryProvider.GetMemoryMetrics();

            if (onProgress is not null)
            {
                // A single-item report; BytesProcessed carries available RAM against total RAM,
                // e.g. 4 GiB of 16 GiB, rather than work done.
                onProgress(new Models.EngineProgressReport
                {
                    EngineName = EngineName,
                    CurrentTask = "Assessing commit and working set load",
                    Stage = "Memory Diagnostics",
                    ItemsProcessed = 1,
                    TotalItems = 1,
                    BytesProcessed = report.AvailableRamBytes,
                    TotalBytes = report.TotalRamBytes,
                    Elapsed = stopwatch.Elapsed,
                    Status = OperationStatus.Running
                });
            }

            // Throttle may delay the run; cancellation is checked only afterwards, and the early
            // return leaves Warnings and Actions empty with Status Cancelled.
            _governor.Throttle(token);
            if (token.IsCancellationRequested)
            {
                result.Status = OperationStatus.Cancelled;
                result.Duration = stopwatch.Elapsed;
                return result;
            }

            // Process enumeration runs only at High or Critical pressure; its results are appended
            // to the snapshot's own list, which the final branch reads back.
            if (report.PressureLevel == MemoryPressureLevel.High || report.PressureLevel == MemoryPressureLevel.Critical)
            {
                // Identify top memory consumers
                report.TopConsumers.AddRange(IdentifyTopMemoryConsumers(token));
            }

            // Unknown still ends as Completed, but with a warning and no optimization actions
            // counted.
            if (report.PressureLevel == MemoryPressureLevel.Unknown)
            {
                result.Status = OperationStatus.Completed;
                result.Warnings.Add("System memory metrics are unavailable. Memory optimization skipped safely to avoid blind modifications.");
                result.Actions.Add("Memory Diagnostics: System memory status could not be queried. Operating system caches left intact.");
                _log?.Invoke("[Memory] System memory telemetry unavailable. Skipping memory modifications.");
            }
            else if (report.PressureLevel == MemoryPressureLevel.Low)
            {
                result.Status = OperationStatus.Completed;
                // Low and Moderate each count as one optimization action even though nothing is
                // changed.
                result.OptimizationActions = 1;
                result.Actions.Add($"RAM Load: {report.MemoryLoadPercent:F0}% ({FormatBytes(report.AvailableRamBytes)} available of {FormatBytes(report.TotalRamBytes)}).");
                result.Actions.Add("Memory pressure is LOW - no invasive trimming or cache flushing required. Optimal system condition confirmed.");
                _log?.Invoke("Memory pressure is LOW: System operating in optimal memory envelope. No intervention required.");
            }
            else if (report.PressureLevel == MemoryPressureLevel.Moderate)
            {
                result.Status = OperationStatus.Completed;
                result.OptimizationActions = 1;
                result.Actions.Add($"RAM Load: {report.MemoryLoadPercent:F0}% ({FormatBytes(report.AvailableRamBytes)} available). Memory pressure is MODERATE.");
                result.Actions.Add("Available memory is sufficient for active workloads; OS paging manager is functioning within normal parameters.");
                _log?.Invoke($"Memory pressure moderate ({report.MemoryLoadPercent:F0}%). Background monitoring active.");
            }
            else
            {
                // High or Critical
                result.Status = OperationStatus.Completed;
                // The action count equals the number of consumers found, up to ten, but only the
                // first five are written out; the list is already sorted largest first.
                // Cancellation during enumeration can shorten it.
                result.OptimizationActions = report.TopConsumers.Count;
                result.Actions.Add($"Memory pressure is HIGH: {report.MemoryLoadPercent:F0}% RAM in use ({FormatBytes(report.AvailableRamBytes)} free).");
                
                foreach (var consumer in report.TopConsumers.Take(5))
                {
                    result.Actions.Add($"  • {consumer.Application} (PID {consumer.Pid}): {FormatBytes(consumer.WorkingSetBytes)} WS " +
                        $"[{(consumer.IsForeground ? "Foreground" : "Background")}] - {consumer.Recommendation}");
                }
                
                _log?.Invoke($"High memory pressure detected ({report.MemoryLoadPercent:F0}%). Top consumers cataloged.");
            }

            // GC hint for .NET managed memory optimization
            if (!isDryRun && GC.GetTotalMemory(false) > 80 * 1024 * 1024)
            {
                // 80 * 1024 * 1024 is 83,886,080 bytes of this process's managed heap; above that,
                // an optimized, non-blocking gen-2 collection is requested, which the runtime may
                // decline, and any exception is swallowed so the result is unaffected.
                try
                {
                    GC.Collect(2, GCCollectionMode.Optimized, false);
                }
                catch { }
            }

            result.Duration = stopwatch.Elapsed;
            return result;
        }

        /// <summary>
        /// Returns at most ten processes with working sets of at least 100 MiB (104,857,600 bytes),
        /// largest first. A process that throws on access is skipped, and a failure to enumerate at
        /// all yields an empty list.
        /// </summary>
        private List<TopMemoryConsumer> IdentifyTopMemoryConsumers(CancellationToken token)
        {
            var consumers = new List<TopMemoryConsumer>();
            Process[]? systemProcesses = null;
            try
            {
                systemProcesses = Process.GetProcesses();
                foreach (var proc in systemProcesses)
                {
                    if (token.IsCancellationRequested) break;
                    try
                    {
                        if (proc.Id == 0 || proc.Id == 4) continue;
                        long memBytes = proc.WorkingSet64;
                        if (memBytes < 100 * 1024 * 1024) continue; // Ignore small processes < 100MB

                        // The recommendation is chosen in order: Critical or Windows first, then
                        // Development, then foreground, so a foreground Development process is
                        // labeled as development.
                        var cat = ProcessSafetyPolicy.Classify(proc);
                        bool isFg = (cat == ProcessCategory.UserForeground);

                        string rec;
                        if (cat == ProcessCategory.Critical || cat == ProcessCategory.Windows)
                            rec = "Core OS subsystem (Do not modify)";
                        else if (cat == ProcessCategory.Development)
                            rec = "Active development process (Keep intact)";
                        else if (isFg)
                            rec = "Active user application";
                        else
                            rec = "Inactive background candidate for user review";

                        consumers.Add(new TopMemoryConsumer
                        {
                            Application = proc.ProcessName,
                            Pid = proc.Id,
                            WorkingSetBytes = memBytes,
                            IsForeground = isFg,
                            Recommendation = rec
                        });
                    }
                    catch { }
                }
            }
            catch { }
            finally
            {
                // Every Process object from GetProcesses is disposed, including skipped ones and
                // those left unvisited after cancellation; each Dispose is guarded so one failure
                // does not stop the rest.
                if (systemProcesses != null)
                {
                    foreach (var proc in systemProcesses)
                    {
                        try { proc?.Dispose(); } catch { }
                    }
                }
            }

            // Sorting happens after filtering, so e.g. twelve qualifying processes become the ten
            // largest.
            return consumers.OrderByDescending(c => c.WorkingSetBytes).Take(10).ToList();
        }

        private static string FormatBytes(long bytes) => EngineResult.FormatBytes(bytes);
    }
}
