/*
 * Supplies a memory pressure reading taken from Win32, and the runtime that carries out a whole
 * HyperBoost plan. Run creates a ResourceGovernor and DiskPressureMonitor for one call and
 * publishes the governor so Pause and Resume can reach it from another thread. It captures before
 * metrics, then runs each enabled step in a fixed order through a local Step helper that turns
 * exceptions into failed results. Afterwards it captures after metrics, and Summarize folds the
 * engine results into totals and a status. Run then records free space per drive. Finally it logs
 * the summary; real runs also store a history record and may raise a toast.
 */
using System;
using System.IO;
using cleaner.Helpers;
using WinMemoryCleaner.Enums.Memory;
using WinMemoryCleaner.Enums.Memory.Optimization;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Providers;
using WinMemoryCleaner.HyperBoost.Services;
using WinMemoryCleaner.Model.History;
using WinMemoryCleaner.Service;
using WinMemoryCleaner.Service.History;

namespace WinMemoryCleaner.HyperBoost.Engines
{
    /// <summary>
    /// Default memory telemetry provider querying live Win32 kernel memory status.
    /// </summary>
    public class DefaultMemoryTelemetryProvider : IMemoryTelemetryProvider
    {
        /// <summary>
        /// Fills the report from GlobalMemoryStatusEx and classifies pressure. Any failure leaves
        /// the level Unknown and puts the reason in DiagnosticSummary instead of throwing.
        /// </summary>
        public MemoryPressureReport GetMemoryMetrics()
        {
            var report = new MemoryPressureReport
            {
                PressureLevel = MemoryPressureLevel.Unknown
            };

            try
            {
                var memStatus = new Structs.Windows.MemoryStatusEx();
                if (NativeMethods.GlobalMemoryStatusEx(memStatus))
                {
                    report.TotalRamBytes = memStatus.TotalPhys;
                    report.AvailableRamBytes = memStatus.AvailPhys;
                    // Commit in use is the commit limit minus the available commit, taken from
                    // GlobalMemoryStatusEx's page-file fields.
                    report.CommittedBytes = memStatus.TotalPageFile - memStatus.AvailPageFile;
                    report.CommitLimitBytes = memStatus.TotalPageFile;
                    report.MemoryLoadPercent = memStatus.MemoryLoad;

                    // Calculate pressure level
                    if (report.MemoryLoadPercent < 75 && report.AvailableRamBytes >= (3L * 1024 * 1024 * 1024))
                    {
                        report.PressureLevel = MemoryPressureLevel.Low;
                        report.InterventionRequired = false;
                        report.DiagnosticSummary = "Healthy memory state with abundant available headroom.";
                    }
                    else if (report.MemoryLoadPercent < 85)
                    {
                        report.PressureLevel = MemoryPressureLevel.Moderate;
                        report.InterventionRequired = false;
                        report.DiagnosticSummary = "Moderate memory utilization within standard operational envelope.";
                    }
                    else if (report.MemoryLoadPercent < 93)
                    {
                        report.PressureLevel = MemoryPressureLevel.High;
                        report.InterventionRequired = true;
                        report.DiagnosticSummary = "High memory pressure; background application reclamation recommended.";
                    }
                    else
                    {
                        report.PressureLevel = MemoryPressureLevel.Critical;
                        report.InterventionRequired = true;
                        report.DiagnosticSummary = "Critical memory pressure approaching physical commit ceiling.";
                    }
                }
                else
                {
                    // A failed query leaves the sizes and InterventionRequired at their defaults.
                    report.PressureLevel = MemoryPressureLevel.Unknown;
                    report.DiagnosticSummary = "Unable to query system memory metrics via GlobalMemoryStatusEx.";
                }
            }
            catch (Exception ex)
            {
                report.DiagnosticSummary = "Failed to query system memory status: " + ex.Message;
                report.PressureLevel = MemoryPressureLevel.Unknown;
            }

            return report;
        }
    }

