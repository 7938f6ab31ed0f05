/*
 * Holds the outcome of an optimization run at two levels: one EngineResult per engine, and a
 * HyperBoostResult that aggregates a whole run and keeps its EngineResults in a list. Both classes
 * derive success from a status value and keep bytes deleted separate from bytes saved by
 * compaction. Several properties are aliases whose getters combine fields while their setters
 * write only one underlying field. Both build readable summary text, and byte counts are formatted
 * by the shared EngineResult.FormatBytes, so units look the same everywhere.
 */
using System;
using System.Collections.Generic;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost;

public class EngineResult
{
    public string EngineName { get; set; }
    public OperationStatus Status { get; set; } = OperationStatus.Completed;

    public bool IsMeasurementAvailable { get; set; } = true;
    /// <summary>
    /// Completed and PartialSuccess count as success; Skipped, Cancelled and Failed do not.
    /// </summary>
    public bool Success => Status == OperationStatus.Completed || Status == OperationStatus.PartialSuccess;
    public bool Skipped => Status == OperationStatus.Skipped;
    public string? SkipReason { get; set; }

    // Byte metrics (honest, separate deleted vs. compaction savings)
    public long BytesDeleted { get; set; }
    public long BytesCompacted { get; set; }
    public long BytesSaved { get; set; }
    public long EstimatedSavings { get; set; }
    public long LogicalBytesDiscovered { get; set; }
    public long LogicalBytesProcessed { get; set; }
    public long AllocatedBytesBefore { get; set; }
    public long AllocatedBytesAfter { get; set; }

    // Backwards compatibility alias
    public long BytesReclaimed { get => BytesDeleted + BytesSaved; set => BytesDeleted = value; }

    // Counts
    public int ItemsProcessed { get; set; }
    public int ItemsDeleted { get; set; }
    public int FilesCompacted { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }

    // Backwards compatibility aliases
    public int ItemsCleaned { get => ItemsDeleted > 0 ? ItemsDeleted : ItemsProcessed; set => ItemsDeleted = value; }
    public int MaintenanceActions { get; set; }
    public int OptimizationActions { get; set; }

    public List<DirectoryCompactionResult> DirectoryResults { get; } = new();

    public TimeSpan Duration { get; set; }
    public List<string> Actions { get; } = new();
    public List<string> Warnings { get; } = new();
    public List<string> Errors { get; } = new();

    // Backwards compatibility alias
    public string? ErrorMessage { get => Errors.Count > 0 ? string.Join("; ", Errors) : null; set { if (!string.IsNullOrEmpty(value)) Errors.Add(value); } }

    /// <summary>
    /// Skipped, Cancelled and Failed return early with their own text, and only other statuses list
    /// counters; the Failed text uses ErrorMessage, which joins Errors with "; ".
    /// </summary>
    public string Summary
    {
        get
        {
            if (Status == OperationStatus.Skipped) return $"Skipped: {SkipReason}";
            if (Status == OperationStatus.Cancelled) return "Cancelled by user";
            if (Status == OperationStatus.Failed) return $"✗ Failed: {ErrorMessage}";

            var parts = new List<string>();
            if (BytesDeleted > 0) parts.Add($"{FormatBytes(BytesDeleted)} cleaned");
            if (BytesSaved > 0) parts.Add($"{FormatBytes(BytesSaved)} saved by compaction");
            if (ItemsProcessed > 0) parts.Add($"{ItemsProcessed} items processed");
            if (MaintenanceActions > 0) parts.Add($"{MaintenanceActions} maintenance actions");

            // When every counter is zero, the summary states that the condition was verified
            // rather than leaving an empty list.
            if (parts.Count == 0)
            {
                parts.Add("Optimal condition verified");
            }

            // For example, BytesDeleted 5,242,880 and Duration 2.34 s give "✓ 5.0 MB cleaned in
            // 2.3s".
            return $"✓ {string.Join(", ", parts)} in {Duration.TotalSeconds:F1}s";
        }
    }

    /// <summary>
    /// Thresholds are powers of 1024, with GB to two decimals, MB to one and KB to none; for
    /// example, 1,572,864 gives "1.5 MB". Values under 1024, including negative ones, print raw
    /// with "B".
    /// </summary>
    public static string FormatBytes(long bytes)
    {
        if (bytes >= 1_073_741_824) return $"{bytes / 1_073_741_824.0:F2} GB";
        if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F1} MB";
        if (bytes >= 1024) return $"{bytes / 1024.0:F0} KB";
        return $"{bytes} B";
    }
}

