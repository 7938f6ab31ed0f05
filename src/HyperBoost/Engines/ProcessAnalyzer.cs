/*
 * Finds non-protected processes that use noticeable CPU and, on request, lowers their priority to
 * BelowNormal with a journal entry for a later restore. AnalyzeProcesses works in three steps.
 * First it enumerates processes and keeps those that ProcessSafetyPolicy does not place in a
 * protected category and that run at neither Idle nor BelowNormal, recording their CPU time.
 * Second it waits 300 ms. Third it samples again and turns the difference into a share of all
 * cores. Only ExecuteWithApprovedModifications passes applyAdjustments true.
 * RestoreRecordedPriorities reads this engine's journal entries and sets saved priorities back on
 * processes that still validate.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.HyperBoost.Engines
{
    /// <summary>
    /// Observes active system process CPU activity to identify background threads
    /// consuming resources while the user is active.
    /// </summary>
    public sealed class ProcessAnalyzer : IHyperBoostEngine
    {
        private readonly ResourceGovernor _governor;
        private readonly Action<string> _log;

        /// <summary>
        /// RestoreRecordedPriorities looks journal entries up by this same literal, so the two
        /// strings must stay equal for restores to find anything.
        /// </summary>
        public string EngineName => "Process Activity Analyzer";

        public ProcessAnalyzer(ResourceGovernor governor, Action<string> log)
        {
            _governor = governor;
            _log = log;
        }

        public EngineResult Analyze(CancellationToken token, Action<Models.EngineProgressReport>? onProgress = null)
        {
            return AnalyzeProcesses(applyAdjustments: false, token, onProgress);
        }

        public EngineResult Execute(CancellationToken token, Action<Models.EngineProgressReport>? onProgress = null)
        {
            // Same as Analyze: applyAdjustments is false, so only ExecuteWithApprovedModifications
            // changes priorities.
            return AnalyzeProcesses(applyAdjustments: false, token, onProgress);
        }

        /// <summary>
        /// Runs the analysis and applies user-approved priority adjustments.
        /// </summary>
        public EngineResult ExecuteWithApprovedModifications(CancellationToken token, Action<Models.EngineProgressReport>? onProgress = null)
        {
            return AnalyzeProcesses(applyAdjustments: true, token, onProgress);
        }

        private EngineResult AnalyzeProcesses(bool applyAdjustments, CancellationToken token, Action<Models.EngineProgressReport>? onProgress)
        {
            var result = new EngineResult { EngineName = EngineName, Status = OperationStatus.Running };
            var stopwatch = Stopwatch.StartNew();

            _log?.Invoke("Inspecting system processes and background CPU usage...");
            var recommendations = new List<ProcessRecommendation>();
            Process[] systemProcesses;
            try
            {
                systemProcesses = Process.GetProcesses();
            }
            catch (Exception ex)
            {
                // If enumeration itself fails, nothing has been opened yet, so the method returns
                // Failed without needing the cleanup block.
                result.Status = OperationStatus.Failed;
                result.ErrorMessage = "Failed to enumerate system processes: " + ex.Message;
                result.Duration = stopwatch.Elapsed;
                return result;
            }
            int processed = 0;
            // The core count scales the CPU percentage; the floor of 1 keeps the divisor positive.
            int logicalCores = Math.Max(1, Environment.ProcessorCount);
            int optimizedCount = 0;

            // 1. Establish freshly started handles and measure baseline CPU time
            var candidates = new List<(Process Proc, ProcessCategory Cat, ProcessPriorityClass BasePriority, TimeSpan StartCpu)>();
            // Everything from here on sits in try/finally, so the early cancellation returns still
            // dispose all enumerated processes.
            try
            {
                foreach (var proc in systemProcesses)
                {
                    if (token.IsCancellationRequested) break;
                    try
                    {
                        // Rejected processes are disposed at once; only candidates keep their
                        // handles until the finally block, because they are read again after the
                        // wait.
                        if (proc.Id == 0 || proc.Id == 4) { proc.Dispose(); continue; }

                        ProcessCategory cat = ProcessSafetyPolicy.Classify(proc);
                        // Critical, Security, Driver, Windows, UserForeground and Development
                        // processes are never sampled or adjusted.
                        if (cat == ProcessCategory.Critical || cat == ProcessCategory.Security || 
                            cat == ProcessCategory.Driver || cat == ProcessCategory.Windows ||
                            cat == ProcessCategory.UserForeground || cat == ProcessCategory.Development)
                        {
                            proc.Dispose();
                            continue;
                        }
                        ProcessPriorityClass currentPriority;
                        // Reading PriorityClass or TotalProcessorTime can throw for processes that
                        // cannot be opened; such processes are dropped.
                        try { currentPriority = proc.PriorityClass; }
                        catch { proc.Dispose(); continue; }

                        // Processes already at or below the BelowNormal target have nothing to
                        // lower.
                        if (currentPriority == ProcessPriorityClass.Idle || currentPriority == ProcessPriorityClass.BelowNormal)
                        {
                            proc.Dispose();
                            continue;
                        }
                        TimeSpan cpuStart;
                        try { cpuStart = proc.TotalProcessorTime; }
                        catch { proc.Dispose(); continue; }

                        candidates.Add((proc, cat, currentPriority, cpuStart));
                    }
                    catch
                    {
                        try { proc.Dispose(); } catch { }
                    }
                }

                // Cancellation during enumeration returns Cancelled before any sampling.
                if (token.IsCancellationRequested)
                {
                    result.Status = OperationStatus.Cancelled;
                    return result;
                }

                // 2. Wait a single interval to sample all CPU fluctuations
                if (candidates.Count > 0)
                {
                    if (onProgress is not null)
                    {
                        onProgress(new EngineProgressReport
                        {
                            EngineName = EngineName,
                            CurrentTask = $"Sampling {candidates.Count} background candidate threads",
                            Stage = "Process Diagnostics",
                            ItemsProcessed = 0,
                            TotalItems = candidates.Count,
                            Elapsed = stopwatch.Elapsed,
                            Status = OperationStatus.Running
                        });
                    }

                    // WaitOne returns true when the token is signalled, so cancellation during the
                    // 300 ms window ends the run; a timeout means sampling continues. With no
                    // candidates the wait is skipped.
                    if (token.WaitHandle.WaitOne(300))
                    {
                        result.Status = OperationStatus.Cancelled;
                        return result;
                    }
                }

                // 3. Evaluate final CPU fluctuation and apply adjustments
                foreach (var candidate in candidates)
                {
                    var proc = candidate.Proc;
                    var cat = candidate.Cat;
                    var currentPriority = candidate.BasePriority;
                    var cpuStart = candidate.StartCpu;

                    if (token.IsCancellationRequested)
                    {
                        result.Status = OperationStatus.Cancelled;
                        break;
                    }

                    processed++;
                    try
                    {
                        // Refresh discards cached process data so TotalProcessorTime reflects the
                        // second sample.
                        proc.Refresh();
                        TimeSpan cpuEnd = proc.TotalProcessorTime;
                        double ms = (cpuEnd - cpuStart).TotalMilliseconds;
                        // The CPU time delta is divided by the window times the cores: 60 ms of
                        // CPU over 300 ms on 8 cores gives 60 / 2400 × 100 = 2.5%, just meeting
                        // the threshold. Clamp keeps the value within 0–100 when more time passed
                        // than the nominal window.
                        double cpu = Math.Clamp(ms / (300.0 * logicalCores) * 100.0, 0.0, 100.0);

                        if (cpu >= 2.5) // Significant background load
                        {
                            string? path = null;
                            // MainModule can throw; the path then stays null and the
                            // recommendation is still recorded.
                            try { path = proc.MainModule?.FileName; } catch { }

                            // If the start time cannot be read, the current UTC time is stored
                            // instead, and that value also goes into the rollback info.
                            var rec = new ProcessRecommendation
                            {
                                Pid = proc.Id,
                                ProcessName = proc.ProcessName,
                                ProcessStartTimeUtc = ProcessSafetyPolicy.GetProcessStartTimeUtc(proc) ?? DateTime.UtcNow,
                                ExecutablePath = path,
                                CpuPercent = cpu,
                                WorkingSetBytes = proc.WorkingSet64,
                                Category = cat,
                                CurrentPriority = currentPriority,
                                RecommendedPriority = ProcessPriorityClass.BelowNormal,
                                RecommendationReason = $"Background process consuming {cpu:F1}% CPU while user is active.",
                                CanSafelyAdjust = ProcessSafetyPolicy.CanSafelyAdjustPriority(proc)
                            };
                            recommendations.Add(rec);

                            // A priority change needs both the approved-modifications path and
                            // ProcessSafetyPolicy's consent; a failed set is skipped without being
                            // counted or journaled.
                            if (applyAdjustments && rec.CanSafelyAdjust)
                            {
                                try
                                {
                                    proc.PriorityClass = ProcessPriorityClass.BelowNormal;
                                    // Counted and journaled only after the set succeeds.
                                    // RollbackInfo has the form pid|oldPriority|startTicks, e.g.
                                    // 4120|Normal|<ticks>, which is exactly what
                                    // RestoreRecordedPriorities parses.
                                    optimizedCount++;

                                    // Journal for rollback
                                    OperationJournal.Instance.Record(new OperationJournalEntry
                                    {
                                        Engine = EngineName,
                                        Target = $"{proc.ProcessName} (PID {proc.Id})",
                                        Action = $"Priority adjusted: {currentPriority} -> BelowNormal",
                                        RollbackInfo = $"{proc.Id}|{currentPriority}|{rec.ProcessStartTimeUtc.Ticks}",
                                        Status = OperationStatus.Completed
                                    });

                                    result.Actions.Add($"  ↓ {proc.ProcessName} (PID {proc.Id}): {currentPriority} -> BelowNormal ({cpu:F1}% CPU)");
                                }
                                catch { }
                            }
                        }
                    }
                    catch { }

                    // Progress fires on every fifth candidate, failed ones included, so with 7
                    // candidates the last report shows 5 of 7.
                    if (processed % 5 == 0 && onProgress is not null)
                    {
                        onProgress(new EngineProgressReport
                        {
                            EngineName = EngineName,
                            CurrentTask = $"Evaluated background thread consumption",
                            Stage = "Process Diagnostics",
                            ItemsProcessed = processed,
                            TotalItems = candidates.Count,
                            Elapsed = stopwatch.Elapsed,
                            Status = OperationStatus.Running
                        });
                    }
                }
            }
            finally
            {
                // Every enumerated process, the candidates and those a cancellation left unvisited.
                foreach (var proc in systemProcesses)
                {
                    try { proc.Dispose(); } catch { }
                }
            }

            // After a mid-loop cancellation, priorities already lowered stay lowered and
            // journaled, but no summary or counts are written.
            if (result.Status != OperationStatus.Cancelled)
            {
                result.Status = OperationStatus.Completed;
                // OptimizationActions counts recommendations, not applied changes; optimizedCount
                // only feeds the applied-mode message.
                result.OptimizationActions = recommendations.Count;
                result.ItemsProcessed = processed;

                if (!applyAdjustments)
                {
                    if (recommendations.Count > 0)
                    {
                        result.Actions.Add($"Identified {recommendations.Count} background processes consuming CPU cycles:");
                        foreach (var r in System.Linq.Enumerable.Take(recommendations, 5))
                        {
                            result.Actions.Add($"  • {r.ProcessName} (PID {r.Pid}): {r.CpuPercent:F1}% CPU - Recommendation: {r.RecommendedPriority}");
                        }
                        result.Actions.Add("Processes cataloged for user review (No priorities modified automatically).");
                    }
                    else
                    {
                        result.Actions.Add("No aggressive background CPU consumers detected. Scheduler allocation is optimal.");
                    }
                }
                else
                {
                    // In applied mode the per-process lines were already added during the loop;
                    // only this summary is appended.
                    result.Actions.Add($"Tuned priorities for {optimizedCount} background processes to BelowNormal (Journaled & Reversible).");
                }
            }

            result.Duration = stopwatch.Elapsed;
            return result;
        }

        /// <summary>
        /// Resets each journaled process to its saved priority and returns how many were set.
        /// Entries with empty or malformed RollbackInfo, processes that fail validation and any
        /// exception are skipped one by one. Entries are only read here, not removed.
        /// </summary>
        public static int RestoreRecordedPriorities()
        {
            int restored = 0;
            var entries = OperationJournal.Instance.GetEntriesForEngine("Process Activity Analyzer");
            foreach (var entry in entries)
            {
                if (string.IsNullOrEmpty(entry.RollbackInfo)) continue;
                try
                {
                    string[] parts = entry.RollbackInfo.Split('|');
                    // All three fields must parse; Enum.TryParse reads back the name that the
                    // priority's ToString wrote, such as Normal.
                    if (parts.Length == 3 && int.TryParse(parts[0], out int pid) &&
                        Enum.TryParse(parts[1], out ProcessPriorityClass oldPriority) &&
                        long.TryParse(parts[2], out long ticks))
                    {
                        // The ticks came from a UTC start time, so the kind is set to Utc before
                        // it goes to validation with the PID.
                        var startTime = new DateTime(ticks, DateTimeKind.Utc);
                        if (ProcessSafetyPolicy.ValidateProcessInstance(pid, startTime, out Process? p) && p is not null)
                        {
                            // The validated Process is disposed right after the single priority
                            // change.
                            using (p)
                            {
                                p.PriorityClass = oldPriority;
                                restored++;
                            }
                        }
                    }
                }
                catch { }
            }
            return restored;
        }
    }
}
