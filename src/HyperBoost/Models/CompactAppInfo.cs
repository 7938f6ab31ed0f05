/*
 * Plain data holders for optimisation measurements. BeforeAfterMetrics pairs snapshots of CPU,
 * RAM, drive space and disk activity taken before and after a run. Its only logic is a set of
 * derived drive properties that compute used space from total minus free and format byte counts
 * through EngineResult.FormatBytes. CompactAppInfo carries one application's compaction sizes,
 * progress, ETA and status.
 */
using System;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models
{
    public class BeforeAfterMetrics
    {
        public DateTime BeforeTime { get; set; }
        public DateTime AfterTime { get; set; }

        public double CpuPercentBefore { get; set; }
        public double CpuPercentAfter { get; set; }

        public long RamTotalBytes { get; set; }
        public long RamFreeBytesBefore { get; set; }
        public long RamFreeBytesAfter { get; set; }
        public double RamUsedPercentBefore { get; set; }
        public double RamUsedPercentAfter { get; set; }

        public long DriveTotalBytes { get; set; }
        public long DriveFreeBytesBefore { get; set; }
        public long DriveFreeBytesAfter { get; set; }
        public double DriveUsedPercentBefore { get; set; }
        public double DriveUsedPercentAfter { get; set; }
        /// <summary>
        /// Clamped at zero, so a free figure above the total never yields a negative used size:
        /// total 500 and free 600 gives 0, not -100.
        /// </summary>
        public long DriveUsedBytesBefore => Math.Max(0, DriveTotalBytes - DriveFreeBytesBefore);
        public long DriveUsedBytesAfter => Math.Max(0, DriveTotalBytes - DriveFreeBytesAfter);
        /// <summary>
        /// All formatted properties are recomputed on every read, so they follow later changes to
        /// the byte fields.
        /// </summary>
        public string DriveUsedBeforeFormatted => EngineResult.FormatBytes(DriveUsedBytesBefore);
        public string DriveUsedAfterFormatted => EngineResult.FormatBytes(DriveUsedBytesAfter);
        public string DriveFreeBeforeFormatted => EngineResult.FormatBytes(DriveFreeBytesBefore);
        public string DriveFreeAfterFormatted => EngineResult.FormatBytes(DriveFreeBytesAfter);
        public string DriveTotalFormatted => EngineResult.FormatBytes(DriveTotalBytes);
        /// <summary>
        /// A fixed default label that stays in place until a caller assigns one; nothing here
        /// derives it from the measured drive.
        /// </summary>
        public string TargetDriveName { get; set; } = "Windows (C:)";
        public double DiskActivePercentBefore { get; set; }
        public double DiskActivePercentAfter { get; set; }
    }

    public class CompactAppInfo
    {
        public string ApplicationName { get; set; }
        public string InstallPath { get; set; }
        public long CurrentSizeBytes { get; set; }
        public long EligibleSizeBytes { get; set; }
        public long BeforeAllocatedBytes { get; set; }
        public long AfterAllocatedBytes { get; set; }
        public int FileCount { get; set; }
        public long ProcessedSizeBytes { get; set; }
        /// <summary>
        /// Defaults to true, so a caller must clear it explicitly when sizes could not be measured.
        /// </summary>
        public bool IsMeasurementAvailable { get; set; } = true;
        public long EstimatedSavingsBytes { get; set; }
        public long ActualSavingsBytes { get; set; }
        public double ProgressPercent { get; set; }
        public TimeSpan Eta { get; set; }
        public OperationStatus Status { get; set; }
        public string Summary { get; set; }
    }
}
