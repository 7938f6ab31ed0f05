/*
 * Data carriers that the engines fill in and hand back: per-process priority recommendations, the
 * largest memory users, a memory-pressure snapshot, the outcome of compacting one directory, and
 * progress updates for a running operation. The only computed member is VerifiedSavingsBytes,
 * which reports savings only when the allocated size measurably shrank. The list properties are
 * get-only and created with the object, so callers add items rather than replace the list.
 */
using System;
using System.Collections.Generic;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models
{
    public class ProcessRecommendation
    {
        public int Pid { get; set; }
        /// <summary>
        /// Stored with Pid so a caller can tell this process apart from a later one that reuses the
        /// same id.
        /// </summary>
        public DateTime ProcessStartTimeUtc { get; set; }
        public string ProcessName { get; set; }
        public string Publisher { get; set; }
        public string ExecutablePath { get; set; }
        public double CpuPercent { get; set; }
        public long WorkingSetBytes { get; set; }
        public long PrivateBytes { get; set; }
        public bool IsForeground { get; set; }
        public ProcessCategory Category { get; set; }
        public System.Diagnostics.ProcessPriorityClass CurrentPriority { get; set; }
        public System.Diagnostics.ProcessPriorityClass RecommendedPriority { get; set; }
        public string RecommendationReason { get; set; }
        /// <summary>
        /// Set by whoever builds the recommendation; nothing in this class derives it.
        /// </summary>
        public bool CanSafelyAdjust { get; set; }
    }

    public class TopMemoryConsumer
    {
        public string Application { get; set; }
        public int Pid { get; set; }
        public long WorkingSetBytes { get; set; }
        public long PrivateBytes { get; set; }
        public double CpuPercent { get; set; }
        public bool IsForeground { get; set; }
        public string Recommendation { get; set; }
    }

    public class MemoryPressureReport
    {
        public long TotalRamBytes { get; set; }
        public long AvailableRamBytes { get; set; }
        public long CommittedBytes { get; set; }
        public long CommitLimitBytes { get; set; }
        /// <summary>
        /// Stays Unknown until a caller classifies the snapshot.
        /// </summary>
        public MemoryPressureLevel PressureLevel { get; set; } = MemoryPressureLevel.Unknown;
        public double MemoryLoadPercent { get; set; }
        /// <summary>
        /// Never null; created with the report and only filled by adding items.
        /// </summary>
        public List<TopMemoryConsumer> TopConsumers { get; } = new();
        public string DiagnosticSummary { get; set; }
        public bool InterventionRequired { get; set; }
    }

    public class DirectoryCompactionResult
    {
        public string TargetDirectory { get; set; }
        /// <summary>
        /// A new result starts as Completed with ExitCode 0, so failures must be set explicitly.
        /// </summary>
        public OperationStatus Status { get; set; } = OperationStatus.Completed;
        public int ExitCode { get; set; }
        public bool ProcessStarted { get; set; }
        public bool ProcessExitedNormally { get; set; }
        public bool WasCancelled { get; set; }
        public bool IsMeasurementAvailable { get; set; } = true;
        /// <summary>
        /// Both default to true; producers clear them when a measurement or scan could not finish.
        /// </summary>
        public bool IsScanComplete { get; set; } = true;
        public bool HangGuardTriggered { get; set; }
        public string HangReason { get; set; }
        public int FilesDiscovered { get; set; }
        public int FilesEligible { get; set; }
        public int FilesProcessed { get; set; }
        public int FilesSkipped { get; set; }
        public int FilesFailed { get; set; }
        public long LogicalBytesBefore { get; set; }
        public long AllocatedBytesBefore { get; set; }
        public long AllocatedBytesAfter { get; set; }
        /// <summary>
        /// Never negative: before 1000 and after 400 gives 600; after 1200 gives 0; with
        /// IsMeasurementAvailable false it is 0 whatever the sizes are.
        /// </summary>
        public long VerifiedSavingsBytes => IsMeasurementAvailable && AllocatedBytesBefore > AllocatedBytesAfter 
            ? AllocatedBytesBefore - AllocatedBytesAfter 
            : 0;
        public int ProcessId { get; set; }
        public TimeSpan Duration { get; set; }
        /// <summary>
        /// Get-only lists that start empty, so callers can append without a null check.
        /// </summary>
        public List<string> Warnings { get; } = new();
        public List<string> Errors { get; } = new();
    }

    public class EngineProgressReport
    {
        /// <summary>
        /// Each new report gets its own id unless the caller assigns one to tie several updates to
        /// one operation.
        /// </summary>
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public string EngineName { get; set; }
        public OperationStatus Status { get; set; } = OperationStatus.Running;
        public string CurrentTask { get; set; }
        public string Stage { get; set; }
        public int ItemsProcessed { get; set; }
        public int TotalItems { get; set; }
        public long BytesProcessed { get; set; }
        public long TotalBytes { get; set; }
        public double CurrentRateBytesPerSec { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Null means no estimate exists yet; EtaState sits alongside it to describe the estimate.
        /// </summary>
        public TimeSpan? EstimatedRemaining { get; set; }
        public EtaState EtaState { get; set; }
        public double SystemCpuPercent { get; set; }
        public double DiskPercent { get; set; }
        /// <summary>
        /// Set when the total is unknown and a progress fraction would mean nothing.
        /// </summary>
        public bool IsIndeterminate { get; set; }
    }
}