    /// <summary>
    /// Runs a HyperBoost plan: each enabled step analyzes (dry run) or executes through its engine,
    /// under one ResourceGovernor that the UI can pause and resume.
    /// </summary>
    public sealed class HyperBoostEngineRuntime
    {
        private readonly IComputerService? _computerService;
        /// <summary>
        /// Holds a value only while Run is executing and is cleared in Run's finally block. It is
        /// volatile so Pause, Resume and IsPaused on other threads see the current governor. When
        /// it is null, they do nothing or report false.
        /// </summary>
        private volatile ResourceGovernor? _governor;

        public HyperBoostEngineRuntime(IComputerService? computerService)
        {
            _computerService = computerService;
        }

        public bool IsPaused => _governor?.IsPaused == true;

        public void Pause() => _governor?.Pause();

        public void Resume() => _governor?.Resume();

        /// <summary>
        /// The governor and disk monitor live only for this call and are disposed when it returns.
        /// A failure in setup, metrics or Summarize marks the whole result Failed, while failures
        /// inside a step stay in that step's EngineResult.
        /// </summary>
        public HyperBoostResult Run(HyperBoostPlan plan, CancellationToken token, Action<string>? log, Action<EngineProgressReport>? onProgress)
        {
            var result = new HyperBoostResult { StartTime = DateTime.Now };
            // Steps may log from worker threads (the application optimizers run in parallel), so
            // the shared log list is locked before each append.
            void Log(string line)
            {
                lock (result.ActivityLogs) result.ActivityLogs.Add(line);
                log?.Invoke(line);
            }

            using var governor = new ResourceGovernor();
            using var diskMonitor = new DiskPressureMonitor();
            _governor = governor;
            try
            {
                // The system drive is derived from the system directory's root with the trailing
                // backslash removed, for example "C:". "C:" is the fallback when no root can be
                // read.
                string systemDrive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') ?? "C:";
                // With no drives selected, only the system drive is processed. The list is
                // therefore never empty, and Drives[0] below has an entry unless topology
                // resolution throws.
                var driveLetters = plan.SelectedDriveLetters.Count > 0 ? plan.SelectedDriveLetters : new List<string> { systemDrive };
                foreach (var letter in driveLetters)
                {
                    var drive = diskMonitor.ResolveTopology(letter);
                    drive.OptimizationState = DriveOptimizationState.Pending;
                    drive.FreeBytesBefore = drive.FreeBytes;
                    result.Drives.Add(drive);
                }

                // Drive metrics before and after describe only the first drive in the list, while
                // RAM, CPU and disk activity come from the governor's system snapshot.
                var metrics = new BeforeAfterMetrics { BeforeTime = DateTime.Now, TargetDriveName = $"{result.Drives[0].VolumeName} ({result.Drives[0].DriveLetter})" };
                var before = governor.CaptureSnapshot();
                metrics.CpuPercentBefore = before.SystemCpuPercent;
                metrics.RamTotalBytes = before.TotalMemoryBytes;
                metrics.RamFreeBytesBefore = before.AvailableMemoryBytes;
                metrics.RamUsedPercentBefore = before.MemoryUsedPercent;
                metrics.DiskActivePercentBefore = before.DiskActivePercent;
                metrics.DriveTotalBytes = result.Drives[0].TotalBytes;
                metrics.DriveFreeBytesBefore = result.Drives[0].FreeBytes;
                metrics.DriveUsedPercentBefore = result.Drives[0].UsedPercent;
                result.BeforeMetrics = metrics;
                result.DriveFreeBytesBefore = metrics.DriveFreeBytesBefore;

                Log($"HyperBoost {plan.Name} started ({(plan.IsDryRun ? "dry run, nothing is changed" : plan.Description)}).");

                // Skips a disabled step, and returns without running when Throttle reports false.
                // A started step always adds exactly one EngineResult, even if it throws.
                void Step(bool enabled, string name, Func<EngineResult> step)
                {
                    // While the run is paused, no further step starts until it is resumed or cancelled.
                    if (!enabled || !governor.Throttle(token)) return;
                    Log($"{name}...");
                    onProgress?.Invoke(new EngineProgressReport { EngineName = name, Stage = name, CurrentTask = "Starting", IsIndeterminate = true });
                    EngineResult engineResult;
                    try
                    {
                        engineResult = step();
                    }
                    catch (Exception ex)
                    {
                        // An exception inside a step becomes a Failed result with the exception
                        // message, so later steps still run.
                        engineResult = new EngineResult { EngineName = name, Status = OperationStatus.Failed, ErrorMessage = ex.Message };
                    }
                    result.EngineResults.Add(engineResult);
                    Log($"{engineResult.EngineName}: {engineResult.Summary}");
                }

                // Chooses analysis or execution for any IHyperBoostEngine from the plan's dry-run
                // flag.
                EngineResult RunEngine(IHyperBoostEngine engine) =>
                    plan.IsDryRun ? engine.Analyze(token, onProgress) : engine.Execute(token, onProgress);

                // Steps run one after another in this fixed order. Later steps see what earlier
                // ones did, for example the free space left after storage recovery.
                Step(plan.RunStorage, "Storage Recovery", () => RecoverStorage(plan.IsDryRun, governor, token));
                Step(plan.RunCache, "Rebuildable Cache Engine", () => RunEngine(new CacheEngine(governor, Log)));
                Step(plan.RunMemory, "Memory Optimization", () => OptimizeMemory(plan, governor, result, token, Log, onProgress));
                Step(plan.RunProcessPriority, "Process Priorities", () =>
                {
                    var analyzer = new ProcessAnalyzer(governor, Log);
                    // Starting the boost is the user's approval of the priority changes.
                    return plan.IsDryRun ? analyzer.Analyze(token, onProgress) : analyzer.ExecuteWithApprovedModifications(token, onProgress);
                });
                // The system drive's media type is passed so the parallel cache optimizers are
                // sized for that drive.
                Step(plan.RunAppOptimization, "Application Caches", () =>
                    OptimizeApplications(plan.IsDryRun, diskMonitor.ResolveTopology(systemDrive).MediaType, governor, result, token, Log));
                // The selected drives are passed as target drives, so directory discovery looks
                // only at those drives.
                Step(plan.RunCompactStorage, "Compact Storage", () =>
                    RunEngine(new CompactStorageEngine(governor, Log, driveLetters, new DefaultProcessRunner(governor))));
                Step(plan.RunCompactApps, "Compact Applications", () => CompactApplications(plan.IsDryRun, driveLetters, governor, result, token, Log, onProgress));
                Step(plan.RunCompactOsAssessment, "CompactOS Assessment", () => AssessCompactOs(governor, result, token));
                Step(plan.RunMaintenance, "Windows Maintenance", () => CleanComponentStore(plan.IsDryRun, governor, token));

                // The after snapshot updates the same metrics object used for the before values,
                // so BeforeMetrics and AfterMetrics refer to one instance.
                var after = governor.CaptureSnapshot();
                metrics.AfterTime = DateTime.Now;
                metrics.CpuPercentAfter = after.SystemCpuPercent;
                metrics.RamFreeBytesAfter = after.AvailableMemoryBytes;
                metrics.RamUsedPercentAfter = after.MemoryUsedPercent;
                metrics.DiskActivePercentAfter = after.DiskActivePercent;
                result.AfterMetrics = metrics;

                // Summarize must run before the drive loop, because each drive's final state is
                // read from the overall status it sets.
                Summarize(plan, result, token);

                foreach (var drive in result.Drives)
                {
                    // When the drive cannot be read, free space after is set equal to free space
                    // before, so that drive shows no change.
                    try { drive.FreeBytesAfter = new DriveInfo(drive.DriveLetter).AvailableFreeSpace; } catch { drive.FreeBytesAfter = drive.FreeBytesBefore; }
                    // Dry runs and cancelled runs mark every drive Skipped, and a Failed run marks
                    // them Failed. Any other status, including PartialSuccess, marks them
                    // Processed.
                    drive.OptimizationState = plan.IsDryRun || result.Status == OperationStatus.Cancelled ? DriveOptimizationState.Skipped
                        : result.Status == OperationStatus.Failed ? DriveOptimizationState.Failed
                        : DriveOptimizationState.Processed;
                }
                metrics.DriveFreeBytesAfter = result.Drives[0].FreeBytesAfter;
                // Guarded against a zero drive size, which would otherwise divide by zero.
                metrics.DriveUsedPercentAfter = metrics.DriveTotalBytes > 0 ? 100.0 * metrics.DriveUsedBytesAfter / metrics.DriveTotalBytes : 0;
                result.DriveFreeBytesAfter = metrics.DriveFreeBytesAfter;
            }
            catch (Exception ex)
            {
                // A failure outside the steps overrides any status already set, and its message
                // becomes the run's error.
                result.Status = OperationStatus.Failed;
                result.ErrorMessage = ex.Message;
            }
            finally
            {
                // The governor is cleared even on failure, so Pause and Resume after the run do
                // nothing.
                _governor = null;
                result.EndTime = DateTime.Now;
            }

            // Logged after finally, so a failed run still writes its summary line.
            Log(result.SummaryText);

            if (plan.IsDryRun)
            {
                // Summarize sets it; a run that failed before that has no estimate, and no empty line is logged.
                if (result.SystemProfileSummary != null) Log(result.SystemProfileSummary);
            }
            else
            {
                // Only real runs are stored in history, whatever their status; the completion
                // toast needs a successful result.
                OptimizationHistoryService.Instance.AddRecord(CreateHistoryRecord(plan, result));
                if (result.Success) SystemToastService.SendBoostCompleteAlert(result.FormattedTotalReclaimed, result.TotalDuration.TotalSeconds);
            }

            return result;
        }

