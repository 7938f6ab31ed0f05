/*
 * Finds and deletes stale cache files for specific installed applications.
 * BaseApplicationOptimizer holds the shared logic: Scan counts the files that Optimize would
 * delete, and Optimize deletes them. Both walk the directories a subclass supplies, skip those
 * that do not exist, ask SafetyEngine to approve each file, and act only on files last written at
 * least two days ago. Each subclass only says how to detect its application and which cache
 * folders to target. Errors on single files or directories are swallowed, so a run reports
 * whatever it managed to handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.HyperBoost.Providers
{
    /// <summary>
    /// Scan and Optimize apply the same directory, safety and age filters, so a scan's totals
    /// predict what an optimize run would remove, unless files change in between.
    /// </summary>
    public abstract class BaseApplicationOptimizer : IApplicationOptimizer
    {
        /// <summary>
        /// A file written 3 days ago qualifies, one written 1 day ago does not, and one written
        /// exactly 2 days ago qualifies because the test is &gt;=.
        /// </summary>
        private static readonly TimeSpan StaleAge = TimeSpan.FromDays(2);

        public abstract string Name { get; }
        public abstract string Category { get; }

        public abstract bool IsInstalled();

        /// <summary>
        /// Iterators may yield folders that do not exist; callers skip them.
        /// </summary>
        protected abstract IEnumerable<string> GetTargetCacheDirectories();

        /// <summary>
        /// Read-only pass that sums the size and count of eligible files without deleting anything.
        /// </summary>
        public ApplicationScanResult Scan(CancellationToken token)
        {
            var result = new ApplicationScanResult
            {
                ApplicationName = Name,
                Category = Category,
                IsInstalled = IsInstalled()
            };

            // Not installed: returns the result with zero counts and a null Summary.
            if (!result.IsInstalled)
            {
                return result;
            }

            long totalBytes = 0;
            int totalFiles = 0;

            // The iterator runs afresh on each call, so the folder list reflects the disk at that
            // moment.
            foreach (var dir in GetTargetCacheDirectories())
            {
                // Cancellation stops the loops, and the partial totals gathered so far are still
                // returned.
                if (token.IsCancellationRequested) break;
                if (!Directory.Exists(dir)) continue;

                try
                {
                    var files = SafetyEngine.EnumerateFilesSafely(dir, "*", true, token);
                    foreach (var file in files)
                    {
                        if (token.IsCancellationRequested) break;
                        
                        // The directory being walked is passed along with the file; a file that is
                        // not allowed is neither counted nor deleted.
                        var validation = SafetyEngine.Validate(file, SafetyOperationType.DeleteFile, dir);
                        if (!validation.IsAllowed) continue;

                        // Any failure on one file, such as it vanishing or access being denied,
                        // skips that file and moves on.
                        try
                        {
                            var fi = new FileInfo(file);
                            // Age is measured from the UTC last-write time; a timestamp in the
                            // future gives a negative span, so such a file is not stale.
                            if ((DateTime.UtcNow - fi.LastWriteTimeUtc) >= StaleAge)
                            {
                                totalBytes += fi.Length;
                                totalFiles++;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            result.EligibleFilesCount = totalFiles;
            result.EligibleBytes = totalBytes;
            result.Summary = $"{totalFiles} stale cache items ({FormatBytes(totalBytes)})";

            return result;
        }

        /// <summary>
        /// Deletes the same set of files that Scan counts and reports how much was removed; a
        /// missing application still counts as a success with nothing cleaned.
        /// </summary>
        public ApplicationOptimizationResult Optimize(CancellationToken token, Action<string> logProgress)
        {
            var result = new ApplicationOptimizationResult
            {
                ApplicationName = Name,
                Success = true
            };

            if (!IsInstalled())
            {
                return result;
            }

            long totalBytes = 0;
            int totalFiles = 0;

            foreach (var dir in GetTargetCacheDirectories())
            {
                if (token.IsCancellationRequested) break;
                if (!Directory.Exists(dir)) continue;

                // Logged once for each existing directory, before its files are handled, not once
                // per file.
                logProgress?.Invoke($"Optimizing {Name} cached components...");

                try
                {
                    var files = SafetyEngine.EnumerateFilesSafely(dir, "*", true, token);
                    foreach (var file in files)
                    {
                        if (token.IsCancellationRequested) break;

                        var validation = SafetyEngine.Validate(file, SafetyOperationType.DeleteFile, dir);
                        if (!validation.IsAllowed) continue;

                        try
                        {
                            var fi = new FileInfo(file);
                            if ((DateTime.UtcNow - fi.LastWriteTimeUtc) >= StaleAge)
                            {
                                // The size is read before deletion, and the counters change only
                                // after File.Delete returns, so a delete that throws adds nothing
                                // to the totals.
                                long size = fi.Length;
                                File.Delete(file);
                                totalBytes += size;
                                totalFiles++;
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            result.BytesCleaned = totalBytes;
            result.ItemsCleaned = totalFiles;
            result.Details = $"{Name}: {totalFiles} items freed ({FormatBytes(totalBytes)})";

            return result;
        }

        /// <summary>
        /// Uses the engines' formatter so sizes read the same everywhere.
        /// </summary>
        protected static string FormatBytes(long bytes) => EngineResult.FormatBytes(bytes);
    }

    /// <summary>
    /// Counts the browser as installed when its User Data root exists; only the Default profile's
    /// GPUCache is targeted, plus the shared ShaderCache and crash reports.
    /// </summary>
    public class ChromeOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Google Chrome";
        public override string Category => "Browser Cache";

        public override bool IsInstalled()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Directory.Exists(Path.Combine(localApp, "Google", "Chrome", "User Data"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Path.Combine(localApp, "Google", "Chrome", "User Data", "Default", "GPUCache");
            yield return Path.Combine(localApp, "Google", "Chrome", "User Data", "ShaderCache");
            yield return Path.Combine(localApp, "Google", "Chrome", "User Data", "Crashpad", "reports");
        }
    }

    /// <summary>
    /// Same layout as the Chrome optimizer, under the Edge User Data root.
    /// </summary>
    public class EdgeOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Microsoft Edge";
        public override string Category => "Browser Cache";

        public override bool IsInstalled()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Directory.Exists(Path.Combine(localApp, "Microsoft", "Edge", "User Data"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            yield return Path.Combine(localApp, "Microsoft", "Edge", "User Data", "Default", "GPUCache");
            yield return Path.Combine(localApp, "Microsoft", "Edge", "User Data", "ShaderCache");
            yield return Path.Combine(localApp, "Microsoft", "Edge", "User Data", "Crashpad", "reports");
        }
    }

    /// <summary>
    /// Yields two cache folders for every profile folder found under the Profiles directory.
    /// </summary>
    public class FirefoxOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Mozilla Firefox";
        public override string Category => "Browser Cache";

        public override bool IsInstalled()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Directory.Exists(Path.Combine(localApp, "Mozilla", "Firefox", "Profiles"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var profilesDir = Path.Combine(localApp, "Mozilla", "Firefox", "Profiles");
            // Checked again here because the iterator can be run on its own, without IsInstalled.
            if (Directory.Exists(profilesDir))
            {
                string[] profiles = Array.Empty<string>();
                // The listing is done before yielding because C# forbids yield return inside a try
                // that has a catch; if listing fails, the array stays empty and nothing is
                // yielded.
                try { profiles = Directory.GetDirectories(profilesDir); } catch { }
                foreach (var prof in profiles)
                {
                    yield return Path.Combine(prof, "cache2", "entries");
                    yield return Path.Combine(prof, "startupCache");
                }
            }
        }
    }

    /// <summary>
    /// Uses the roaming ApplicationData folder, not LocalApplicationData like the browsers.
    /// </summary>
    public class VSCodeOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Visual Studio Code";
        public override string Category => "Developer Tool";

        public override bool IsInstalled()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Directory.Exists(Path.Combine(appData, "Code", "User"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            yield return Path.Combine(appData, "Code", "Cache");
            yield return Path.Combine(appData, "Code", "CachedData");
            yield return Path.Combine(appData, "Code", "CachedExtensionVSIXs");
            // Log files go too, but only those older than the two-day threshold.
            yield return Path.Combine(appData, "Code", "logs");
        }
    }

    /// <summary>
    /// Every subfolder of Microsoft\VisualStudio is treated as one instance, and its
    /// ComponentModelCache is targeted.
    /// </summary>
    public class VisualStudioOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Visual Studio IDE";
        public override string Category => "Developer IDE";

        public override bool IsInstalled()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            return Directory.Exists(Path.Combine(localApp, "Microsoft", "VisualStudio"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var vsDir = Path.Combine(localApp, "Microsoft", "VisualStudio");
            if (Directory.Exists(vsDir))
            {
                string[] versions = Array.Empty<string>();
                // As with Firefox, the listing sits outside the iterator's yields; failure means
                // no folders.
                try { versions = Directory.GetDirectories(vsDir); } catch { }
                foreach (var ver in versions)
                {
                    yield return Path.Combine(ver, "ComponentModelCache");
                }
            }
        }
    }

    /// <summary>
    /// Installed when any one of the four caches exists; the rest are yielded anyway and skipped by
    /// Scan and Optimize if missing.
    /// </summary>
    public class DeveloperCacheOptimizer : BaseApplicationOptimizer
    {
        public override string Name => "Global Developer Caches (npm / NuGet / pip / Gradle)";
        public override string Category => "Developer Ecosystem";

        public override bool IsInstalled()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            
            return Directory.Exists(Path.Combine(localApp, "npm-cache")) ||
                   Directory.Exists(Path.Combine(localApp, "pip", "cache")) ||
                   Directory.Exists(Path.Combine(localApp, "NuGet", "v3-cache")) ||
                   Directory.Exists(Path.Combine(userProfile, ".gradle", "caches"));
        }

        protected override IEnumerable<string> GetTargetCacheDirectories()
        {
            var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var localApp = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            yield return Path.Combine(localApp, "npm-cache");
            yield return Path.Combine(localApp, "pip", "cache");
            yield return Path.Combine(localApp, "NuGet", "v3-cache");
            // Only the build-cache-1 folder is targeted, although detection checks the wider
            // .gradle\caches folder.
            yield return Path.Combine(userProfile, ".gradle", "caches", "build-cache-1");
        }
    }

    public class ApplicationScanResult
    {
        public string ApplicationName { get; set; }
        /// <summary>
        /// When false, the count fields stay at zero.
        /// </summary>
        public bool IsInstalled { get; set; }
        public int EligibleFilesCount { get; set; }
        public long EligibleBytes { get; set; }
        public string Category { get; set; }
        public string Summary { get; set; }
    }

    public class ApplicationOptimizationResult
    {
        public string ApplicationName { get; set; }
        /// <summary>
        /// Set to true when the run starts and not cleared by the base class.
        /// </summary>
        public bool Success { get; set; }
        public int ItemsCleaned { get; set; }
        public long BytesCleaned { get; set; }
        public string Details { get; set; }
        public string ErrorMessage { get; set; }
    }
}
