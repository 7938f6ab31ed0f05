/*
 * Scans three cache locations for aged files, counting or deleting them, and can flush the DNS
 * resolver cache, reporting everything in one EngineResult. Analyze and Execute both run
 * ProcessCaches and differ only in the dry-run flag. On a dry run, files are measured and counted
 * but not deleted, and the DNS flush is only reported as eligible. Each stage calls the governor's
 * Throttle and then checks the token, so a cancellation skips later stages but keeps the totals
 * already gathered. Each Process method returns a (bytes, count) pair that ProcessCaches adds up
 * and turns into action lines.
 */
using System.Diagnostics;
using System.IO;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Engines;

/// <summary>
/// Rebuildable cache cleanup engine.
/// Operates strictly on rebuildable, non-essential cache directories:
/// 1. DirectX D3DSCache: Compiled shaders. Deletes only items at least 1 hour old.
/// 2. Font Cache cache table refresh: clears stale FontCache .dat entries.
/// 3. Explorer icon cache: iconcache_*.db files at least 1 hour old.
/// 4. DNS In-memory resolver cache socket purge.
/// </summary>
public sealed class CacheEngine : IHyperBoostEngine
{
    /// <summary>
    /// Shared minimum age for shader and icon cache files; the font cache stage uses its own
    /// seven-day threshold instead.
    /// </summary>
    private static readonly TimeSpan CacheStaleAge = TimeSpan.FromHours(1);

    /// <summary>
    /// Its Throttle is called with the run's token before each of the four stages.
    /// </summary>
    private readonly ResourceGovernor _governor;
    /// <summary>
    /// Optional sink for progress text; every call goes through ?., so a null logger just silences
    /// the messages.
    /// </summary>
    private readonly Action<string>? _log;

    public string EngineName => "Rebuildable Cache Engine";

    public CacheEngine(ResourceGovernor governor, Action<string>? log)
    {
        _governor = governor;
        _log = log;
    }

    public EngineResult Analyze(CancellationToken token, Action<EngineProgressReport>? onProgress = null)
    {
        return ProcessCaches(isDryRun: true, token, onProgress);
    }

    public EngineResult Execute(CancellationToken token, Action<EngineProgressReport>? onProgress = null)
    {
        return ProcessCaches(isDryRun: false, token, onProgress);
    }