        /// <summary>
        /// Adds every engine's byte and item counters into the run totals, counts completed,
        /// skipped and failed operations, and derives the overall status. BytesProcessed counts
        /// deleted plus compacted bytes, and candidate bytes come from estimates, which only
        /// dry-run steps fill.
        /// </summary>
        private static void Summarize(HyperBoostPlan plan, HyperBoostResult result, CancellationToken token)
        {
            foreach (var engineResult in result.EngineResults)
            {
                result.BytesDeleted += engineResult.BytesDeleted;
                result.BytesCompacted += engineResult.BytesCompacted;
                result.BytesSavedByCompression += engineResult.BytesSaved;
                result.BytesProcessed += engineResult.BytesDeleted + engineResult.BytesCompacted;
                result.BytesCandidate += engineResult.EstimatedSavings;
                result.ItemsDeleted += engineResult.ItemsDeleted;
                result.ItemsProcessed += engineResult.ItemsProcessed;
                result.FilesCompacted += engineResult.FilesCompacted;
                result.FilesSkipped += engineResult.FilesSkipped;
                result.FilesFailed += engineResult.FilesFailed;

                // A result is checked against Success first, then Skipped, then Failed status. A
                // result matching none of these, for example a cancelled one, is in no counter.
                if (engineResult.Success) result.OperationsCompleted++;
                else if (engineResult.Skipped) result.OperationsSkipped++;
                else if (engineResult.Status == OperationStatus.Failed) result.OperationsFailed++;
            }

            // Cancellation overrides everything. Failures with nothing completed give Failed; any
            // failure or partial step gives PartialSuccess; otherwise Completed, including a run
            // with no steps. Example: 3 completed and 1 failed gives PartialSuccess.
            bool cancelled = token.IsCancellationRequested || result.EngineResults.Any(r => r.Status == OperationStatus.Cancelled);
            if (cancelled)
                result.Status = OperationStatus.Cancelled;
            else if (result.OperationsFailed > 0 && result.OperationsCompleted == 0)
                result.Status = OperationStatus.Failed;
            else if (result.OperationsFailed > 0 || result.EngineResults.Any(r => r.Status == OperationStatus.PartialSuccess))
                result.Status = OperationStatus.PartialSuccess;
            else
                result.Status = OperationStatus.Completed;

            if (result.Status == OperationStatus.Failed)
                result.ErrorMessage = string.Join("; ", result.EngineResults.SelectMany(r => r.Errors));

            // The summary text always lists the operation counts. Dry runs add the total
            // reclaimable bytes and the name and bytes of each engine that estimated a positive
            // amount.
            result.SystemProfileSummary = $"{plan.Name}: {result.OperationsCompleted} completed, {result.OperationsSkipped} skipped, {result.OperationsFailed} failed.";
            if (plan.IsDryRun)
            {
                var estimates = result.EngineResults.Where(r => r.EstimatedSavings > 0).Select(r => $"{r.EngineName} {EngineResult.FormatBytes(r.EstimatedSavings)}").ToList();
                result.SystemProfileSummary += $" {EngineResult.FormatBytes(result.BytesCandidate)} could be reclaimed in all" +
                    (estimates.Count > 0 ? $": {string.Join(", ", estimates)}." : ".");
            }
        }

