/*
 * Holds the figures of one optimization run and turns them into display strings: sizes, counts,
 * before/after percentages, drives and status. The settable properties are plain data. The
 * computed string properties derive everything from those fields each time they are read, and
 * format byte sizes through EngineResult.FormatBytes. Status drives three parallel switches for
 * label, text color and badge background, and each switch falls back to the Completed values.
 */
using System;
using System.Collections.Generic;
using WinMemoryCleaner.HyperBoost;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.Model.History
{
    public class OptimizationHistoryRecord
    {
        /// <summary>
        /// Each new record gets a fresh id and a UTC creation time; records read back through
        /// setters, as by the JSON deserializer, take the stored values instead.
        /// </summary>
        public Guid OperationId { get; set; } = Guid.NewGuid();
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;
        public string Profile { get; set; } = "Balanced";
        public string OperationType { get; set; } = "HyperBoost";
        public OperationStatus Status { get; set; } = OperationStatus.Completed;
        public TimeSpan Duration { get; set; }

        public long BytesDeleted { get; set; }
        public long BytesCompacted { get; set; }
        public long BytesSavedByCompression { get; set; }
        /// <summary>
        /// Adds only deletions and compression savings; BytesCompacted and RAM are not included.
        /// Example: 100 MB deleted and 50 MB saved by compression give 150 MB.
        /// </summary>
        public long TotalBytesRecovered => BytesDeleted + BytesSavedByCompression;
        public long RamBytesRecovered { get; set; }

        public int FilesCleaned { get; set; }
        public int FilesCompacted { get; set; }
        public int ApplicationsAffected { get; set; }

        public int OperationsCompleted { get; set; }
        public int OperationsSkipped { get; set; }
        public int OperationsFailed { get; set; }

        public string TargetDrive { get; set; } = "Windows (C:)";
        public List<string> SelectedDrives { get; set; } = new List<string>();
        /// <summary>
        /// Falls back to the same text as the TargetDrive default when the list is null or empty; a
        /// list holding "C:" and "D:" shows as "C:, D:".
        /// </summary>
        public string SelectedDrivesDisplay => SelectedDrives != null && SelectedDrives.Count > 0 
            ? string.Join(", ", SelectedDrives) 
            : "Windows (C:)";

        public double RamPercentBefore { get; set; }
        public double RamPercentAfter { get; set; }

        public double CpuPercentBefore { get; set; }
        public double CpuPercentAfter { get; set; }

        public double StoragePercentBefore { get; set; }
        public double StoragePercentAfter { get; set; }
        public long StorageFreeBytesBefore { get; set; }
        public long StorageFreeBytesAfter { get; set; }

        public List<string> ActionSummaries { get; set; } = new List<string>();
        public List<string> SkippedReasons { get; set; } = new List<string>();
        public List<string> ErrorSummaries { get; set; } = new List<string>();

        /// <summary>
        /// Takes the first case that applies, in this order: disk and RAM together, disk only, RAM
        /// only, the drop in RAM percentage, then a fixed label. Example: with no byte counts and
        /// RAM at 72.4% before and 60.1% after, the result is "12% RAM freed". A rise or no change
        /// in RAM falls through to the fixed label.
        /// </summary>
        public string FormattedRecovered
        {
            get
            {
                if (TotalBytesRecovered > 0 && RamBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(TotalBytesRecovered)} disk + {EngineResult.FormatBytes(RamBytesRecovered)} RAM";

                if (TotalBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(TotalBytesRecovered)}";

                if (RamBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(RamBytesRecovered)} RAM";

                if (RamPercentBefore > RamPercentAfter)
                    return $"{RamPercentBefore - RamPercentAfter:F0}% RAM freed";

                return "System Optimized";
            }
        }

        /// <summary>
        /// Same cascade and thresholds as FormattedRecovered with different wording, so both always
        /// pick the same case for a given record.
        /// </summary>
        public string RecoveryHeadline
        {
            get
            {
                if (TotalBytesRecovered > 0 && RamBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(TotalBytesRecovered)} Disk + {EngineResult.FormatBytes(RamBytesRecovered)} RAM";
                if (TotalBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(TotalBytesRecovered)}";
                if (RamBytesRecovered > 0)
                    return $"{EngineResult.FormatBytes(RamBytesRecovered)} RAM";
                if (RamPercentBefore > RamPercentAfter)
                    return $"{RamPercentBefore - RamPercentAfter:F0}% RAM Cooldown";
                return "Multi-Engine Boost";
            }
        }

        /// <summary>
        /// Uses the same priority with disk first, so a run with both disk and RAM savings shows
        /// the drive and file count rather than the RAM percentages.
        /// </summary>
        public string RecoverySubtitle
        {
            get
            {
                if (TotalBytesRecovered > 0)
                    return $"Target: {TargetDrive} • {FilesCleaned} files cleaned";
                if (RamBytesRecovered > 0)
                    return $"RAM: {RamPercentBefore:F0}% → {RamPercentAfter:F0}% • CPU & Caches Governed";
                return "CPU, RAM, GPU & Network synchronized";
            }
        }

        public string FormattedCleaned => EngineResult.FormatBytes(BytesDeleted);

        public string FormattedSavedByCompression => EngineResult.FormatBytes(BytesSavedByCompression);

        /// <summary>
        /// From one minute up, shows whole minutes plus zero-padded seconds; below that, shows only
        /// the seconds component, which drops fractions. Example: 125 s gives "2m 05s" and 45.8 s
        /// gives "45s".
        /// </summary>
        public string FormattedDuration
        {
            get
            {
                if (Duration.TotalMinutes >= 1)
                    return $"{(int)Duration.TotalMinutes}m {Duration.Seconds:D2}s";
                return $"{Duration.Seconds}s";
            }
        }

        /// <summary>
        /// Timestamp is kept in UTC and shown in local time, so the displayed day can differ from
        /// the UTC date.
        /// </summary>
        public string FormattedDate => Timestamp.ToLocalTime().ToString("MMM dd, yyyy");

        public string FormattedTime => Timestamp.ToLocalTime().ToString("h:mm tt");

        /// <summary>
        /// Compares calendar dates, not elapsed hours, so a record from 23:50 yesterday shows
        /// "Yesterday" ten minutes later. Two to six days back gives "N days ago"; anything older
        /// shows month and day.
        /// </summary>
        public string RelativeDate
        {
            get
            {
                DateTime local = Timestamp.ToLocalTime();
                TimeSpan diff = DateTime.Now.Date - local.Date;

                if (diff.TotalDays == 0) return "Today";
                if (diff.TotalDays == 1) return "Yesterday";
                if (diff.TotalDays < 7) return $"{diff.Days} days ago";

                return local.ToString("MMM dd");
            }
        }

        /// <summary>
        /// Any status not listed falls to the default arm, which reads as a completion; the color
        /// and badge switches below default to the Completed values the same way.
        /// </summary>
        public string StatusDisplay
        {
            get
            {
                return Status switch
                {
                    OperationStatus.Completed => "✓ Boost completed",
                    OperationStatus.PartialSuccess => "⚠ Boost partially completed",
                    OperationStatus.Cancelled => "Boost stopped",
                    OperationStatus.Failed => "✗ Boost failed",
                    _ => "Boost completed"
                };
            }
        }

        public string StatusColor
        {
            get
            {
                return Status switch
                {
                    OperationStatus.Completed => "#10B981",
                    OperationStatus.PartialSuccess => "#F59E0B",
                    OperationStatus.Cancelled => "#94A3B8",
                    OperationStatus.Failed => "#EF4444",
                    _ => "#10B981"
                };
            }
        }

        public string StatusBadgeBackground
        {
            get
            {
                return Status switch
                {
                    OperationStatus.Completed => "#142D23",
                    OperationStatus.PartialSuccess => "#332410",
                    OperationStatus.Cancelled => "#1C2433",
                    OperationStatus.Failed => "#331414",
                    _ => "#142D23"
                };
            }
        }
    }
}
