using WinMemoryCleaner.HyperBoost.Providers;
using WinMemoryCleaner.Service;

namespace WinMemoryCleaner.Tests;

public class StorageCleanupTests
{
    [Fact]
    public void JunkTempAndLogCleanupRemovesOnlyMatchingFilesOlderThanAnHour()
    {
        using var temp = new TempFolder();
        using var data = new TempFolder();
        using var tmpdir = new ScopedVariable("TMPDIR", temp.Path + "/");
        using var xdg = new ScopedVariable("XDG_DATA_HOME", data.Path);
        string oldTemp = temp.File("old.tmp", TimeSpan.FromHours(2));
        string freshTemp = temp.File("fresh.tmp", TimeSpan.FromMinutes(10));
        string oldLog = temp.File("old.log", TimeSpan.FromHours(3));
        // An old .tmp in a subfolder survives, so temp cleanup covers only the top level.
        string nested = temp.File("sub/old.tmp", TimeSpan.FromHours(2));
        string dump = data.File("CrashDumps/app.dmp", TimeSpan.FromHours(5), 2048);
        // Old but not a dump, so junk cleanup must leave it.
        string note = data.File("CrashDumps/readme.txt", TimeSpan.FromHours(5));

        var logs = SystemDiskCleanerService.CleanLogFiles(CancellationToken.None);
        var temps = SystemDiskCleanerService.CleanTempFiles(CancellationToken.None);
        var junk = SystemDiskCleanerService.CleanJunkFiles(CancellationToken.None);

        // Each cleaner counts only its own file: old.log 100 bytes, old.tmp 100 bytes, app.dmp
        // 2048 bytes; fresh.tmp is 10 minutes old, under the one-hour cutoff.
        Assert.Equal((1, 100L), (logs.FilesCount, logs.Bytes));
        Assert.Equal((1, 100L), (temps.FilesCount, temps.Bytes));
        Assert.Equal((1, 2048L), (junk.FilesCount, junk.Bytes));
        Assert.False(File.Exists(oldLog) || File.Exists(oldTemp) || File.Exists(dump));
        Assert.True(File.Exists(freshTemp) && File.Exists(nested) && File.Exists(note));
    }

    [Fact]
    public void ApplicationCacheCleanupRemovesStaleFilesOfInstalledApplicationsOnly()
    {
        using var data = new TempFolder();
        using var xdg = new ScopedVariable("XDG_DATA_HOME", data.Path);
        // Chrome's folder under the data home is what makes it count as installed; Edge has none.
        string stale = data.File("Google/Chrome/User Data/Default/GPUCache/data_1", TimeSpan.FromDays(3), 2048);
        // One hour old is still too new to clean.
        string fresh = data.File("Google/Chrome/User Data/Default/GPUCache/data_2", TimeSpan.FromHours(1));
        // Stale, but the protected .db extension keeps it.
        string database = data.File("Google/Chrome/User Data/ShaderCache/index.db", TimeSpan.FromDays(3));

        var chrome = new ChromeOptimizer();
        var scan = chrome.Scan(CancellationToken.None);
        Assert.True(scan.IsInstalled);
        Assert.Equal((1, 2048L), (scan.EligibleFilesCount, scan.EligibleBytes));
        Assert.False(new EdgeOptimizer().Scan(CancellationToken.None).IsInstalled);

        var optimized = chrome.Optimize(CancellationToken.None, _ => { });
        Assert.Equal((1, 2048L), (optimized.ItemsCleaned, optimized.BytesCleaned));
        Assert.False(File.Exists(stale));
        Assert.True(File.Exists(fresh) && File.Exists(database));
        // A second pass finds nothing left, so the run does not count Chrome as optimized again.
        var again = chrome.Optimize(CancellationToken.None, _ => { });
        Assert.Equal((0, 0L), (again.ItemsCleaned, again.BytesCleaned));
    }

    [Fact]
    public void GpuShaderCacheCleanupRemovesStaleFilesAndLogsWhatItFreed()
    {
        using var data = new TempFolder();
        using var xdg = new ScopedVariable("XDG_DATA_HOME", data.Path);
        // 1 MiB plus 2 MiB gives the "3 MB freed" in the log line; new.bin is one minute old and
        // stays.
        string d3d = data.File("D3DSCache/1a2b/shader.bin", TimeSpan.FromHours(2), 1024 * 1024);
        string nvidia = data.File("NVIDIA/DXCache/cache.bin", TimeSpan.FromHours(5), 2 * 1024 * 1024);
        string fresh = data.File("D3DSCache/1a2b/new.bin", TimeSpan.FromMinutes(1));
        var lines = new List<string>();

        new GpuOptimizerService().CleanGpuShaderCaches(lines.Add);

        Assert.False(File.Exists(d3d) || File.Exists(nvidia));
        Assert.True(File.Exists(fresh));
        Assert.Equal("GPU shader caches: 2 files removed, 3 MB freed.", Assert.Single(lines));
    }
}