        /// <summary>
        /// Runs the junk, temp and log categories in order, scanning in a dry run and cleaning
        /// otherwise. Dry runs add bytes to the estimate; real runs add them to bytes and items
        /// deleted. The status depends only on the token.
        /// </summary>
        private static EngineResult RecoverStorage(bool isDryRun, ResourceGovernor governor, CancellationToken token)
        {
            var engineResult = new EngineResult { EngineName = "Storage Recovery" };
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var categories = new (string, Func<CancellationToken, Action<string, long>?, SystemDiskCleanerService.CategoryReport>, Func<CancellationToken, Action<string, long>?, SystemDiskCleanerService.CategoryReport>)[]
            {
                ("Junk", SystemDiskCleanerService.ScanJunkFiles, SystemDiskCleanerService.CleanJunkFiles),
                ("Temp", SystemDiskCleanerService.ScanTempFiles, SystemDiskCleanerService.CleanTempFiles),
                ("Log", SystemDiskCleanerService.ScanLogFiles, SystemDiskCleanerService.CleanLogFiles)
            };

            foreach (var (category, scan, clean) in categories)
            {
                // A false result from Throttle stops the remaining categories; totals from
                // categories already done are kept.
                if (!governor.Throttle(token)) break;
                var report = (isDryRun ? scan : clean)(token, null);
                engineResult.ItemsProcessed += report.FilesCount;
                if (isDryRun)
                {
                    engineResult.EstimatedSavings += report.Bytes;
                }
                else
                {
                    engineResult.BytesDeleted += report.Bytes;
                    engineResult.ItemsDeleted += report.FilesCount;
                }
                engineResult.Actions.Add($"[STORAGE_RECOVERY] {category} files: {report.FilesCount} {(isDryRun ? "found" : "deleted")}, {report.FormattedSize}");
            }

            engineResult.Status = token.IsCancellationRequested ? OperationStatus.Cancelled : OperationStatus.Completed;
            engineResult.Duration = stopwatch.Elapsed;
            return engineResult;
        }