    /// <summary>
    /// Runs the four stages in a fixed order and builds one result. With isDryRun true nothing is
    /// deleted or flushed, and the sizes found become EstimatedSavings instead of BytesDeleted.
    /// </summary>
    private EngineResult ProcessCaches(bool isDryRun, CancellationToken token, Action<EngineProgressReport>? onProgress)
    {
        var result = new EngineResult
        {
            EngineName = EngineName,
            Status = OperationStatus.Running
        };

        var timer = Stopwatch.StartNew();
        long totalBytesFreed = 0;
        int totalItemsProcessed = 0;
        // Counts stages that did maintenance rather than storage recovery: the font stage adds at
        // most one however many files it found, and a successful DNS flush adds one.
        int maintenanceActions = 0;

        // 1. DirectX Shader Cache
        _log?.Invoke("Inspecting DirectX shader caches (rebuildable by GPU runtime)...");
        // The token is checked after Throttle returns. A cancellation seen here skips this stage,
        // and because every later stage repeats the check, it skips those stages as well.
        _governor.Throttle(token);
        if (!token.IsCancellationRequested)
        {
            var (bytesDirectX, itemsDirectX) = ProcessD3DShaderCache(isDryRun, token);
            totalBytesFreed += bytesDirectX;
            totalItemsProcessed += itemsDirectX;
            // Stages with zero items add no action line, so Actions names only caches that had
            // something to remove.
            if (itemsDirectX > 0)
            {
                result.Actions.Add($"[STORAGE_RECOVERY] DirectX Shader Cache: {itemsDirectX} items, {FormatBytes(bytesDirectX)}");
            }
        }

        // 2. Font Cache
        _log?.Invoke("Checking Windows font cache synchronization...");
        _governor.Throttle(token);
        if (!token.IsCancellationRequested)
        {
            var (bytesFonts, itemsFonts) = ProcessFontCache(isDryRun, token);
            totalBytesFreed += bytesFonts;
            totalItemsProcessed += itemsFonts;
            if (itemsFonts > 0)
            {
                maintenanceActions++;
                result.Actions.Add($"[MAINTENANCE] Windows Font Cache: {itemsFonts} stale tables refreshed, {FormatBytes(bytesFonts)}");
            }
        }

        // 3. Explorer Icon Cache
        _log?.Invoke("Checking Explorer icon cache...");
        _governor.Throttle(token);
        if (!token.IsCancellationRequested)
        {
            var (bytesIcons, itemsIcons) = ProcessIconCache(isDryRun, token);
            totalBytesFreed += bytesIcons;
            totalItemsProcessed += itemsIcons;
            if (itemsIcons > 0)
            {
                result.Actions.Add($"[STORAGE_RECOVERY] Explorer Icon Cache: {itemsIcons} cached files, {FormatBytes(bytesIcons)}");
            }
        }

        // 4. DNS Cache purge
        _log?.Invoke("Flushing in-memory DNS socket cache...");
        _governor.Throttle(token);
        if (!token.IsCancellationRequested)
        {
            // DNS has no byte or item count. Only a real run calls the flush, and only a
            // successful flush counts as a maintenance and optimization action.
            if (!isDryRun)
            {
                if (FlushDnsCache())
                {
                    maintenanceActions++;
                    result.OptimizationActions++;
                    result.Actions.Add("[PERFORMANCE] Windows DNS Resolver Cache flushed (Socket/Lookup refresh - 0 bytes disk).");
                }
            }
            else
            {
                // This dry-run line leaves maintenanceActions unchanged, so a dry run with no
                // stale files still ends with the "no pruning required" message beside it.
                result.Actions.Add("[PERFORMANCE] DNS Resolver Cache: In-memory flush eligible (0 bytes disk).");
            }
        }

        // What was already deleted counts, even when the run is cancelled afterwards.
        result.BytesDeleted = isDryRun ? 0 : totalBytesFreed;
        result.ItemsDeleted = isDryRun ? 0 : totalItemsProcessed;
        // Example: a dry run finding 3 files of 1000 bytes each gives BytesDeleted 0, ItemsDeleted
        // 0, EstimatedSavings 3000 and ItemsProcessed 3. The same real run gives BytesDeleted
        // 3000, ItemsDeleted 3 and EstimatedSavings 0.
        result.EstimatedSavings = isDryRun ? totalBytesFreed : 0;
        result.ItemsProcessed = totalItemsProcessed;
        result.MaintenanceActions = maintenanceActions;

        // A cancelled run keeps its partial totals but never gets the "fresh caches" message,
        // which is added only on completion.
        if (token.IsCancellationRequested)
        {
            result.Status = OperationStatus.Cancelled;
        }
        else
        {
            result.Status = OperationStatus.Completed;

            if (totalItemsProcessed == 0 && maintenanceActions == 0)
            {
                result.Actions.Add("All caches are fresh and actively utilized; no pruning required.");
            }
        }

        result.Duration = timer.Elapsed;
        return result;
    }

    /// <summary>
    /// Walks D3DSCache under the user's local application data, including subfolders, and counts
    /// each file that passes both the safety check and the age filter.
    /// </summary>
    private (long Size, int Count) ProcessD3DShaderCache(bool isDryRun, CancellationToken token)
    {
        long size = 0;
        int count = 0;

        string d3dDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
        if (!Directory.Exists(d3dDir))
        {
            return (0, 0);
        }

        try
        {
            // Files that Validate rejects are neither counted nor deleted.
            foreach (var filePath in SafetyEngine.EnumerateFilesSafely(d3dDir, "*", true, token))
            {
                if (token.IsCancellationRequested) break;

                var safety = SafetyEngine.Validate(filePath, SafetyOperationType.DeleteFile, d3dDir);
                if (!safety.IsAllowed) continue;

                try
                {
                    // Example: a file last written 30 minutes ago has an age of 0:30, below the
                    // one-hour limit, and is skipped; one written 2 hours ago is counted.
                    var fi = new FileInfo(filePath);
                    // DirectX shader cache age filter: items must be at least 1 hour old
                    if (DateTime.UtcNow - fi.LastWriteTimeUtc < CacheStaleAge)
                    {
                        continue;
                    }

                    // Length is read before Delete so the size is still known once the file is
                    // gone. If Delete throws, the catch skips the file before size and count
                    // change, so a real run counts only removed files.
                    long fileSize = fi.Length;
                    if (!isDryRun)
                    {
                        fi.Delete();
                    }

                    size += fileSize;
                    count++;
                }
                catch { continue; }
            }
        }
        catch { }

        // An enumeration failure ends the loop early, but the method still returns what was
        // counted up to that point.
        return (size, count);
    }

