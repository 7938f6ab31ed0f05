using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.Tests;

public class SafetyEngineTests
{
    [Fact]
    public void DeletionIsRefusedOutsideTheRootInForbiddenFoldersAndForProtectedFiles()
    {
        using var folder = new TempFolder();
        // Files are deletable only under this root; "other" is a sibling of it.
        string root = Path.Combine(folder.Path, "cache");
        string cacheFile = folder.File("cache/blob.tmp", TimeSpan.Zero);
        string outside = folder.File("other/blob.tmp", TimeSpan.Zero);

        Assert.True(SafetyEngine.Validate(cacheFile, SafetyOperationType.DeleteFile, root).IsAllowed);
        Assert.False(SafetyEngine.Validate(outside, SafetyOperationType.DeleteFile, root).IsAllowed);
        // This path starts under root but climbs out with "..", so it must be refused once
        // resolved.
        Assert.False(SafetyEngine.Validate(Path.Combine(root, "..", "other", "blob.tmp"), SafetyOperationType.DeleteFile, root).IsAllowed);
        // Version-control and package folders are refused even inside the root.
        Assert.False(SafetyEngine.Validate(folder.File("cache/.git/index", TimeSpan.Zero), SafetyOperationType.DeleteFile, root).IsAllowed);
        Assert.False(SafetyEngine.Validate(folder.File("cache/node_modules/x.tmp", TimeSpan.Zero), SafetyOperationType.DeleteFile, root).IsAllowed);

        // Protected extensions are refused for deletion only.
        string database = folder.File("cache/state.db", TimeSpan.Zero);
        var denied = SafetyEngine.Validate(database, SafetyOperationType.DeleteFile, root);
        Assert.False(denied.IsAllowed);
        Assert.Contains(".db", denied.Reason);
        Assert.True(SafetyEngine.Validate(database, SafetyOperationType.Enumerate, root).IsAllowed);
    }

    [Fact]
    public void SymbolicLinksAreSkippedAndLeaveAScanIncomplete()
    {
        using var folder = new TempFolder();
        string root = Path.Combine(folder.Path, "cache");
        string real = folder.File("cache/real.tmp", TimeSpan.Zero);
        string target = folder.File("elsewhere/keep.txt", TimeSpan.Zero);
        string fileLink = Path.Combine(root, "link.tmp");
        // Both links point outside the root; enumeration must not follow either of them.
        File.CreateSymbolicLink(fileLink, target);
        Directory.CreateSymbolicLink(Path.Combine(root, "dirlink"), Path.GetDirectoryName(target)!);

        Assert.Equal(new[] { real }, SafetyEngine.EnumerateFilesSafely(root).ToArray());
        Assert.False(SafetyEngine.Validate(fileLink, SafetyOperationType.DeleteFile, root).IsAllowed);

        var scan = SafetyEngine.ScanDirectorySafely(root);
        Assert.False(scan.IsComplete);
        // The file link and the directory link are each reported as skipped, and any skip makes
        // the scan incomplete.
        Assert.Equal(2, scan.SkippedReparsePoints.Count);
        Assert.Equal(new[] { real }, scan.DiscoveredFiles);
    }

    [Fact]
    public void CompactionIsRefusedOffNtfs()
    {
        using var folder = new TempFolder();
        folder.File("app/program.dll", TimeSpan.Zero);

        // The test folder sits under /tmp, which is expected not to be NTFS.
        var result = SafetyEngine.ValidateCompactionTarget(Path.Combine(folder.Path, "app"));

        Assert.False(result.IsAllowed);
        Assert.Contains("NTFS", result.Reason);
    }
}