        private EngineResult OptimizeMemory(HyperBoostPlan plan, ResourceGovernor governor, HyperBoostResult result, CancellationToken token,
            Action<string> log, Action<EngineProgressReport>? onProgress)
        {
            var analyzer = new MemoryPressureAnalyzer(governor, log);
            // The analyzer runs first in both modes. The actual RAM optimization happens only when
            // executing, when the analyzer was not cancelled and when a computer service was
            // supplied.
            var engineResult = plan.IsDryRun ? analyzer.Analyze(token, onProgress) : analyzer.Execute(token, onProgress);
            if (plan.IsDryRun || engineResult.Status == OperationStatus.Cancelled || _computerService == null)
            {
                return engineResult;
            }

            // Light trims only working sets; Balanced adds the modified and low-priority standby
            // lists; every other profile uses the full set of areas.
            var areas = plan.Profile switch
            {
                PerformanceProfile.Light => Areas.WorkingSet,
                PerformanceProfile.Balanced => Areas.WorkingSet | Areas.ModifiedPageList | Areas.StandbyListLowPriority,
                _ => Areas.CombinedPageList | Areas.ModifiedPageList | Areas.StandbyList | Areas.StandbyListLowPriority | Areas.SystemFileCache | Areas.WorkingSet
            };

            long availableBefore = GlobalHardwareMonitor.Instance.AvailableRamBytes;
            _computerService.Optimize(Reason.Manual, areas);
            long availableAfter = GlobalHardwareMonitor.Instance.AvailableRamBytes;

            // Freed RAM is the rise in available memory, clamped at zero and given in MiB.
            // Example: 4,000 MiB available before and 4,512 MiB after gives 512.
            result.RamFreedMb = Math.Max(0, availableAfter - availableBefore) / (1024.0 * 1024.0);
            engineResult.OptimizationActions++;
            engineResult.Actions.Add($"[PERFORMANCE] RAM optimized ({areas}): {result.RamFreedMb:F0} MB freed.");
            return engineResult;
        }

