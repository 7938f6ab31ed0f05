/*
 * Compresses chosen directories in place with the Windows compact.exe tool, or in a dry run only
 * queries their compression state, and reports results per directory and in total. All four public
 * Analyze and Execute entry points lead into ProcessCompaction. It takes an explicit directory
 * list or finds one with GetEligibleDirectories, then calls CompactDirectory for each entry.
 * CompactDirectory validates and scans the tree, sums logical and on-disk sizes, opens a journal
 * entry and runs compact.exe through the injected IProcessRunner, turning its output into progress
 * reports. When executing, it measures allocation again afterwards to judge the real savings. The
 * ETA estimator is instance state that is reset for each directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.HyperBoost.Engines
{
    /// <summary>
    /// Storage Compaction Engine using native Windows compact.exe with XPRESS8K compression.
    /// Streams compact.exe output through regex-based progress extraction and measures
    /// on-disk allocation before and after compaction to verify real savings.
    /// </summary>
    public sealed class CompactStorageEngine : IHyperBoostEngine
    {
        /// <summary>
        /// Throttled between directories. It is also handed to the default process runner when the
        /// caller supplies no runner.
        /// </summary>
        private readonly ResourceGovernor _governor;
        private readonly Action<string>? _log;
        /// <summary>
        /// A private copy of the caller's drive list. Null or empty means GetEligibleDirectories
        /// falls back to the discovered fixed NTFS drives.
        /// </summary>
        private readonly List<string>? _targetDrives;
        /// <summary>
        /// Launches compact.exe for CompactDirectory. The caller can supply it; otherwise it is a
        /// DefaultProcessRunner bound to the same governor.
        /// </summary>
        private readonly IProcessRunner _processRunner;

        public string EngineName => "Compact Storage Engine";

        /// <summary>
        /// Overload for callers that have a runner but no drive list. It forwards null, so
        /// discovery covers every eligible fixed NTFS drive.
        /// </summary>
        public CompactStorageEngine(ResourceGovernor governor, Action<string>? log, IProcessRunner processRunner)
            : this(governor, log, null, processRunner)
        {
        }

        /// <summary>
        /// One estimator per engine instance, reset at the start of every CompactDirectory call.
        /// Estimates therefore describe only the directory in progress, and calls that overlap on
        /// the same instance would share it.
        /// </summary>
        private readonly EtaEstimator _etaEstimator = new EtaEstimator();

        public CompactStorageEngine(ResourceGovernor governor, Action<string>? log, IEnumerable<string>? targetDrives = null, IProcessRunner? processRunner = null)
        {
            _governor = governor;
            _log = log;
            // The sequence is copied, so later changes to the caller's collection do not change
            // which drives are searched.
            _targetDrives = targetDrives != null ? new List<string>(targetDrives) : null;
            // Passing the governor to the fallback runner keeps the process runs under the same
            // pause and throttle control as the rest of the engine.
            _processRunner = processRunner ?? new DefaultProcessRunner(governor);
        }

        public EngineResult Analyze(CancellationToken token, Action<EngineProgressReport>? onProgress = null)
        {
            return ProcessCompaction(isDryRun: true, token, onProgress, null);
        }

        /// <summary>
        /// Dry run over a caller-supplied directory list that skips drive-based discovery.
        /// CompactApplications uses this with Program Files subfolders.
        /// </summary>
        public EngineResult Analyze(CancellationToken token, Action<EngineProgressReport>? onProgress, IEnumerable<string> explicitDirectories)
        {
            return ProcessCompaction(isDryRun: true, token, onProgress, explicitDirectories);
        }

        public EngineResult Execute(CancellationToken token, Action<EngineProgressReport>? onProgress = null)
        {
            return ProcessCompaction(isDryRun: false, token, onProgress, null);
        }

        public EngineResult Execute(CancellationToken token, Action<EngineProgressReport>? onProgress, IEnumerable<string> explicitDirectories)
        {
            return ProcessCompaction(isDryRun: false, token, onProgress, explicitDirectories);
        }

        /// <summary>
        /// Runs CompactDirectory on each directory in order. It sums file counts, logical bytes
        /// and, only when executing, verified savings, and turns the per-directory statuses into
        /// one overall status. A non-null explicit list is used as given, even when empty; only
        /// null triggers discovery.
        /// </summary>
        private EngineResult ProcessCompaction(bool isDryRun, CancellationToken token, Action<EngineProgressReport>? onProgress, IEnumerable<string>? explicitDirectories = null)
        {
            var result = new EngineResult
            {
                EngineName = EngineName,
                Status = OperationStatus.Running
            };

            // One timer covers the whole run. It is also passed to each directory, so every
            // progress report shows the overall elapsed time rather than time per directory.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            List<string> directories = explicitDirectories != null ? new List<string>(explicitDirectories) : GetEligibleDirectories();

            // An empty list ends the run as Skipped before any journal entry is written or any
            // process is started.
            if (directories.Count == 0)
            {
                result.Status = OperationStatus.Skipped;
                result.Actions.Add("No candidates requiring compaction detected.");
                result.Duration = sw.Elapsed;
                return result;
            }

            long totalBytesProcessed = 0;
            long totalVerifiedSavings = 0;
            int filesCompacted = 0;
            int filesSkipped = 0;
            int filesFailed = 0;

            int successDirectories = 0;
            int partialDirectories = 0;
            int failedDirectories = 0;
            int skippedDirectories = 0;
            bool anyMeasurementUnavailable = false;

            foreach (var dir in directories)
            {
                // Cancellation is checked before each directory starts. Breaking here keeps the
                // totals of directories already done, which are still written to the result below.
                if (token.IsCancellationRequested)
                {
                    result.Status = OperationStatus.Cancelled;
                    break;
                }

                _log?.Invoke($"{(isDryRun ? "Assessing" : "Compacting")} storage directory: {Path.GetFileName(dir)}...");

                DirectoryCompactionResult dirResult = CompactDirectory(dir, isDryRun, token, onProgress, sw);
                result.DirectoryResults.Add(dirResult);

                // The logical size measured before compaction is what later becomes
                // BytesCompacted, not the change in on-disk allocation.
                totalBytesProcessed += dirResult.LogicalBytesBefore;
                filesCompacted += dirResult.FilesProcessed;
                filesSkipped += dirResult.FilesSkipped;
                filesFailed += dirResult.FilesFailed;
                if (!dirResult.IsMeasurementAvailable) anyMeasurementUnavailable = true;

                if (!isDryRun)
                {
                    totalVerifiedSavings += dirResult.VerifiedSavingsBytes;
                }

                // A cancelled directory has already added its counts above, but it ends the loop
                // before the throttle call and is not counted in any status tally.
                if (dirResult.Status == OperationStatus.Cancelled)
                {
                    result.Status = OperationStatus.Cancelled;
                    break;
                }
                else if (dirResult.Status == OperationStatus.Completed)
                {
                    successDirectories++;
                }
                else if (dirResult.Status == OperationStatus.PartialSuccess)
                {
                    partialDirectories++;
                }
                else if (dirResult.Status == OperationStatus.Failed)
                {
                    failedDirectories++;
                }
                else if (dirResult.Status == OperationStatus.Skipped)
                {
                    skippedDirectories++;
                }

                // Pauses or slows the batch between directories. Its return value is not used
                // here, so a cancellation that arrives during the wait is caught by the token test
                // at the top of the next iteration.
                _governor.Throttle(token);
            }

            // Directories already compacted count, even when the run is cancelled afterwards.
            result.BytesCompacted = isDryRun ? 0 : totalBytesProcessed;
            // ItemsProcessed keeps the file count in dry runs, while FilesCompacted,
            // BytesCompacted and BytesSaved are forced to zero, so an assessment never reports
            // changes.
            result.ItemsProcessed = filesCompacted;
            result.FilesCompacted = isDryRun ? 0 : filesCompacted;
            result.FilesSkipped = filesSkipped;
            result.FilesFailed = filesFailed;
            // A single directory without a full measurement marks the whole result as unmeasured.
            result.IsMeasurementAvailable = !anyMeasurementUnavailable;
            result.BytesSaved = isDryRun ? 0 : totalVerifiedSavings;

            // The token is tested again so that a cancellation after the last directory still
            // overrides every other status.
            if (token.IsCancellationRequested || result.Status == OperationStatus.Cancelled)
            {
                result.Status = OperationStatus.Cancelled;
            }
            else
            {
                // Worked cases: 2 failed with none succeeded or partial gives Failed; 1 completed
                // plus 1 failed gives PartialSuccess; none completed with 3 skipped gives Skipped;
                // 2 completed gives Completed. The second Skipped branch covers directories that
                // all ended in a status none of the four counters track.
                if (failedDirectories > 0 && successDirectories == 0 && partialDirectories == 0)
                {
                    result.Status = OperationStatus.Failed;
                }
                else if (failedDirectories > 0 || partialDirectories > 0)
                {
                    result.Status = OperationStatus.PartialSuccess;
                }
                else if (successDirectories == 0 && skippedDirectories > 0)
                {
                    result.Status = OperationStatus.Skipped;
                }
                else if (successDirectories == 0 && partialDirectories == 0 && failedDirectories == 0)
                {
                    result.Status = OperationStatus.Skipped;
                }
                else
                {
                    result.Status = OperationStatus.Completed;
                }

                if (isDryRun)
                {
                    // Dry runs report no estimate. The saved bytes parsed from compact.exe output
                    // are used only by CompactDirectory's exit-code check and are not carried into
                    // this total.
                    result.EstimatedSavings = 0;
                    result.Actions.Add($"Storage Compaction Assessment: {filesCompacted} files evaluated across {directories.Count} directories ({FormatBytes(totalBytesProcessed)} scanned). (Dry-run mode: no changes applied).");
                }
                else
                {
                    if (totalVerifiedSavings > 0)
                    {
                        result.Actions.Add($"Storage Compaction: Processed {FormatBytes(totalBytesProcessed)}, verified {FormatBytes(totalVerifiedSavings)} space saved on disk ({filesCompacted} files).");
                    }
                    else
                    {
                        // Reached when execution measured no positive savings. This includes runs
                        // where verification failed and the after size was set equal to the before
                        // size.
                        result.Actions.Add($"Storage Compaction: {filesCompacted} files evaluated. No additional disk space reclaimed ({totalVerifiedSavings} bytes saved).");
                    }
                }
            }

            result.Duration = sw.Elapsed;
            return result;
        }

        /// <summary>
        /// Processes one directory through fixed gates: existence, safety validation, recursive
        /// scan (a cancelled, failed, incomplete or empty scan stops early), size measurement,
        /// journal start, compact.exe lookup, safety revalidation, process run, post-run
        /// measurement and exit-code mapping. Every early exit sets Duration before returning.
        /// Exits after RecordStart also call RecordComplete, so no journal entry is left open.
        /// </summary>
        public DirectoryCompactionResult CompactDirectory(string directoryPath, bool isDryRun, CancellationToken token, Action<EngineProgressReport>? onProgress, System.Diagnostics.Stopwatch overallSw)
        {
            var dirResult = new DirectoryCompactionResult
            {
                TargetDirectory = directoryPath,
                Status = OperationStatus.Running
            };

            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Clears throughput history from the previous directory, so rate and ETA start fresh
            // for this tree.
            _etaEstimator.Reset();

            if (!Directory.Exists(directoryPath))
            {
                dirResult.Status = OperationStatus.Skipped;
                dirResult.Warnings.Add($"Directory does not exist: '{directoryPath}'.");
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            // First safety gate, applied before any scan work is spent on the directory.
            var safety = SafetyEngine.ValidateCompactionTarget(directoryPath);
            if (!safety.IsAllowed)
            {
                dirResult.Status = OperationStatus.Skipped;
                dirResult.Warnings.Add($"SafetyEngine denied compaction: {safety.Reason}");
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            var scan = SafetyEngine.ScanDirectorySafely(directoryPath, "*", recursive: true, token: token);
            dirResult.IsScanComplete = scan.IsComplete;
            dirResult.FilesDiscovered = scan.DiscoveredFiles.Count;
            // Every discovered file counts as eligible; no filtering by file is done here.
            dirResult.FilesEligible = scan.DiscoveredFiles.Count;

            if (token.IsCancellationRequested || scan.IsCancelled)
            {
                dirResult.Status = OperationStatus.Cancelled;
                dirResult.WasCancelled = true;
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            if (scan.Status == OperationStatus.Failed)
            {
                dirResult.Status = OperationStatus.Failed;
                dirResult.Errors.Add($"Directory scan failed on '{directoryPath}'.");
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            // compact.exe with /s works on the whole tree, including parts the scan could not
            // reach. Any incomplete scan therefore refuses the directory instead of compressing
            // subtrees that were never validated.
            if (!scan.IsComplete)
            {
                dirResult.Status = OperationStatus.Skipped;
                string skipMsg = $"Compaction blocked: directory scan of '{directoryPath}' was incomplete " +
                                 $"({scan.InaccessibleDirectories.Count} inaccessible directories, " +
                                 $"{scan.SkippedReparsePoints.Count} skipped reparse points, " +
                                 $"{scan.FailedEntries.Count} failed entries). " +
                                 "Recursive native compaction aborted to protect unvalidated tree.";
                dirResult.Warnings.Add(skipMsg);
                _log?.Invoke($"[Safety] {skipMsg}");
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            if (scan.DiscoveredFiles.Count == 0)
            {
                dirResult.Status = OperationStatus.Skipped;
                dirResult.Warnings.Add($"No eligible files discovered in '{directoryPath}'.");
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            // Calculate initial logical and allocated sizes
            long totalLogicalBytes = 0;
            long totalAllocatedBefore = 0;
            bool anyMeasurementAvailable = true;

            // Files that vanished since the scan are skipped without affecting availability. A
            // negative on-disk size or an exception marks the measurement unavailable, but summing
            // continues. Example: files of 10, 20 and 30 KB with one unreadable allocation give 60
            // KB logical, the allocation of only two files, and the flag false.
            foreach (var f in scan.DiscoveredFiles)
            {
                if (token.IsCancellationRequested)
                {
                    dirResult.Status = OperationStatus.Cancelled;
                    dirResult.WasCancelled = true;
                    dirResult.Duration = sw.Elapsed;
                    return dirResult;
                }

                try
                {
                    var fileInfo = new FileInfo(f);
                    if (!fileInfo.Exists) continue;
                    totalLogicalBytes += fileInfo.Length;

                    long fileAllocated = NativeMethods.GetActualFileSizeOnDisk(f);
                    if (fileAllocated >= 0)
                    {
                        totalAllocatedBefore += fileAllocated;
                    }
                    else
                    {
                        anyMeasurementAvailable = false;
                    }
                }
                catch
                {
                    anyMeasurementAvailable = false;
                }
            }

            dirResult.LogicalBytesBefore = totalLogicalBytes;
            dirResult.AllocatedBytesBefore = totalAllocatedBefore;
            dirResult.IsMeasurementAvailable = anyMeasurementAvailable;

            // The entry records the on-disk total as its before size. IsComplete is always true
            // here, because incomplete scans returned earlier.
            var journalEntry = new OperationJournalEntry
            {
                Engine = EngineName,
                Target = directoryPath,
                Action = isDryRun ? "AnalyzeCompression" : "CompactStorage",
                BeforeSize = totalAllocatedBefore,
                IsMeasurementVerified = anyMeasurementAvailable,
                IsComplete = scan.IsComplete,
                Status = OperationStatus.Running
            };
            OperationJournal.Instance.RecordStart(journalEntry);

            // The path is built from the Windows folder, so the tool is never searched for on
            // PATH. A missing executable fails the directory and closes the journal entry.
            string compactExePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "compact.exe");
            if (!File.Exists(compactExePath))
            {
                dirResult.Status = OperationStatus.Failed;
                dirResult.Errors.Add("compact.exe executable was not found in System32.");
                journalEntry.Status = OperationStatus.Failed;
                journalEntry.Error = "compact.exe executable was not found in System32.";
                OperationJournal.Instance.RecordComplete(journalEntry);
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            // Track output progress via stdout regex
            long origBytes = totalLogicalBytes;
            long parsedSavedBytes = 0;
            int filesProcessed = 0;

            var options = new ProcessExecutionOptions
            {
                ExecutablePath = compactExePath,
                CancellationToken = token,
                OnOutputLine = (line) =>
                {
                    ParseCompactProgress(line, ref origBytes, ref parsedSavedBytes, ref filesProcessed);
                    // Byte progress is estimated from the share of files counted, because
                    // compact.exe reports files, not bytes. Example: 25 of 100 files in a 400 MB
                    // tree gives 100 MB. Until the first file is counted, the estimate is 0 and
                    // the report is marked indeterminate.
                    long bytesProcessedEst = filesProcessed > 0 && scan.DiscoveredFiles.Count > 0 ?
                        (long)(((double)filesProcessed / scan.DiscoveredFiles.Count) * totalLogicalBytes) : 0;

                    _etaEstimator.ReportProgress(bytesProcessedEst);
                    var (etaRemaining, etaState) = _etaEstimator.GetEta(bytesProcessedEst, totalLogicalBytes);

                    onProgress?.Invoke(new EngineProgressReport
                    {
                        EngineName = EngineName,
                        CurrentTask = $"Compacting {Path.GetFileName(directoryPath)}",
                        Stage = isDryRun ? "Compaction Analysis" : "Compact Storage",
                        ItemsProcessed = filesProcessed,
                        TotalItems = scan.DiscoveredFiles.Count,
                        BytesProcessed = bytesProcessedEst,
                        TotalBytes = totalLogicalBytes,
                        CurrentRateBytesPerSec = _etaEstimator.GetCurrentThroughputBytesPerSec(),
                        Elapsed = overallSw.Elapsed,
                        EstimatedRemaining = etaRemaining,
                        EtaState = etaState,
                        IsIndeterminate = (filesProcessed == 0 && scan.DiscoveredFiles.Count > 0),
                        Status = OperationStatus.Running
                    });
                },
                OnErrorLine = (line) =>
                {
                    // Lines compact.exe writes to stderr become directory errors. At the end they
                    // are joined into the journal's error text.
                    dirResult.Errors.Add(line);
                }
            };

            // Without /c, compact.exe only displays the directory's compression state, so nothing
            // is changed. Execution passes the path with a trailing wildcard so the files inside
            // the directory are the targets.
            if (isDryRun)
            {
                options.Arguments.Add("/s"); // Recursive stats mode
                options.Arguments.Add("/q"); // Quiet
                options.Arguments.Add(directoryPath);
            }
            else
            {
                options.Arguments.Add("/c"); // Compress
                options.Arguments.Add("/s"); // Recursive
                options.Arguments.Add("/a"); // Include hidden and system files
                options.Arguments.Add("/i"); // Ignore errors
                options.Arguments.Add("/q"); // Quiet
                options.Arguments.Add("/exe:XPRESS8K"); // Native XPRESS8K compression
                options.Arguments.Add(Path.Combine(directoryPath, "*"));
            }
            // Safety is checked again right before launch. A target that becomes disallowed during
            // the scan and measurement is then not handed to compact.exe.
            var preSafety = SafetyEngine.ValidateCompactionTarget(directoryPath);
            if (!preSafety.IsAllowed)
            {
                dirResult.Status = OperationStatus.Skipped;
                dirResult.Warnings.Add($"Pre-execution safety revalidation denied target: {preSafety.Reason}");
                journalEntry.Status = OperationStatus.Skipped;
                journalEntry.Error = $"Pre-execution safety revalidation denied target: {preSafety.Reason}";
                OperationJournal.Instance.RecordComplete(journalEntry);
                dirResult.Duration = sw.Elapsed;
                return dirResult;
            }

            // Returns only after the process has exited, been cancelled or been stopped by the
            // hang guard. The output callbacks above fire during this call.
            var processRes = _processRunner.Run(options);

            dirResult.ProcessStarted = processRes.Started;
            dirResult.ProcessExitedNormally = processRes.ExitedNormally;
            dirResult.ExitCode = processRes.ExitCode;
            dirResult.ProcessId = processRes.ProcessId;
            dirResult.WasCancelled = processRes.WasCancelled;
            dirResult.HangGuardTriggered = processRes.WasTerminatedByHangGuard;
            dirResult.HangReason = processRes.HangReason;
            dirResult.Duration = sw.Elapsed;

            journalEntry.ProcessId = processRes.ProcessId;
            journalEntry.ProcessStartTime = processRes.StartTime;
            journalEntry.Duration = dirResult.Duration;
            journalEntry.ExitCode = processRes.ExitCode;

            // Cancellation is tested first, then a failed start, then the hang guard, so a
            // cancelled run is never reported as a failure.
            if (processRes.WasCancelled || token.IsCancellationRequested)
            {
                dirResult.Status = OperationStatus.Cancelled;
                journalEntry.Status = OperationStatus.Cancelled;
                OperationJournal.Instance.RecordComplete(journalEntry);
                return dirResult;
            }

            if (!processRes.Started)
            {
                dirResult.Status = OperationStatus.Failed;
                dirResult.Errors.Add(processRes.ErrorMessage ?? "Failed to start compact.exe.");
                journalEntry.Status = OperationStatus.Failed;
                journalEntry.Error = processRes.ErrorMessage;
                OperationJournal.Instance.RecordComplete(journalEntry);
                return dirResult;
            }

            if (processRes.WasTerminatedByHangGuard)
            {
                dirResult.Status = OperationStatus.Failed;
                dirResult.Errors.Add(processRes.HangReason ?? "Process terminated by hang guard.");
                journalEntry.Status = OperationStatus.Failed;
                journalEntry.Error = processRes.HangReason;
                OperationJournal.Instance.RecordComplete(journalEntry);
                return dirResult;
            }

            // The file count comes only from parsed output. When no line matched, the count stays
            // 0 and a warning records that per-file outcomes are unknown.
            dirResult.FilesProcessed = filesProcessed;
            if (filesProcessed == 0 && scan.DiscoveredFiles.Count > 0)
            {
                dirResult.Warnings.Add("File-level outcome unconfirmed from process output stream. Discovered count preserved without fabrication.");
            }

            // Attempt post-run verified allocation measurement on discovered individual files
            long allocatedAfter = 0;
            bool verificationSuccess = true;

            // Re-measurement runs only when executing, when every file had a before size and when
            // that total is positive. A partial before total could not be compared with an after
            // total.
            if (!isDryRun && anyMeasurementAvailable && totalAllocatedBefore > 0)
            {
                try
                {
                    foreach (var f in scan.DiscoveredFiles)
                    {
                        // A sum cut short by cancellation is not a verified measurement.
                        if (token.IsCancellationRequested) { verificationSuccess = false; break; }
                        try
                        {
                            long fileAllocated = NativeMethods.GetActualFileSizeOnDisk(f);
                            if (fileAllocated >= 0)
                            {
                                allocatedAfter += fileAllocated;
                            }
                            else
                            {
                                verificationSuccess = false;
                            }
                        }
                        catch
                        {
                            verificationSuccess = false;
                        }
                    }
                }
                catch
                {
                    verificationSuccess = false;
                }
            }

            // Without a verified, nonzero after total, AllocatedBytesAfter is set to the before
            // total, so the sizes show no change. Dry runs also take this branch and keep the
            // availability flag from the first measurement.
            if (!isDryRun && verificationSuccess && allocatedAfter > 0)
            {
                dirResult.AllocatedBytesAfter = allocatedAfter;
                dirResult.IsMeasurementAvailable = anyMeasurementAvailable;
            }
            else
            {
                dirResult.AllocatedBytesAfter = totalAllocatedBefore;
                if (!isDryRun && !verificationSuccess)
                {
                    dirResult.IsMeasurementAvailable = false;
                    dirResult.Warnings.Add("Post-compaction allocation could not be verified on disk; savings marked unverified.");
                }
            }

            // Exit 0 gives Completed. Exit 1 gives PartialSuccess when either the measured savings
            // or the saved bytes parsed from the summary line are positive, otherwise Failed. Any
            // other code gives Failed. In the non-success cases, files not counted from the output
            // are reported: 100 discovered and 70 counted gives 30.
            if (processRes.ExitCode == 0)
            {
                dirResult.Status = OperationStatus.Completed;
            }
            else if (processRes.ExitCode == 1)
            {
                if (dirResult.VerifiedSavingsBytes > 0 || parsedSavedBytes > 0)
                {
                    dirResult.Status = OperationStatus.PartialSuccess;
                    dirResult.Warnings.Add("compact.exe exited with code 1 (partial success: some files were locked or skipped).");
                    dirResult.FilesSkipped = Math.Max(0, scan.DiscoveredFiles.Count - filesProcessed);
                }
                else
                {
                    dirResult.Status = OperationStatus.Failed;
                    dirResult.Errors.Add("compact.exe exited with code 1 and no files could be compressed.");
                    dirResult.FilesFailed = Math.Max(0, scan.DiscoveredFiles.Count - filesProcessed);
                }
            }
            else
            {
                dirResult.Status = OperationStatus.Failed;
                dirResult.Errors.Add($"compact.exe exited with non-zero code {processRes.ExitCode}.");
                dirResult.FilesFailed = Math.Max(0, scan.DiscoveredFiles.Count - filesProcessed);
            }

            // Closes the journal entry with the final status, after size, logical bytes and
            // savings. Collected stderr and error lines are joined with semicolons.
            journalEntry.Status = dirResult.Status;
            journalEntry.AfterSize = dirResult.AllocatedBytesAfter;
            journalEntry.BytesProcessed = totalLogicalBytes;
            journalEntry.BytesChanged = dirResult.VerifiedSavingsBytes;
            journalEntry.IsMeasurementVerified = dirResult.IsMeasurementAvailable;
            if (dirResult.Errors.Count > 0)
            {
                journalEntry.Error = string.Join("; ", dirResult.Errors);
            }
            OperationJournal.Instance.RecordComplete(journalEntry);

            return dirResult;
        }

        /// <summary>
        /// Example: the line "12 files within 3 directories were compressed. 1,000,000 total bytes
        /// of data are stored in 400,000" gives origBytes 1000000, savedBytes 600000 and files 12,
        /// after the commas are stripped. Savings are clamped at 0 when stored is larger than
        /// original. Any exception is swallowed, so one bad line cannot abort the process run.
        /// </summary>
        private void ParseCompactProgress(string line, ref long origBytes, ref long savedBytes, ref int files)
        {
            try
            {
                var m = CompactStatsRegex.Match(line);
                if (m.Success &&
                    long.TryParse(m.Groups[3].Value.Replace(",", ""), out long parsedOrig) &&
                    long.TryParse(m.Groups[4].Value.Replace(",", ""), out long parsedStored))
                {
                    origBytes = parsedOrig;
                    savedBytes = Math.Max(0, parsedOrig - parsedStored);

                    if (int.TryParse(m.Groups[1].Value, out int parsedFiles))
                    {
                        files = parsedFiles;
                    }
                    // The summary line sets the file count directly instead of adding to it, so
                    // files already counted from per-file lines are not counted twice.
                    return;
                }

                // Any other line that looks like a per-file result increases the count by one.
                // Matching lines are those of the "digits : digits =" form or lines ending in
                // [OK].
                if (FileLineRegex.IsMatch(line) || line.EndsWith("[OK]", StringComparison.OrdinalIgnoreCase))
                {
                    files++;
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Builds candidate directories for every target drive: UWP package LocalCache folders on
        /// the drive that holds LocalAppData, the shared Package Cache on the drive that holds
        /// ProgramData, and a SteamLibrary download folder on any drive. Each must pass
        /// SafetyEngine.Validate, and enumeration errors are swallowed so one unreadable place does
        /// not stop discovery.
        /// </summary>
        private List<string> GetEligibleDirectories()
        {
            var dirs = new List<string>();

            // Use discovered eligible fixed NTFS drives when no target drives were given
            List<string> targetDrivesList;
            if (_targetDrives != null && _targetDrives.Count > 0)
            {
                targetDrivesList = _targetDrives;
            }
            else
            {
                var fixedDrives = DiskPressureMonitor.GetEligibleFixedNtfsDrives();
                targetDrivesList = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Select(fixedDrives, d => d.DriveLetter));
            }

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

            // Roots are normalized to the form "C:" (trailing backslash removed, upper case) so
            // they compare with drive letters given as "c:\" or "C:".
            string systemDriveRoot = Path.GetPathRoot(localAppData)?.TrimEnd('\\').ToUpperInvariant() ?? "C:";
            string commonDriveRoot = Path.GetPathRoot(commonAppData)?.TrimEnd('\\').ToUpperInvariant() ?? "C:";

            foreach (var drive in targetDrivesList)
            {
                string driveRoot = drive.TrimEnd('\\').ToUpperInvariant();

                // 1. Check UWP Packages caches on the drive if it matches system drive root
                if (string.Equals(systemDriveRoot, driveRoot, StringComparison.OrdinalIgnoreCase))
                {
                    string packagesRoot = Path.Combine(localAppData, "Packages");
                    if (Directory.Exists(packagesRoot))
                    {
                        try
                        {
                            // Only the LocalCache folder inside each package is a candidate, never
                            // the package folder itself.
                            foreach (var pkgDir in Directory.EnumerateDirectories(packagesRoot))
                            {
                                string cacheDir = Path.Combine(pkgDir, "LocalCache");
                                if (Directory.Exists(cacheDir))
                                {
                                    var safety = SafetyEngine.Validate(cacheDir, SafetyOperationType.CompactDirectory);
                                    if (safety.IsAllowed)
                                    {
                                        dirs.Add(cacheDir);
                                    }
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }

                // 2. Check general application package caches on the drive if it matches common drive root
                if (string.Equals(commonDriveRoot, driveRoot, StringComparison.OrdinalIgnoreCase))
                {
                    string commonPackageCache = Path.Combine(commonAppData, "Package Cache");
                    if (Directory.Exists(commonPackageCache))
                    {
                        var safety = SafetyEngine.Validate(commonPackageCache, SafetyOperationType.CompactDirectory);
                        if (safety.IsAllowed)
                        {
                            dirs.Add(commonPackageCache);
                        }
                    }
                }

                // 3. Check download staging for Steam games on this drive
                try
                {
                    // driveRoot is like "D:", so the separator is appended first to form the
                    // rooted "D:\SteamLibrary\steamapps\downloading". Path.Combine with a bare
                    // "D:" would give a path relative to that drive's current directory.
                    string dynamicSteamDownloading = Path.Combine(driveRoot + Path.DirectorySeparatorChar, "SteamLibrary", "steamapps", "downloading");
                    if (Directory.Exists(dynamicSteamDownloading))
                    {
                        var safety = SafetyEngine.Validate(dynamicSteamDownloading, SafetyOperationType.CompactDirectory);
                        if (safety.IsAllowed)
                        {
                            dirs.Add(dynamicSteamDownloading);
                        }
                    }
                }
                catch
                {
                }
            }

            return dirs;
        }

        private static string FormatBytes(long bytes)
        {
            return EngineResult.FormatBytes(bytes);
        }

        /// <summary>
        /// Groups: 1 is files compressed, 2 is directories, 3 is total bytes and 4 is stored bytes.
        /// Groups 3 and 4 allow thousands separators, which ParseCompactProgress strips before
        /// parsing.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex CompactStatsRegex = new System.Text.RegularExpressions.Regex(
            @"(\d+)\s+files\s+within\s+(\d+)\s+directories\s+were\s+compressed\.\s*(\d[\d,]*)\s+total\s+bytes\s+of\s+data\s+are\s+stored\s+in\s+(\d[\d,]*)",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled);

        /// <summary>
        /// Matches per-file lines that start with two numbers separated by a colon and followed by
        /// an equals sign.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex FileLineRegex = new System.Text.RegularExpressions.Regex(
            @"^\s*(\d+)\s*:\s*(\d+)\s*=",
            System.Text.RegularExpressions.RegexOptions.Compiled);
    }
}
