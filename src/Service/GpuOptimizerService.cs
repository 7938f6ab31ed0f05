using WinMemoryCleaner.Service;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Removes stale DirectX and NVIDIA shader cache files (rebuilt by the GPU driver when needed).
    /// </summary>
    public class GpuOptimizerService
    {
        public void CleanGpuShaderCaches(Action<string> log)
        {
            var report = SystemDiskCleanerService.CleanCacheFiles(CancellationToken.None);
            log($"GPU shader caches: {report.FilesCount} files removed, {report.FormattedSize} freed.");
        }
    }
}
