/*
 * Describes which optimization steps a boost run should perform, under which performance profile,
 * and whether it only simulates. Five static factories return preset combinations of the step
 * flags. Name and Description derive display text from IsDryRun first and Profile second. A plain
 * new instance uses the Balanced profile with every step enabled except maintenance, and is not a
 * dry run.
 */
using System.Collections.Generic;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost;

public class HyperBoostPlan
{
    public PerformanceProfile Profile { get; set; } = PerformanceProfile.Balanced;
    public bool RunStorage { get; set; } = true;
    public bool RunCache { get; set; } = true;
    public bool RunMemory { get; set; } = true;
    public bool RunProcessPriority { get; set; } = true;
    public bool RunAppOptimization { get; set; } = true;
    public bool RunCompactStorage { get; set; } = true;
    public bool RunCompactApps { get; set; } = true;
    public bool RunCompactOsAssessment { get; set; } = true;
    /// <summary>
    /// RunMaintenance and IsDryRun default to false.
    /// </summary>
    public bool RunMaintenance { get; set; }
    public bool IsDryRun { get; set; }
    /// <summary>
    /// Starts as an empty list rather than null, and none of the factories fill it.
    /// </summary>
    public List<string> SelectedDriveLetters { get; set; } = new();

    /// <summary>
    /// IsDryRun takes precedence over the profile, so DryRun() gets "Dry Run" even though it sets
    /// Balanced. Any profile other than Light or Deep gets the balanced text.
    /// </summary>
    public string Name => IsDryRun ? "Dry Run" : Profile switch
    {
        PerformanceProfile.Light => "Quick Boost",
        PerformanceProfile.Deep => "Deep Clean",
        _ => "Balanced Boost"
    };

    public string Description => IsDryRun ? "Simulate optimization and estimate reclaimed storage" : Profile switch
    {
        PerformanceProfile.Light => "Working sets & fast cache cleanup",
        PerformanceProfile.Deep => "Aggressive memory, DISM & disk compaction",
        _ => "Balanced memory, cache & process optimization"
    };

    /// <summary>
    /// Keeps the five basic steps and turns off every compaction, OS assessment and maintenance
    /// step.
    /// </summary>
    public static HyperBoostPlan QuickBoost() => new()
    {
        Profile = PerformanceProfile.Light,
        RunStorage = true, RunCache = true, RunMemory = true, RunProcessPriority = true, RunAppOptimization = true,
        RunCompactStorage = false, RunCompactApps = false, RunMaintenance = false, RunCompactOsAssessment = false
    };

    /// <summary>
    /// Differs from a default-constructed plan only in turning RunCompactApps off.
    /// </summary>
    public static HyperBoostPlan BalancedBoost() => new()
    {
        Profile = PerformanceProfile.Balanced,
        RunStorage = true, RunCache = true, RunMemory = true, RunProcessPriority = true, RunAppOptimization = true,
        RunCompactStorage = true, RunCompactApps = false, RunMaintenance = false, RunCompactOsAssessment = true
    };

    public static HyperBoostPlan FullClean() => new()
    {
        Profile = PerformanceProfile.Deep,
        RunStorage = true, RunCache = true, RunMemory = true, RunProcessPriority = true, RunAppOptimization = true,
        RunCompactStorage = true, RunCompactApps = true, RunMaintenance = true, RunCompactOsAssessment = true
    };

    /// <summary>
    /// RunMemory is the only step flag left true.
    /// </summary>
    public static HyperBoostPlan MemoryOnly() => new()
    {
        Profile = PerformanceProfile.Light,
        RunStorage = false, RunCache = false, RunMemory = true, RunProcessPriority = false, RunAppOptimization = false,
        RunCompactStorage = false, RunCompactApps = false, RunMaintenance = false, RunCompactOsAssessment = false
    };

    /// <summary>
    /// Has the same step flags as FullClean, all true, but uses the Balanced profile and sets
    /// IsDryRun.
    /// </summary>
    public static HyperBoostPlan DryRun() => new()
    {
        IsDryRun = true,
        Profile = PerformanceProfile.Balanced,
        RunStorage = true, RunCache = true, RunMemory = true, RunProcessPriority = true, RunAppOptimization = true,
        RunCompactStorage = true, RunCompactApps = true, RunMaintenance = true, RunCompactOsAssessment = true
    };
}