    /// <summary>
    /// Looks only at top-level .dat files in the LocalService font cache folder and treats them as
    /// stale once they are seven days old.
    /// </summary>
    private (long Size, int Count) ProcessFontCache(bool isDryRun, CancellationToken token)
    {
        long size = 0;
        int count = 0;

        string winDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        string fontCacheDir = Path.Combine(winDir, "ServiceProfiles", "LocalService", "AppData", "Local", "FontCache");
        if (!Directory.Exists(fontCacheDir))
        {
            return (0, 0);
        }

        try
        {
            // If any fontdrvhost process is running, the stage does nothing and returns zero. If
            // the process query itself throws, the check is ignored and the scan goes ahead.
            if (Process.GetProcessesByName("fontdrvhost").Length > 0)
            {
                return (0, 0);
            }
        }
        catch { }

        try
        {
            foreach (var f in Directory.EnumerateFiles(fontCacheDir, "*.dat", SearchOption.TopDirectoryOnly))
            {
                if (token.IsCancellationRequested) break;

                try
                {
                    var fi = new FileInfo(f);
                    // Example: a file last written 8 days ago is counted; one written 6 days ago
                    // is skipped.
                    if (DateTime.UtcNow - fi.LastWriteTimeUtc < TimeSpan.FromDays(7))
                    {
                        continue;
                    }

                    long fileSize = fi.Length;
                    if (!isDryRun)
                    {
                        fi.Delete();
                    }

                    size += fileSize;
                    count++;
                }
                catch { continue; }
            }
        }
        catch { }

        return (size, count);
    }

    /// <summary>
    /// Scans only the top level of the Explorer folder for iconcache_*.db files, applying the same
    /// safety check and one-hour filter as the shader stage.
    /// </summary>
    private (long Size, int Count) ProcessIconCache(bool isDryRun, CancellationToken token)
    {
        long size = 0;
        int count = 0;

        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string iconCacheDir = Path.Combine(localAppData, "Microsoft", "Windows", "Explorer");
        if (!Directory.Exists(iconCacheDir))
        {
            return (0, 0);
        }

        try
        {
            foreach (var filePath in Directory.EnumerateFiles(iconCacheDir, "iconcache_*.db", SearchOption.TopDirectoryOnly))
            {
                if (token.IsCancellationRequested) break;

                var safety = SafetyEngine.Validate(filePath, SafetyOperationType.DeleteFile, iconCacheDir);
                if (!safety.IsAllowed) continue;

                try
                {
                    var fi = new FileInfo(filePath);
                    // Icon cache age filter: items must be at least 1 hour old
                    if (DateTime.UtcNow - fi.LastWriteTimeUtc < CacheStaleAge)
                    {
                        continue;
                    }

                    long fileSize = fi.Length;
                    if (!isDryRun)
                    {
                        fi.Delete();
                    }

                    size += fileSize;
                    count++;
                }
                catch { continue; }
            }
        }
        catch { }

        return (size, count);
    }

    /// <summary>
    /// Treats a native return of exactly 1 as success. Any other value, or a thrown exception,
    /// yields false, so ProcessCaches records no DNS action.
    /// </summary>
    private static bool FlushDnsCache()
    {
        try
        {
            uint res = NativeMethods.DnsFlushResolverCache();
            return res == 1;
        }
        catch { }
        return false;
    }

    private static string FormatBytes(long bytes)
    {
        return EngineResult.FormatBytes(bytes);
    }
}
