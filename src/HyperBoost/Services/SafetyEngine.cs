/*
 * Decides whether a file or directory path may be touched by destructive operations, and walks
 * directory trees without following reparse points. Validate normalizes a path and runs a fixed
 * series of denial checks: self-protection, reparse points, approved-root containment, personal
 * folders, core Windows folders, development folders and extension lists. Directory compaction is
 * handed on to ValidateCompactionTarget, which adds volume, file-system and running-executable
 * checks. Every containment test relies on NormalizeDirectoryPath and IsChildOf. The static
 * constructor fixes the extension and folder sets and the application's own locations once, before
 * any check runs. EnumerateFilesSafely walks a tree lazily and silently, while ScanDirectorySafely
 * walks it eagerly and records every skip in a DirectoryScanResult.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace WinMemoryCleaner.HyperBoost.Services
{
    /// <summary>
    /// Collects the outcome of ScanDirectorySafely. Status starts as Completed and is overwritten
    /// by the scan before it returns.
    /// </summary>
    public class DirectoryScanResult
    {
        public List<string> DiscoveredFiles { get; } = new List<string>();
        public List<string> InaccessibleDirectories { get; } = new List<string>();
        public List<string> SkippedReparsePoints { get; } = new List<string>();
        public List<string> FailedEntries { get; } = new List<string>();
        public List<string> Warnings { get; } = new List<string>();

        public string? RootDirectory { get; set; }
        /// <summary>
        /// Counts directories whose file listing succeeded, whether or not their subdirectories
        /// could then be listed.
        /// </summary>
        public int CompletedDirectories { get; set; }
        public bool IsCancelled { get; set; }
        /// <summary>
        /// Read-only alias of IsCancelled.
        /// </summary>
        public bool WasCancelled => IsCancelled;
        public bool IsComplete { get; set; }
        public Enums.OperationStatus Status { get; set; } = Enums.OperationStatus.Completed;
    }

    public class SafetyValidationResult
    {
        public bool IsAllowed { get; set; }
        public string? NormalizedPath { get; set; }
        public string? Reason { get; set; }

        public static SafetyValidationResult Allowed(string normalizedPath)
        {
            return new SafetyValidationResult { IsAllowed = true, NormalizedPath = normalizedPath };
        }

        /// <summary>
        /// NormalizedPath holds whatever path was at hand when the check failed, which may be the
        /// raw input or null.
        /// </summary>
        public static SafetyValidationResult Denied(string reason, string? rawPath)
        {
            return new SafetyValidationResult { IsAllowed = false, NormalizedPath = rawPath, Reason = reason };
        }
    }

    /// <summary>
    /// Central gatekeeper governing target paths, process safeties, and invalid arguments prior to executing destructive actions.
    /// </summary>
    public static class SafetyEngine
    {
        /// <summary>
        /// The application's base directory with a trailing separator; IsSelfFileOrDirectory
        /// protects everything under it.
        /// </summary>
        private static readonly string SelfDirectory;
        private static readonly string? SelfExecutablePath;
        private static readonly HashSet<string> ProtectedExtensions;
        /// <summary>
        /// Extensions refused for CompactFile. It is a subset of ProtectedExtensions that leaves
        /// out source, project, .bak, .cer, .sys and .drv files.
        /// </summary>
        private static readonly HashSet<string> IneligibleCompactionExtensions;
        /// <summary>
        /// Each segment of a path is matched against these names by IsDevelopmentOrDatabaseAsset,
        /// so a folder with one of these names anywhere in the path blocks the path.
        /// </summary>
        private static readonly HashSet<string> ForbiddenDirectoryNames;
        private static readonly string? AppDataConfigDirectory;

        static SafetyEngine()
        {
            ProtectedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".cs", ".vb", ".fs", ".cpp", ".c", ".h", ".hpp", ".java", ".py", ".ts", ".js", ".jsx", ".tsx", ".go", ".rs", ".php", ".rb", ".swift", ".kt", ".dart",
                ".sln", ".csproj", ".vcxproj", ".fsproj",
                ".mdf", ".ldf", ".ndf", ".db", ".sqlite", ".sqlite3", ".bak",
                ".kdbx", ".pfx", ".cer", ".pem", ".key",
                ".vhd", ".vhdx", ".vmdk", ".vdi", ".qcow2",
                ".sys", ".drv"
            };

            IneligibleCompactionExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".mdf", ".ldf", ".ndf", ".db", ".sqlite", ".sqlite3", ".vhd", ".vhdx", ".vmdk", ".vdi", ".qcow2", ".kdbx", ".pfx", ".pem", ".key"
            };

            ForbiddenDirectoryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                ".git", ".svn", ".hg", ".vs", "node_modules", "packages", ".idea", ".vscode"
            };

            // If reading the executable path or a special folder throws, the fallback still
            // protects the base directory, or all of C:\ when no base directory is known. It drops
            // the executable and configuration checks, which are skipped while their fields are
            // null.
            try
            {
                string? baseDir = AppDomain.CurrentDomain.BaseDirectory;
                SelfDirectory = NormalizeDirectoryPath(baseDir);
                SelfExecutablePath = Process.GetCurrentProcess().MainModule?.FileName;
                // Configuration folder under the roaming application data directory; every path
                // inside it is self-protected.
                AppDataConfigDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorroTra");
            }
            catch
            {
                string? baseDir = AppDomain.CurrentDomain.BaseDirectory;
                SelfDirectory = NormalizeDirectoryPath(baseDir ?? @"C:\");
                SelfExecutablePath = null;
                AppDataConfigDirectory = null;
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned. On success NormalizedPath
        /// holds the full path from Path.GetFullPath, which callers should act on instead of the
        /// raw input.
        /// </summary>
        public static SafetyValidationResult Validate(string? path, SafetyOperationType operationType, string? approvedRoot = null)
        {
            if (string.IsNullOrWhiteSpace(path)) return SafetyValidationResult.Denied("Path is null or empty.", path);

            string normalized;
            try
            {
                // GetFullPath resolves relative segments such as "..", so the prefix checks below
                // see the real target. It throws on malformed paths, which are turned into a
                // denial.
                normalized = Path.GetFullPath(path);
            }
            catch (Exception ex)
            {
                return SafetyValidationResult.Denied($"Path normalization failed: {ex.Message}", path);
            }

            if (IsSelfFileOrDirectory(normalized)) return SafetyValidationResult.Denied("Target is inside HyperBoost application directory or configuration storage (Self-Protection).", normalized);
            // A path whose attributes cannot be read is reported as a reparse point by
            // IsReparsePoint, so it is denied here too.
            if (IsReparsePoint(normalized)) return SafetyValidationResult.Denied("Target is a reparse point or junction.", normalized);

            // Containment includes the root itself because IsChildOf appends a separator to the
            // child. With root D:\Cache, both D:\Cache and D:\Cache\a pass. D:\CacheOld becomes
            // D:\CacheOld\, which does not start with D:\Cache\, so it is denied.
            if (!string.IsNullOrEmpty(approvedRoot))
            {
                string normalizedRoot = NormalizeDirectoryPath(approvedRoot);
                if (!IsChildOf(normalized, normalizedRoot)) return SafetyValidationResult.Denied($"Target path escapes approved root {normalizedRoot}.", normalized);
            }

            if (IsUserPersonalFolder(normalized)) return SafetyValidationResult.Denied("Target is inside a user personal folder (Documents, Desktop, Downloads, Photos, etc.).", normalized);
            if (IsWindowsCoreDirectory(normalized)) return SafetyValidationResult.Denied("Target is inside a critical Windows system directory (System32, SysWOW64, Boot).", normalized);
            if (IsDevelopmentOrDatabaseAsset(normalized)) return SafetyValidationResult.Denied("Target contains source code, git repository, or database files.", normalized);

            // Extension rules apply only to their own operation type. Any other type that passes
            // the general checks is allowed whatever its extension.
            if (operationType == SafetyOperationType.DeleteFile)
            {
                string ext = Path.GetExtension(normalized);
                if (ProtectedExtensions.Contains(ext)) return SafetyValidationResult.Denied($"File extension '{ext}' is protected from deletion.", normalized);
            }

            if (operationType == SafetyOperationType.CompactFile)
            {
                string ext = Path.GetExtension(normalized);
                if (IneligibleCompactionExtensions.Contains(ext)) return SafetyValidationResult.Denied($"File extension '{ext}' is not eligible for compaction (database/VM safety policy).", normalized);
            }

            if (operationType == SafetyOperationType.CompactDirectory)
            {
                // The normalized path is passed on, so compaction targets repeat the self, reparse
                // and root checks and then go through the volume and process checks.
                return ValidateCompactionTarget(normalized, approvedRoot);
            }

            return SafetyValidationResult.Allowed(normalized);
        }

        /// <summary>
        /// Can be called directly as well as from Validate. The directory must exist and must not
        /// be a volume root. It must sit on a ready, fixed, NTFS volume, and no running executable
        /// may come from inside it.
        /// </summary>
        public static SafetyValidationResult ValidateCompactionTarget(string? directoryPath, string? approvedRoot = null)
        {
            if (string.IsNullOrWhiteSpace(directoryPath)) return SafetyValidationResult.Denied("Compaction target path is null or empty.", directoryPath);

            string normalized;
            try
            {
                normalized = Path.GetFullPath(directoryPath);
            }
            catch (Exception ex)
            {
                return SafetyValidationResult.Denied($"Path normalization failed: {ex.Message}", directoryPath);
            }

            if (!Directory.Exists(normalized))
            {
                return SafetyValidationResult.Denied("Target directory does not exist or is inaccessible.", normalized);
            }

            // For D:\ both sides normalize to D:\, so the target is refused; for D:\Games the root
            // D:\ differs and checking continues.
            string? volumeRoot = Path.GetPathRoot(normalized);
            if (!string.IsNullOrEmpty(volumeRoot) && string.Equals(NormalizeDirectoryPath(volumeRoot), NormalizeDirectoryPath(normalized), StringComparison.OrdinalIgnoreCase))
            {
                return SafetyValidationResult.Denied("Volume root directory cannot be targeted directly for compaction.", normalized);
            }

            if (IsSelfFileOrDirectory(normalized)) return SafetyValidationResult.Denied("Target is inside HyperBoost application directory or configuration storage (Self-Protection).", normalized);
            if (IsReparsePoint(normalized)) return SafetyValidationResult.Denied("Target is a reparse point or junction.", normalized);

            try
            {
                // Any failure while querying the volume, including an unsupported root, is caught
                // below and denies the target.
                var driveInfo = new DriveInfo(volumeRoot!);
                if (!driveInfo.IsReady) return SafetyValidationResult.Denied($"Volume '{driveInfo.Name}' is not ready.", normalized);

                if (driveInfo.DriveType != DriveType.Fixed)
                {
                    return SafetyValidationResult.Denied($"Volume '{driveInfo.Name}' is not an eligible fixed local drive (DriveType: {driveInfo.DriveType}). Removable, network, and virtual drives are excluded.", normalized);
                }

                // The file system is compared by name, so any format other than NTFS is refused.
                string? format = driveInfo.DriveFormat;
                if (!string.Equals(format, "NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    return SafetyValidationResult.Denied($"Filesystem '{format}' on volume '{driveInfo.Name}' does not support native NTFS compaction. NTFS filesystem is required.", normalized);
                }
            }
            catch (Exception ex)
            {
                return SafetyValidationResult.Denied($"Volume filesystem validation failed: {ex.Message}", normalized);
            }

            if (!string.IsNullOrEmpty(approvedRoot))
            {
                string normalizedRoot = NormalizeDirectoryPath(approvedRoot);
                if (!IsChildOf(normalized, normalizedRoot) && !string.Equals(NormalizeDirectoryPath(normalized), normalizedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    return SafetyValidationResult.Denied($"Target path escapes approved root boundary '{normalizedRoot}'.", normalized);
                }
            }

            if (IsWindowsCoreDirectory(normalized)) return SafetyValidationResult.Denied("Target is inside a critical Windows system directory.", normalized);
            if (IsUserPersonalFolder(normalized)) return SafetyValidationResult.Denied("Target is inside a user personal folder.", normalized);
            if (IsDevelopmentOrDatabaseAsset(normalized)) return SafetyValidationResult.Denied("Target contains source code, git repository, or database files.", normalized);

            // Scans the whole tree for executables and every running process, so it runs last,
            // after all cheaper denials.
            var state = GetDirectoryProcessState(normalized);
            if (state == DirectoryProcessState.Running) return SafetyValidationResult.Denied("Target contains an active running process executable.", normalized);
            // Unknown is denied as well as Running. If the executables could not be listed, or a
            // process with a matching name could not be inspected, the directory is refused.
            if (state == DirectoryProcessState.Unknown) return SafetyValidationResult.Denied("Target process state cannot be verified safely (access denied on candidate process). Mutation aborted.", normalized);

            return SafetyValidationResult.Allowed(normalized);
        }

        public enum DirectoryProcessState { Safe, Running, Unknown }

        /// <summary>
        /// Collects every .exe name under the directory, without extension to match
        /// Process.ProcessName. For each running process with such a name it then checks whether
        /// the main module path lies inside the directory. A confirmed match returns Running at
        /// once. Otherwise any process whose module path could not be read makes the result
        /// Unknown. A missing directory, or one without executables, is Safe.
        /// </summary>
        public static DirectoryProcessState GetDirectoryProcessState(string? directoryPath)
        {
            if (string.IsNullOrEmpty(directoryPath) || !Directory.Exists(directoryPath)) return DirectoryProcessState.Safe;

            string normalizedDir = NormalizeDirectoryPath(directoryPath);
            HashSet<string>? exeNames = null;
            try
            {
                // Any listing error anywhere in the tree, such as one unreadable subfolder, makes
                // the whole state Unknown.
                string[] exes = Directory.GetFiles(normalizedDir, "*.exe", SearchOption.AllDirectories);
                if (exes.Length > 0)
                {
                    exeNames = new HashSet<string>(exes.Select(f => Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase);
                }
            }
            catch
            {
                return DirectoryProcessState.Unknown;
            }

            if (exeNames == null || exeNames.Count == 0) return DirectoryProcessState.Safe;

            try
            {
                Process[] procs = Process.GetProcesses();
                bool accessDeniedOccurred = false;
                foreach (var p in procs)
                {
                    try
                    {
                        string? pName = null;
                        try { pName = p.ProcessName; } catch { }
                        // The name filter limits the costly MainModule read to processes that
                        // could have been started from this tree. A process whose name cannot be
                        // read is skipped.
                        if (string.IsNullOrEmpty(pName) || !exeNames.Contains(pName))
                        {
                            continue;
                        }

                        string? procPath = null;
                        try
                        {
                            procPath = p.MainModule?.FileName;
                        }
                        catch
                        {
                            // Sets the flag but keeps scanning, since a later process may still
                            // prove Running, which outranks Unknown.
                            accessDeniedOccurred = true;
                        }

                        if (!string.IsNullOrEmpty(procPath) && IsChildOf(procPath, normalizedDir))
                        {
                            // Disposes every process in the snapshot before returning early,
                            // because the per-item disposal in the loop only reaches processes
                            // already visited.
                            foreach (var other in procs) other.Dispose();
                            return DirectoryProcessState.Running;
                        }
                    }
                    catch { }
                    finally
                    {
                        try { p?.Dispose(); } catch { }
                    }
                }
                if (accessDeniedOccurred) return DirectoryProcessState.Unknown;
                return DirectoryProcessState.Safe;
            }
            catch
            {
                return DirectoryProcessState.Unknown;
            }
        }

        /// <summary>
        /// Treats Unknown as not running; Validate goes through GetDirectoryProcessState directly
        /// so that Unknown is denied.
        /// </summary>
        public static bool IsDirectoryOfRunningProcess(string? directoryPath)
        {
            return GetDirectoryProcessState(directoryPath) == DirectoryProcessState.Running;
        }

        /// <summary>
        /// The executable match compares the path text exactly, ignoring case. The two folder
        /// checks go through IsChildOf, which normalizes the path first.
        /// </summary>
        public static bool IsSelfFileOrDirectory(string? path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (!string.IsNullOrEmpty(SelfExecutablePath) && string.Equals(path, SelfExecutablePath, StringComparison.OrdinalIgnoreCase)) return true;
            if (!string.IsNullOrEmpty(SelfDirectory) && IsChildOf(path, SelfDirectory)) return true;
            if (!string.IsNullOrEmpty(AppDataConfigDirectory) && IsChildOf(path, AppDataConfigDirectory)) return true;
            return false;
        }

        /// <summary>
        /// Both paths are made absolute and given a trailing separator before a case-insensitive
        /// prefix test. As a result a path counts as a child of itself, while sibling folders that
        /// share a name prefix do not match. GetFullPath can throw on malformed input, and this
        /// method does not catch it.
        /// </summary>
        public static bool IsChildOf(string? childPath, string? parentPath)
        {
            if (string.IsNullOrEmpty(childPath) || string.IsNullOrEmpty(parentPath)) return false;

            string normalizedParent = NormalizeDirectoryPath(parentPath);
            string normalizedChild = Path.GetFullPath(childPath);

            if (!normalizedChild.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !normalizedChild.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalizedChild += Path.DirectorySeparatorChar;
            }

            return normalizedChild.StartsWith(normalizedParent, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns an absolute path ending in a separator, or empty for null or empty input. For
        /// example, C:\Temp and C:\Temp\ both become C:\Temp\, which keeps equality and prefix
        /// tests consistent.
        /// </summary>
        public static string NormalizeDirectoryPath(string? path)
        {
            if (string.IsNullOrEmpty(path)) return string.Empty;
            string normalized = Path.GetFullPath(path);
            if (!normalized.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) &&
                !normalized.EndsWith(Path.AltDirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                normalized += Path.DirectorySeparatorChar;
            }
            return normalized;
        }

        /// <summary>
        /// Returns false for a path that does not exist, including null. Returns true when
        /// attributes cannot be read, so callers skip or deny what they cannot inspect.
        /// </summary>
        public static bool IsReparsePoint(string? path)
        {
            try
            {
                if (File.Exists(path) || Directory.Exists(path))
                {
                    return (File.GetAttributes(path) & FileAttributes.ReparsePoint) == FileAttributes.ReparsePoint;
                }
            }
            catch
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Lazy breadth-first walk: nothing runs until the caller iterates. Directory errors,
        /// reparse points and cancellation skip or end work without raising or reporting anything.
        /// A directory's files are yielded before its subdirectories are listed.
        /// </summary>
        public static IEnumerable<string> EnumerateFilesSafely(string? rootDir, string? searchPattern = "*", bool recursive = true, CancellationToken token = default)
        {
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir)) yield break;

            string normalizedRoot = NormalizeDirectoryPath(rootDir);
            var queue = new Queue<string>();
            queue.Enqueue(rootDir);

            while (queue.Count > 0)
            {
                if (token.IsCancellationRequested) yield break;
                string currentDir = queue.Dequeue();

                if (IsReparsePoint(currentDir)) continue;
                // Every dequeued directory is rechecked against the root, so only the root and
                // folders beneath it are ever listed.
                if (!IsChildOf(currentDir, normalizedRoot) && !string.Equals(NormalizeDirectoryPath(currentDir), normalizedRoot, StringComparison.OrdinalIgnoreCase)) continue;

                string[]? files = null;
                try
                {
                    files = Directory.GetFiles(currentDir, searchPattern!, SearchOption.TopDirectoryOnly);
                }
                catch
                {
                    continue;
                }

                if (files != null)
                {
                    foreach (var file in files)
                    {
                        if (token.IsCancellationRequested) yield break;
                        if (IsReparsePoint(file)) continue;
                        yield return file;
                    }
                }

                if (recursive)
                {
                    string[]? subDirs = null;
                    try
                    {
                        subDirs = Directory.GetDirectories(currentDir);
                    }
                    catch
                    {
                        // If the subfolders cannot be listed, this directory's files have already
                        // been yielded and only the deeper levels are lost.
                        continue;
                    }

                    if (subDirs != null)
                    {
                        foreach (var sub in subDirs)
                        {
                            try
                            {
                                if (IsReparsePoint(sub)) continue;
                                queue.Enqueue(sub);
                            }
                            catch { }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Performs the same walk as EnumerateFilesSafely, but eagerly. It records each skipped or
        /// failed entry so callers can tell a full scan from a partial one.
        /// </summary>
        public static DirectoryScanResult ScanDirectorySafely(string? rootDir, string? searchPattern = "*", bool recursive = true, CancellationToken token = default)
        {
            var result = new DirectoryScanResult { RootDirectory = rootDir };
            if (string.IsNullOrWhiteSpace(rootDir) || !Directory.Exists(rootDir))
            {
                result.Status = Enums.OperationStatus.Failed;
                result.IsComplete = false;
                result.Warnings.Add($"Root directory does not exist or is invalid: '{rootDir}'.");
                return result;
            }

            string normalizedRoot;
            try
            {
                normalizedRoot = NormalizeDirectoryPath(rootDir);
            }
            catch (Exception ex)
            {
                result.Status = Enums.OperationStatus.Failed;
                result.IsComplete = false;
                result.FailedEntries.Add(rootDir);
                result.Warnings.Add($"Failed to normalize root path: {ex.Message}");
                return result;
            }

            var dirs = new Queue<string>();
            dirs.Enqueue(rootDir);

            while (dirs.Count > 0)
            {
                // Cancellation returns immediately with what was found so far, marked Cancelled
                // and incomplete.
                if (token.IsCancellationRequested)
                {
                    result.IsCancelled = true;
                    result.IsComplete = false;
                    result.Status = Enums.OperationStatus.Cancelled;
                    return result;
                }

                string dir = dirs.Dequeue();
                if (IsReparsePoint(dir))
                {
                    result.SkippedReparsePoints.Add(dir);
                    continue;
                }

                if (!IsChildOf(dir, normalizedRoot) && !string.Equals(NormalizeDirectoryPath(dir), normalizedRoot, StringComparison.OrdinalIgnoreCase))
                {
                    result.FailedEntries.Add(dir);
                    result.Warnings.Add($"Directory '{dir}' is outside approved root boundary '{normalizedRoot}'. Skipped.");
                    continue;
                }

                string[]? files = null;
                try
                {
                    files = Directory.GetFiles(dir, searchPattern!, SearchOption.TopDirectoryOnly);
                }
                catch (UnauthorizedAccessException)
                {
                    // Access-denied directories go to InaccessibleDirectories; any other error
                    // goes to FailedEntries with a warning, and in both cases the directory's
                    // subfolders are not visited.
                    result.InaccessibleDirectories.Add(dir);
                    continue;
                }
                catch (Exception ex)
                {
                    result.FailedEntries.Add(dir);
                    result.Warnings.Add($"Error accessing files in '{dir}': {ex.Message}");
                    continue;
                }

                if (files != null)
                {
                    foreach (var f in files)
                    {
                        if (token.IsCancellationRequested)
                        {
                            result.IsCancelled = true;
                            result.IsComplete = false;
                            result.Status = Enums.OperationStatus.Cancelled;
                            return result;
                        }

                        if (IsReparsePoint(f))
                        {
                            result.SkippedReparsePoints.Add(f);
                            continue;
                        }

                        result.DiscoveredFiles.Add(f);
                    }
                }
                // Incremented once the file listing has succeeded, even if the subfolder listing
                // then fails. A directory can therefore be counted here and also appear as
                // inaccessible.
                result.CompletedDirectories++;

                if (recursive)
                {
                    string[]? subDirs = null;
                    try
                    {
                        subDirs = Directory.GetDirectories(dir);
                    }
                    catch (UnauthorizedAccessException)
                    {
                        result.InaccessibleDirectories.Add(dir);
                        continue;
                    }
                    catch (Exception ex)
                    {
                        result.FailedEntries.Add(dir);
                        result.Warnings.Add($"Error accessing subdirectories in '{dir}': {ex.Message}");
                        continue;
                    }

                    if (subDirs != null)
                    {
                        foreach (var sub in subDirs)
                        {
                            try
                            {
                                if (IsReparsePoint(sub))
                                {
                                    result.SkippedReparsePoints.Add(sub);
                                    continue;
                                }
                                dirs.Enqueue(sub);
                            }
                            catch
                            {
                                result.FailedEntries.Add(sub);
                            }
                        }
                    }
                }
            }

            if (result.IsCancelled)
            {
                result.Status = Enums.OperationStatus.Cancelled;
                result.IsComplete = false;
            }
            else if (result.InaccessibleDirectories.Count > 0 || result.FailedEntries.Count > 0 || result.SkippedReparsePoints.Count > 0)
            {
                // Any skip makes the scan incomplete, even a single reparse point. For example, 3
                // files found with one junction skipped gives PartialSuccess, while no files found
                // with one unreadable folder gives Skipped.
                result.IsComplete = false;
                result.Status = result.DiscoveredFiles.Count > 0 ? Enums.OperationStatus.PartialSuccess : Enums.OperationStatus.Skipped;
            }
            else
            {
                // Completed only when every directory was read and nothing was skipped; an empty
                // tree also ends here.
                result.IsComplete = true;
                result.Status = Enums.OperationStatus.Completed;
            }

            return result;
        }

        private static bool IsUserPersonalFolder(string path)
        {
            // Built fresh on each call from the current user's special folders; Downloads is
            // derived from the profile path. Each folder blocks itself and everything beneath it,
            // and folders the system reports as empty are ignored.
            string[] personalFolders = new[]
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
            };

            foreach (var personalPath in personalFolders)
            {
                if (!string.IsNullOrEmpty(personalPath) && IsChildOf(path, personalPath)) return true;
            }
            return false;
        }

        /// <summary>
        /// Also blocks the Windows directory itself and any volume root such as D:\. Other folders
        /// under the Windows directory are blocked only when they lie in one of the five listed
        /// subfolders.
        /// </summary>
        private static bool IsWindowsCoreDirectory(string path)
        {
            string? windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            if (string.IsNullOrEmpty(windowsDir)) return false;

            string normalizedTarget = NormalizeDirectoryPath(path);
            string normalizedWindows = NormalizeDirectoryPath(windowsDir);

            if (string.Equals(normalizedTarget, normalizedWindows, StringComparison.OrdinalIgnoreCase)) return true;

            string? root = Path.GetPathRoot(path);
            if (!string.IsNullOrEmpty(root) && string.Equals(NormalizeDirectoryPath(root), normalizedTarget, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string[] coreDirs = new[]
            {
                Path.Combine(windowsDir, "System32"),
                Path.Combine(windowsDir, "SysWOW64"),
                Path.Combine(windowsDir, "Boot"),
                Path.Combine(windowsDir, "WinSxS"),
                Path.Combine(windowsDir, "assembly")
            };

            foreach (var core in coreDirs)
            {
                string normalizedCore = NormalizeDirectoryPath(core);
                if (string.Equals(normalizedTarget, normalizedCore, StringComparison.OrdinalIgnoreCase) || IsChildOf(path, core))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks only at path segments, never at file contents. D:\work\node_modules\lib matches
        /// because one segment equals node_modules, while D:\work\node_modules_old does not.
        /// </summary>
        private static bool IsDevelopmentOrDatabaseAsset(string path)
        {
            string[] segments = path.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var segment in segments)
            {
                if (ForbiddenDirectoryNames.Contains(segment)) return true;
            }
            return false;
        }

        /// <summary>
        /// Determines if a process name is protected from termination.
        /// Delegates entirely to ProcessSafetyPolicy as the single source of truth.
        /// </summary>
        public static bool IsProtectedProcess(string? processName)
        {
            // A null name becomes empty, which IsProcessNameProtected reports as protected.
            return ProcessSafetyPolicy.IsProcessNameProtected(processName ?? string.Empty);
        }
    }
}