public class HyperBoostResult
{
    public OperationStatus Status { get; set; } = OperationStatus.Completed;
    public bool Success => Status == OperationStatus.Completed || Status == OperationStatus.PartialSuccess;

    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    /// <summary>
    /// Computed at read time, so StartTime and EndTime must both be set before it is meaningful.
    /// </summary>
    public TimeSpan TotalDuration => EndTime - StartTime;

    // Deleted bytes and compaction savings are tracked separately
    public long BytesDeleted { get; set; }
    public long BytesCompacted { get; set; }
    public long BytesSavedByCompression { get; set; }
    public long BytesProcessed { get; set; }
    public long BytesCandidate { get; set; }
    /// <summary>
    /// BytesCompacted is not included; for example, 100 MB deleted plus 40 MB saved by compression
    /// reads as 140 MB.
    /// </summary>
    public long BytesReclaimed => BytesDeleted + BytesSavedByCompression;
    /// <summary>
    /// The setter writes only BytesDeleted, so a later read adds BytesSavedByCompression on top of
    /// the assigned value.
    /// </summary>
    public long TotalBytesReclaimed { get => BytesReclaimed; set => BytesDeleted = value; }

    public int ItemsDeleted { get; set; }
    public int ItemsProcessed { get; set; }
    public int FilesProcessed { get => ItemsProcessed; set => ItemsProcessed = value; }
    public int FilesDeleted { get => ItemsDeleted; set => ItemsDeleted = value; }
    public int FilesCleaned => ItemsDeleted;
    public int FilesCompacted { get; set; }
    public int FilesSkipped { get; set; }
    public int FilesFailed { get; set; }
    /// <summary>
    /// Same fallback as EngineResult.ItemsCleaned: deletions if any, otherwise items processed.
    /// </summary>
    public int TotalItemsCleaned { get => ItemsDeleted > 0 ? ItemsDeleted : ItemsProcessed; set => ItemsDeleted = value; }
    public int ApplicationsOptimized { get; set; }
    public int ApplicationsCompacted { get; set; }
    public int OperationsCompleted { get; set; }
    public int OperationsSkipped { get; set; }
    public int OperationsFailed { get; set; }
    public double RamFreedMb { get; set; }
    public string? SystemProfileSummary { get; set; }

    // Before/after metrics
    public BeforeAfterMetrics? BeforeMetrics { get; set; }
    public BeforeAfterMetrics? AfterMetrics { get; set; }

    public List<DriveTopologyInfo> Drives { get; } = new();
    public List<EngineResult> EngineResults { get; } = new();
    public List<OptimizationFinding> Findings { get; } = new();
    public List<string> VerificationNotes { get; } = new();
    public List<string> ActivityLogs { get; } = new();

    public long DriveFreeBytesBefore { get; set; }
    public long DriveFreeBytesAfter { get; set; }
    /// <summary>
    /// Negative when the drive ended the run with less free space than it started with.
    /// </summary>
    public long DriveFreeBytesDelta => DriveFreeBytesAfter - DriveFreeBytesBefore;

    public string? ErrorMessage { get; set; }

    public string FormattedCleaned => EngineResult.FormatBytes(BytesDeleted);
    public string FormattedCompacted => EngineResult.FormatBytes(BytesCompacted);
    public string FormattedSavedByCompaction => EngineResult.FormatBytes(BytesSavedByCompression);
    public string FormattedTotalReclaimed => EngineResult.FormatBytes(BytesReclaimed);

    public string SummaryText
    {
        get
        {
            if (Status == OperationStatus.Cancelled)
                return "HyperBoost cancelled by user.";
            if (Status == OperationStatus.Failed)
                return $"HyperBoost execution failed: {ErrorMessage}";

            // Any status other than Cancelled, Failed or PartialSuccess is labelled "Completed".
            var prefix = Status == OperationStatus.PartialSuccess ? "Partial Success" : "Completed";
            return $"HyperBoost {prefix}: Cleaned {FormattedCleaned}, Saved {FormattedSavedByCompaction} by compaction. " +
                   $"Total Recovered: {FormattedTotalReclaimed} in {TotalDuration.TotalSeconds:F1}s.";
        }
    }
}