        /// <summary>
        /// Runs the browser, editor and developer cache optimizers in parallel. Optimizers that are
        /// not installed, or that meet a false Throttle result, are skipped. Dry runs add scan
        /// estimates; real runs add cleaned bytes and items and record each optimizer's errors.
        /// </summary>
        private static EngineResult OptimizeApplications(bool isDryRun, DriveMediaType systemDriveMedia, ResourceGovernor governor, HyperBoostResult result,
            CancellationToken token, Action<string> log)
        {
            var engineResult = new EngineResult { EngineName = "Application Cache Optimizer" };
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            var optimizers = new BaseApplicationOptimizer[]
            {
                new ChromeOptimizer(), new EdgeOptimizer(), new FirefoxOptimizer(),
                new VSCodeOptimizer(), new VisualStudioOptimizer(), new DeveloperCacheOptimizer()
            };
            // The degree of parallelism comes from the worker pool's recommendation for file
            // deletion on this media type at the current governor state.
            int concurrency = AdaptiveWorkerPool.GetRecommendedConcurrency(WorkerTaskType.FileDelete, systemDriveMedia, governor.CaptureSnapshot().State);
            int optimized = 0;

            Parallel.ForEach(optimizers, new ParallelOptions { MaxDegreeOfParallelism = concurrency }, optimizer =>
            {
                if (!governor.Throttle(token) || !optimizer.IsInstalled()) return;

                if (isDryRun)
                {
                    var scan = optimizer.Scan(token);
                    // The result object is shared by all parallel workers, so every update to it
                    // is made under one lock.
                    lock (engineResult)
                    {
                        engineResult.EstimatedSavings += scan.EligibleBytes;
                        engineResult.ItemsProcessed += scan.EligibleFilesCount;
                        engineResult.Actions.Add($"{scan.ApplicationName}: {scan.Summary}");
                    }
                    return;
                }

                var optimization = optimizer.Optimize(token, log);
                // An application counts as optimized only when it actually cleaned items.
                // Interlocked keeps the shared counter correct across workers.
                if (optimization.ItemsCleaned > 0) Interlocked.Increment(ref optimized);
                lock (engineResult)
                {
                    engineResult.BytesDeleted += optimization.BytesCleaned;
                    engineResult.ItemsDeleted += optimization.ItemsCleaned;
                    engineResult.ItemsProcessed += optimization.ItemsCleaned;
                    engineResult.Actions.Add(optimization.Details);
                    if (!optimization.Success) engineResult.Errors.Add($"{optimization.ApplicationName}: {optimization.ErrorMessage}");
                }
            });

            result.ApplicationsOptimized += optimized;
            // Only real runs can record errors, so dry runs end Completed unless cancelled.
            engineResult.Status = token.IsCancellationRequested ? OperationStatus.Cancelled
                : engineResult.Errors.Count > 0 ? OperationStatus.PartialSuccess
                : OperationStatus.Completed;
            engineResult.Duration = stopwatch.Elapsed;
            return engineResult;
        }

