/*
 * Measures machine-wide physical disk load through four performance counters and resolves a drive
 * letter to its partition, physical disk and media type through WMI. The counters are created in
 * the constructor; if any of them fails, all are dropped and SampleMetrics reports zeros. Topology
 * results are cached per letter for 30 minutes under a lock, but the WMI lookup runs outside the
 * lock, so concurrent callers may both resolve the same letter and the last write wins.
 * GetEligibleFixedNtfsDrives separately lists fixed NTFS or ReFS drives, with C preselected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Services;

public sealed class DiskPressureMonitor : IDisposable
{
    private PerformanceCounter? _diskTimeCounter;
    private PerformanceCounter? _readBytesCounter;
    private PerformanceCounter? _writeBytesCounter;
    private PerformanceCounter? _queueLengthCounter;

    /// <summary>
    /// Keyed case-insensitively by a normalized letter such as "C:", each entry stores the result
    /// and the UTC time it was cached.
    /// </summary>
    private readonly Dictionary<string, (DriveTopologyInfo Info, DateTime CachedAt)> _topologyCache = new(StringComparer.OrdinalIgnoreCase);

    public DiskPressureMonitor()
    {
        InitializeCounters();
    }

    private void InitializeCounters()
    {
        try
        {
            // The "_Total" instance sums all physical disks, so the samples describe the whole
            // machine rather than a single drive.
            _diskTimeCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total", readOnly: true);
            _readBytesCounter = new PerformanceCounter("PhysicalDisk", "Disk Read Bytes/sec", "_Total", readOnly: true);
            _writeBytesCounter = new PerformanceCounter("PhysicalDisk", "Disk Write Bytes/sec", "_Total", readOnly: true);
            _queueLengthCounter = new PerformanceCounter("PhysicalDisk", "Current Disk Queue Length", "_Total", readOnly: true);

            // Warm-up counters to initialize rate performance sampling
            _diskTimeCounter.NextValue();
            // A rate counter's first NextValue returns 0 because it needs two readings; these
            // calls set the baseline so that the first SampleMetrics call returns a real rate.
            _readBytesCounter.NextValue();
            _writeBytesCounter.NextValue();
            _queueLengthCounter.NextValue();
        }
        catch
        {
            // Releases any counters built before the failure, then nulls them all so SampleMetrics
            // sees the null and returns zeros.
            Dispose();
            _diskTimeCounter = null;
            _readBytesCounter = null;
            _writeBytesCounter = null;
            _queueLengthCounter = null;
        }
    }

    public DriveTopologyInfo ResolveTopology(string driveLetter = "C:")
    {
        // For example, "d:\" becomes "D:", "e" becomes "E:", and null or blank becomes "C:".
        string normalizedLetter = string.IsNullOrWhiteSpace(driveLetter) ? "C:" : driveLetter.TrimEnd('\\').ToUpperInvariant();
        if (!normalizedLetter.EndsWith(":")) normalizedLetter += ":";

        lock (_topologyCache)
        {
            if (_topologyCache.TryGetValue(normalizedLetter, out var cached))
            {
                // An entry older than 30 minutes is not removed here; it is bypassed and
                // overwritten after a fresh lookup.
                if ((DateTime.UtcNow - cached.CachedAt).TotalMinutes < 30)
                {
                    return cached.Info;
                }
            }
        }

        var info = new DriveTopologyInfo { DriveLetter = normalizedLetter };

        try
        {
            var driveInfo = new System.IO.DriveInfo(info.DriveLetter);
            // A drive that is not ready keeps the default label, format and size values.
            if (driveInfo.IsReady)
            {
                info.VolumeName = string.IsNullOrWhiteSpace(driveInfo.VolumeLabel) ? "Local Disk" : driveInfo.VolumeLabel;
                info.FileSystem = driveInfo.DriveFormat;
                info.TotalBytes = driveInfo.TotalSize;
                info.FreeBytes = driveInfo.AvailableFreeSpace;
            }
        }
        catch { }

        try
        {
            // Resolution follows logical disk to partition to physical drive through two
            // ASSOCIATORS queries, and the first match of each query is used.
            string rootLetter = info.DriveLetter.Replace(":", "");
            string? partitionDeviceId = null;

            using (var partitionSearcher = new ManagementObjectSearcher(
                $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{EscapeWql(rootLetter)}:'}} WHERE AssocClass = Win32_LogicalDiskToPartition"))
            {
                foreach (ManagementObject obj in partitionSearcher.Get())
                {
                    using (obj)
                    {
                        partitionDeviceId = obj["DeviceID"]?.ToString();
                        info.PartitionDeviceID = partitionDeviceId;
                        break;
                    }
                }
            }

            // With no partition found, MediaType keeps its default and IsReliablyResolved is never
            // set to true.
            if (!string.IsNullOrEmpty(partitionDeviceId))
            {
                using (var diskSearcher = new ManagementObjectSearcher(
                    $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{EscapeWql(partitionDeviceId)}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition"))
                {
                    foreach (ManagementObject obj in diskSearcher.Get())
                    {
                        using (obj)
                        {
                            info.PhysicalDiskID = obj["DeviceID"]?.ToString();
                            info.Model = obj["Model"]?.ToString();
                            var mediaTypeStr = obj["MediaType"]?.ToString() ?? "";
                            var pnpIdStr = obj["PNPDeviceID"]?.ToString() ?? "";

                            info.MediaType = ClassifyMediaType(info.Model, mediaTypeStr, pnpIdStr);
                            info.IsReliablyResolved = true;
                            break;
                        }
                    }
                }
            }
        }
        catch
        {
            // A WMI failure marks the result as unknown and unresolved; it is still cached below,
            // so the failure is reused for 30 minutes.
            info.MediaType = DriveMediaType.Unknown;
            info.IsReliablyResolved = false;
        }

        lock (_topologyCache)
        {
            _topologyCache[normalizedLetter] = (info, DateTime.UtcNow);
        }
        return info;
    }

    private static string EscapeWql(string value)
    {
        // Backslashes are escaped before quotes; the reverse order would double the backslash just
        // added in front of each quote. For example, a\b becomes a\\b.
        return value.Replace("\\", "\\\\").Replace("'", "\\'");
    }

    public static List<DriveTopologyInfo> GetEligibleFixedNtfsDrives()
    {
        var eligible = new List<DriveTopologyInfo>();
        try
        {
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var d in drives)
            {
                // A per-drive try means one unreadable drive is skipped without losing the others.
                try
                {
                    if (!d.IsReady) continue;
                    if (d.DriveType != System.IO.DriveType.Fixed) continue;
                    if (!string.Equals(d.DriveFormat, "NTFS", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(d.DriveFormat, "ReFS", StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Every listed drive is eligible, but only a drive whose name starts with C is
                    // selected and Deferred; all others are Excluded. The name "C:\" becomes "C:".
                    var info = new DriveTopologyInfo
                    {
                        DriveLetter = d.Name.TrimEnd('\\').ToUpperInvariant(),
                        VolumeName = string.IsNullOrWhiteSpace(d.VolumeLabel) ? "Local Disk" : d.VolumeLabel,
                        FileSystem = d.DriveFormat,
                        TotalBytes = d.TotalSize,
                        FreeBytes = d.AvailableFreeSpace,
                        FreeBytesBefore = d.AvailableFreeSpace,
                        IsEligible = true,
                        IsSelected = d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase),
                        OptimizationState = d.Name.StartsWith("C", StringComparison.OrdinalIgnoreCase)
                            ? DriveOptimizationState.Deferred
                            : DriveOptimizationState.Excluded
                    };
                    eligible.Add(info);
                }
                catch { }
            }
        }
        catch { }
        return eligible;
    }

    private static DriveMediaType ClassifyMediaType(string? model, string? mediaType, string? pnpId)
    {
        // Matching runs on one uppercased string built from all three sources, and null parts
        // become empty.
        var combined = $"{model} {mediaType} {pnpId}".ToUpperInvariant();

        // NVMe is tested first, so a string containing both "NVME" and "SSD" returns Nvme.
        if (combined.Contains("NVME"))
            return DriveMediaType.Nvme;

        if (combined.Contains("SSD") || combined.Contains("SOLID STATE") || combined.Contains("FLASH"))
            return DriveMediaType.Ssd;

        // A string mentioning HDD, HARD DISK or SATA is Hdd unless it also names OPTANE; for
        // example, "XYZ SATA DISK" returns Hdd.
        if (combined.Contains("HDD") || combined.Contains("HARD DISK") || combined.Contains("SATA"))
        {
            if (combined.Contains("SSD") || combined.Contains("OPTANE"))
                return DriveMediaType.Ssd;
            return DriveMediaType.Hdd;
        }

        return DriveMediaType.Unknown;
    }

    public (double ActivePercent, double ReadBytesPerSecond, double WriteBytesPerSecond, double QueuePressure) SampleMetrics()
    {
        if (_diskTimeCounter == null)
        {
            // Without counters, callers see an idle disk, all zeros, rather than an error.
            return (0f, 0f, 0f, 0f);
        }

        try
        {
            // % Disk Time can exceed 100 on multi-disk totals, so it is clamped to the 0–100
            // range, and the byte and queue values are floored at 0.
            double diskTime = Math.Clamp(_diskTimeCounter.NextValue(), 0f, 100f);
            // The other three counters are never null here, because all four are assigned or
            // nulled together.
            double readBytes = Math.Max(0f, _readBytesCounter!.NextValue());
            double writeBytes = Math.Max(0f, _writeBytesCounter!.NextValue());
            double queueLength = Math.Max(0f, _queueLengthCounter!.NextValue());

            return (diskTime, readBytes, writeBytes, queueLength);
        }
        catch
        {
            return (0f, 0f, 0f, 0f);
        }
    }

    public void Dispose()
    {
        // Each disposal has its own try, so one failure does not stop the others from being
        // released.
        try { _diskTimeCounter?.Dispose(); } catch { }
        try { _readBytesCounter?.Dispose(); } catch { }
        try { _writeBytesCounter?.Dispose(); } catch { }
        try { _queueLengthCounter?.Dispose(); } catch { }
    }
}
