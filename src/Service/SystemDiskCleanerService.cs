/*
 * Measures and deletes files in fixed sets of per-user and Windows folders, grouped into junk,
 * temp, cache and log categories. Each Scan method and its Clean counterpart builds a new
 * CategoryReport and passes it, with a folder path, file pattern and recursion flag, to
 * ScanDirectory or CleanDirectory. Those helpers enumerate through SafetyEngine, skip files it
 * rejects or that were written within the last hour, and add each remaining file to the report.
 * Totals run across all folders of one call, and progress receives each file's path with that
 * running total. After cancellation, later folders are still visited but count nothing.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.Service
{
    public static class SystemDiskCleanerService
    {
        /// <summary>
        /// Returns "0 MB" for zero or negative sizes, one decimal place for GB and whole numbers
        /// below that. Example: 3,221,225,472 bytes give "3.0 GB", 5,242,880 give "5 MB" and 500
        /// give "500 B".
        /// </summary>
        public static string FormatBytes(long bytes)
        {
            if (bytes <= 0) return "0 MB";
            if (bytes >= 1024L * 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0 * 1024.0):F1} GB";
            if (bytes >= 1024L * 1024L) return $"{bytes / (1024.0 * 1024.0):F0} MB";
            if (bytes >= 1024L) return $"{bytes / 1024.0:F0} KB";
            return $"{bytes} B";
        }

        /// <summary>
        /// Totals for one category, summed across every folder that the category call visits.
        /// </summary>
        public sealed class CategoryReport
        {
            public long Bytes { get; set; }
            public int FilesCount { get; set; }
            public string FormattedSize => FormatBytes(Bytes);
            public List<string> ScannedPaths { get; } = new();
        }

        public static CategoryReport ScanJunkFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            // Chrome Cache
            ScanDirectory(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache"),
                report, token, progress, "*.*", true);

            // Edge Cache
            ScanDirectory(Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache"),
                report, token, progress, "*.*", true);

            // App Crash Dumps
            ScanDirectory(Path.Combine(localAppData, "CrashDumps"),
                report, token, progress, "*.dmp", true);

            // Windows Error Reporting
            ScanDirectory(Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"),
                report, token, progress, "*.*", true);

            return report;
        }

        /// <summary>
        /// Only the top level of each temp folder is read, not subfolders. Top-level .log files
        /// there are also counted by ScanLogFiles, so the totals of the two reports overlap.
        /// </summary>
        public static CategoryReport ScanTempFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();

            ScanDirectory(Path.GetTempPath(), report, token, progress, "*.*", false);
            ScanDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"),
                report, token, progress, "*.*", false);

            return report;
        }

        /// <summary>
        /// Includes a third folder, the Windows update download folder, read non-recursively;
        /// CleanCacheFiles visits only the first two folders, so its totals can be smaller than
        /// this scan's.
        /// </summary>
        public static CategoryReport ScanCacheFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

            // D3D Shader Cache
            ScanDirectory(Path.Combine(localAppData, "D3DSCache"),
                report, token, progress, "*.*", true);

            // NVIDIA DirectX Shader Cache
            ScanDirectory(Path.Combine(localAppData, "NVIDIA", "DXCache"),
                report, token, progress, "*.*", true);

            // Windows Update Download Cache
            ScanDirectory(Path.Combine(windowsDir, "SoftwareDistribution", "Download"),
                report, token, progress, "*.*", false);

            return report;
        }

        public static CategoryReport ScanLogFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            string tempDir = Path.GetTempPath();

            // CBS Logs
            ScanDirectory(Path.Combine(windowsDir, "Logs", "CBS"), report, token, progress, "*.log", true);

            // Temp Logs
            ScanDirectory(tempDir, report, token, progress, "*.log", false);

            // Windows Update Logs
            ScanDirectory(Path.Combine(windowsDir, "Logs", "WindowsUpdate"), report, token, progress, "*.log", true);

            return report;
        }

        /// <summary>
        /// Each file passes two checks. SafetyEngine must allow the Enumerate operation with
        /// dirPath as the root, and the file must be at least MinFileAge old. Example: a file
        /// written 30 minutes ago adds nothing, while one written two hours ago adds its length and
        /// one to FilesCount.
        /// </summary>
        private static void ScanDirectory(
            string dirPath,
            CategoryReport report,
            CancellationToken token,
            Action<string, long>? progress,
            string pattern = "*.*",
            bool recursive = true)
        {
            if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath)) return;

            // An exception from enumeration ends this folder and keeps whatever was already
            // counted; a file that fails on its own is skipped by the inner catch.
            try
            {
                var files = SafetyEngine.EnumerateFilesSafely(dirPath, pattern, recursive, token);
                foreach (string filePath in files)
                {
                    if (token.IsCancellationRequested) break;

                    var check = SafetyEngine.Validate(filePath, SafetyOperationType.Enumerate, dirPath);
                    if (!check.IsAllowed) continue;

                    try
                    {
                        FileInfo fi = new FileInfo(filePath);
                        if (!fi.Exists) continue;
                        // Only what the matching clean would delete is counted.
                        if (DateTime.UtcNow - fi.LastWriteTimeUtc < MinFileAge) continue;

                        report.Bytes += fi.Length;
                        report.FilesCount++;
                        progress?.Invoke(fi.FullName, report.Bytes);
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Age limit shared by scanning and cleaning; files modified more recently than this are
        /// left out of both.
        /// </summary>
        private static readonly TimeSpan MinFileAge = TimeSpan.FromHours(1);

        /// <summary>
        /// Deletes from the same four folders, with the same patterns and recursion, that
        /// ScanJunkFiles measures.
        /// </summary>
        public static CategoryReport CleanJunkFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            CleanDirectory(Path.Combine(localAppData, "Google", "Chrome", "User Data", "Default", "Cache"), report, token, progress, "*.*", true);
            CleanDirectory(Path.Combine(localAppData, "Microsoft", "Edge", "User Data", "Default", "Cache"), report, token, progress, "*.*", true);
            CleanDirectory(Path.Combine(localAppData, "CrashDumps"), report, token, progress, "*.dmp", true);
            CleanDirectory(Path.Combine(localAppData, "Microsoft", "Windows", "WER", "ReportQueue"), report, token, progress, "*.*", true);

            return report;
        }

        public static CategoryReport CleanTempFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            // Top-level files only; subfolders in the temp directories are neither entered nor
            // removed.
            CleanDirectory(Path.GetTempPath(), report, token, progress, "*.*", false);
            CleanDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), report, token, progress, "*.*", false);
            return report;
        }

        public static CategoryReport CleanCacheFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            CleanDirectory(Path.Combine(localAppData, "D3DSCache"), report, token, progress, "*.*", true);
            CleanDirectory(Path.Combine(localAppData, "NVIDIA", "DXCache"), report, token, progress, "*.*", true);

            return report;
        }

        public static CategoryReport CleanLogFiles(CancellationToken token, Action<string, long>? progress = null)
        {
            CategoryReport report = new CategoryReport();
            string windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            // The same folders that ScanLogFiles counts.
            CleanDirectory(Path.Combine(windowsDir, "Logs", "CBS"), report, token, progress, "*.log", true);
            CleanDirectory(Path.GetTempPath(), report, token, progress, "*.log", false);
            CleanDirectory(Path.Combine(windowsDir, "Logs", "WindowsUpdate"), report, token, progress, "*.log", true);
            return report;
        }

        /// <summary>
        /// Follows ScanDirectory but asks SafetyEngine about the DeleteFile operation, which it may
        /// judge differently from Enumerate, so the freed total need not match an earlier scan.
        /// </summary>
        private static void CleanDirectory(
            string dirPath, CategoryReport report, CancellationToken token, Action<string, long>? progress,
            string pattern = "*.*", bool recursive = true)
        {
            if (string.IsNullOrEmpty(dirPath) || !Directory.Exists(dirPath)) return;

            try
            {
                var files = SafetyEngine.EnumerateFilesSafely(dirPath, pattern, recursive, token);
                foreach (string filePath in files)
                {
                    // Stops this folder on cancellation; files already deleted stay counted in the
                    // report.
                    if (token.IsCancellationRequested) break;

                    var check = SafetyEngine.Validate(filePath, SafetyOperationType.DeleteFile, dirPath);
                    if (!check.IsAllowed) continue;

                    try
                    {
                        FileInfo fi = new FileInfo(filePath);
                        if (!fi.Exists) continue;
                        if (DateTime.UtcNow - fi.LastWriteTimeUtc < MinFileAge) continue;

                        // Length is read before Delete, and the totals change only after Delete
                        // returns, so a file that cannot be deleted falls to the catch and is
                        // never counted.
                        long len = fi.Length;
                        fi.Delete();

                        report.Bytes += len;
                        report.FilesCount++;
                        progress?.Invoke(fi.FullName, report.Bytes);
                    }
                    catch { }
                }
            }
            catch { }
        }
    }
}