        /// <summary>
        /// Compacts each top-level application folder under Program Files and Program Files (x86)
        /// on the selected drives, passing them as an explicit list so drive-based discovery is not
        /// used. The result is renamed to tell it apart from the Compact Storage step.
        /// </summary>
        private static EngineResult CompactApplications(bool isDryRun, List<string> driveLetters, ResourceGovernor governor, HyperBoostResult result,
            CancellationToken token, Action<string> log, Action<EngineProgressReport>? onProgress)
        {
            var applicationFolders = new List<string>();
            foreach (var drive in driveLetters)
            {
                foreach (var programFiles in new[] { "Program Files", "Program Files (x86)" })
                {
                    // The drive is normalized to end in one backslash, so "D:" and "D:\" both give
                    // "D:\Program Files".
                    string root = Path.Combine(drive.TrimEnd('\\') + "\\", programFiles);
                    if (Directory.Exists(root)) applicationFolders.AddRange(Directory.GetDirectories(root));
                }
            }

            var engine = new CompactStorageEngine(governor, log, driveLetters, new DefaultProcessRunner(governor));
            var engineResult = isDryRun ? engine.Analyze(token, onProgress, applicationFolders) : engine.Execute(token, onProgress, applicationFolders);
            engineResult.EngineName = "Application Compaction";
            if (!isDryRun)
            {
                // Completed and partially successful directories count as compacted applications;
                // only real runs count them.
                result.ApplicationsCompacted += engineResult.DirectoryResults.Count(d => d.Status == OperationStatus.Completed || d.Status == OperationStatus.PartialSuccess);
            }
            return engineResult;
        }

        /// <summary>
        /// Runs compact.exe /compactos:query and records its output as an informational finding.
        /// Any exit code after a normal start counts as Completed, with the code kept in the
        /// finding's detail.
        /// </summary>
        private static EngineResult AssessCompactOs(ResourceGovernor governor, HyperBoostResult result, CancellationToken token)
        {
            var engineResult = new EngineResult { EngineName = "CompactOS Assessment" };
            var output = new List<string>();
            var options = new ProcessExecutionOptions
            {
                ExecutablePath = Path.Combine(Environment.SystemDirectory, "compact.exe"),
                CancellationToken = token,
                OnOutputLine = line => { if (!string.IsNullOrWhiteSpace(line)) lock (output) output.Add(line.Trim()); }
            };
            options.Arguments.Add("/compactos:query");

            var run = new DefaultProcessRunner(governor).Run(options);
            if (run.WasCancelled)
            {
                engineResult.Status = OperationStatus.Cancelled;
            }
            else if (!run.Started || run.WasTerminatedByHangGuard)
            {
                engineResult.Status = OperationStatus.Failed;
                engineResult.ErrorMessage = run.ErrorMessage ?? run.HangReason;
            }
            else
            {
                // All output lines are joined into one sentence. Only when the tool printed
                // nothing is the exit code used as the answer.
                string answer = output.Count > 0 ? string.Join(" ", output) : $"compact.exe exited with code {run.ExitCode}.";
                result.Findings.Add(new OptimizationFinding
                {
                    Engine = engineResult.EngineName,
                    Category = "CompactOS",
                    Description = answer,
                    TechnicalDetail = $"compact.exe /compactos:query exited with code {run.ExitCode}.",
                    Severity = FindingSeverity.Info
                });
                engineResult.Actions.Add(answer);
                engineResult.Status = OperationStatus.Completed;
            }
            return engineResult;
        }

        /// <summary>
        /// Analyzes the component store in a dry run, or starts its cleanup otherwise, using DISM.
        /// It first checks that Windows Update is in a state that allows servicing. Only the last
        /// non-blank output line is kept and used in both the success and failure messages.
        /// </summary>
        private static EngineResult CleanComponentStore(bool isDryRun, ResourceGovernor governor, CancellationToken token)
        {
            var engineResult = new EngineResult { EngineName = "Windows Maintenance" };
            // The step is skipped with a reason, and DISM is not started, while servicing is not
            // allowed.
            if (!WindowsUpdateState.IsSafeForServicing(out string skipReason))
            {
                engineResult.Status = OperationStatus.Skipped;
                engineResult.SkipReason = skipReason;
                return engineResult;
            }

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            string lastLine = string.Empty;
            var options = new ProcessExecutionOptions
            {
                ExecutablePath = Path.Combine(Environment.SystemDirectory, "dism.exe"),
                CancellationToken = token,
                OnOutputLine = line => { if (!string.IsNullOrWhiteSpace(line)) lastLine = line.Trim(); }
            };
            options.Arguments.Add("/Online");
            options.Arguments.Add("/Cleanup-Image");
            options.Arguments.Add(isDryRun ? "/AnalyzeComponentStore" : "/StartComponentCleanup");

            var run = new DefaultProcessRunner(governor).Run(options);
            engineResult.Duration = stopwatch.Elapsed;
            // Exit codes 0 and 3010 count as success; 3010 is the Windows code for success that
            // needs a restart. A failed start, hang guard or any other code fails the step, with
            // the error message taken from the first available source.
            if (run.WasCancelled)
            {
                engineResult.Status = OperationStatus.Cancelled;
            }
            else if (!run.Started || run.WasTerminatedByHangGuard || (run.ExitCode != 0 && run.ExitCode != 3010))
            {
                engineResult.Status = OperationStatus.Failed;
                engineResult.ErrorMessage = run.ErrorMessage ?? run.HangReason ?? $"DISM exited with code {run.ExitCode}: {lastLine}";
            }
            else
            {
                engineResult.Status = OperationStatus.Completed;
                // A maintenance action is counted only for a real cleanup, not for analysis.
                engineResult.MaintenanceActions = isDryRun ? 0 : 1;
                engineResult.Actions.Add($"[MAINTENANCE] Component store {(isDryRun ? "analysis" : "cleanup")}: {lastLine}");
            }
            return engineResult;
        }

        /// <summary>
        /// Flattens the run into a history record. Byte, file and operation totals come from
        /// Summarize, and the drive and percentage metrics come from the shared metrics object. RAM
        /// recovered is converted back from MiB to bytes, and applications affected adds optimized
        /// and compacted applications together.
        /// </summary>
        private static OptimizationHistoryRecord CreateHistoryRecord(HyperBoostPlan plan, HyperBoostResult result)
        {
            // When the run failed before any metrics existed, empty metrics are used so the record
            // can still be built.
            var metrics = result.AfterMetrics ?? result.BeforeMetrics ?? new BeforeAfterMetrics();
            return new OptimizationHistoryRecord
            {
                Timestamp = DateTime.UtcNow,
                Profile = plan.Profile.ToString(),
                Status = result.Status,
                Duration = result.TotalDuration,
                BytesDeleted = result.BytesDeleted,
                BytesCompacted = result.BytesCompacted,
                BytesSavedByCompression = result.BytesSavedByCompression,
                RamBytesRecovered = (long)(result.RamFreedMb * 1024 * 1024),
                FilesCleaned = result.FilesCleaned,
                FilesCompacted = result.FilesCompacted,
                ApplicationsAffected = result.ApplicationsOptimized + result.ApplicationsCompacted,
                OperationsCompleted = result.OperationsCompleted,
                OperationsSkipped = result.OperationsSkipped,
                OperationsFailed = result.OperationsFailed,
                TargetDrive = metrics.TargetDriveName,
                SelectedDrives = result.Drives.Select(d => d.DriveLetter).ToList(),
                RamPercentBefore = metrics.RamUsedPercentBefore,
                RamPercentAfter = metrics.RamUsedPercentAfter,
                CpuPercentBefore = metrics.CpuPercentBefore,
                CpuPercentAfter = metrics.CpuPercentAfter,
                StoragePercentBefore = metrics.DriveUsedPercentBefore,
                StoragePercentAfter = metrics.DriveUsedPercentAfter,
                StorageFreeBytesBefore = metrics.DriveFreeBytesBefore,
                StorageFreeBytesAfter = metrics.DriveFreeBytesAfter,
                ActionSummaries = result.EngineResults.Select(r => $"{r.EngineName}: {r.Summary}").ToList(),
                SkippedReasons = result.EngineResults.Where(r => r.Skipped).Select(r => $"{r.EngineName}: {r.SkipReason}").ToList(),
                ErrorSummaries = result.EngineResults.SelectMany(r => r.Errors.Select(e => $"{r.EngineName}: {e}")).ToList()
            };
        }
    }
}
