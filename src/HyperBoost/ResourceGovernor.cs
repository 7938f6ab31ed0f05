using System;
using System.Diagnostics;
using System.Threading;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;
using WinMemoryCleaner.HyperBoost.Services;

namespace WinMemoryCleaner.HyperBoost;

/// <summary>
/// Adaptive backpressure controller that continuously samples system health
/// and itself. When the machine is busy or HyperBoost's own footprint grows,
/// it inserts pauses between units of work. This makes CPU/IO/memory usage a
/// consequence of the machine's capacity, not an arbitrary fixed cap.
/// </summary>
public sealed class ResourceGovernor : IDisposable
{
    /// <summary>
    /// Limits on HyperBoost's own use; exceeding either one moves the state to Throttled.
    /// </summary>
    private const double MaxSelfCpuPercent = 15;
    /// <summary>
    /// 150 × 1024 × 1024 = 157,286,400 bytes.
    /// </summary>
    private const long MaxSelfWorkingSetBytes = 150L * 1024 * 1024;
    private const double SystemCpuSpikeCeiling = 80;
    private const double DiskActiveCeiling = 85;
    private const double DiskQueueCeiling = 4;

    private readonly Process _selfProcess = Process.GetCurrentProcess();
    private readonly DiskPressureMonitor _diskMonitor = new();
    private DateTime _lastSelfCpuCheck = DateTime.MinValue;
    private TimeSpan _lastSelfCpuTime = TimeSpan.Zero;

    private static readonly int LogicalCores = Math.Max(1, Environment.ProcessorCount);

    // Manual pause support — lets the user pause a running optimization cycle
    private readonly ManualResetEventSlim _pauseEvent = new(initialState: true);
    /// <summary>
    /// The last self CPU reading, reused for 250 ms between samples.
    /// </summary>
    private double _cachedSelfCpuPercent;
    /// <summary>
    /// Volatile so that a pause set on one thread is seen by worker threads without a lock.
    /// </summary>
    private volatile bool _isUserPaused;
    public bool IsPaused => _isUserPaused;

    /// <summary>Manually pauses the governor. Engine workers will suspend before doing new work.</summary>
    public void Pause()
    {
        _isUserPaused = true;
        _pauseEvent.Reset();
    }

    /// <summary>Resumes the governor after a manual pause.</summary>
    public void Resume()
    {
        _isUserPaused = false;
        _pauseEvent.Set();
    }

    /// <summary>Samples the current system load and HyperBoost's own footprint.</summary>
    public ResourceSnapshot CaptureSnapshot()
    {
        var snapshot = new ResourceSnapshot
        {
            Timestamp = DateTime.UtcNow,
            SystemCpuPercent = GlobalHardwareMonitor.Instance?.CpuUsagePercentage ?? 0,
            HyperBoostCpuPercent = MeasureSelfCpu(),
            HyperBoostWorkingSetBytes = MeasureSelfWorkingSet()
        };

        // If memory status cannot be read, the memory fields keep their defaults and the snapshot
        // is still returned.
        try
        {
            var mem = new Structs.Windows.MemoryStatusEx();
            if (NativeMethods.GlobalMemoryStatusEx(mem))
            {
                snapshot.TotalMemoryBytes = mem.TotalPhys;
                snapshot.AvailableMemoryBytes = mem.AvailPhys;
                snapshot.MemoryUsedPercent = mem.MemoryLoad;
            }
        }
        catch { }

        var diskSample = _diskMonitor.SampleMetrics();
        snapshot.DiskActivePercent = diskSample.ActivePercent;
        snapshot.DiskReadBytesPerSecond = diskSample.ReadBytesPerSecond;
        snapshot.DiskWriteBytesPerSecond = diskSample.WriteBytesPerSecond;
        snapshot.DiskQueuePressure = diskSample.QueuePressure;

        var power = PowerPolicy.GetPowerInfo();
        snapshot.BatteryPercent = power.BatteryPercent;
        snapshot.IsOnAc = power.IsOnAc;
        snapshot.IsUserIdle = UserActivityMonitor.IsUserIdle(45000);
        snapshot.IsFullscreen = UserActivityMonitor.IsFullscreenOrGaming();
        snapshot.ThermalState = "Thermal monitoring unavailable";

        snapshot.State = EvaluateState(snapshot, power);
        return snapshot;
    }

    /// <summary>
    /// Checked in priority order: user pause, critical battery, hard pause, throttle limits, then
    /// battery power or an active user. A critical battery outranks fullscreen, and any throttle
    /// limit outranks running on battery.
    /// </summary>
    private GovernorState EvaluateState(ResourceSnapshot s, PowerPolicy.PowerInfo power)
    {
        if (_isUserPaused)
            return GovernorState.Paused;

        if (power.IsCriticalBattery)
            return GovernorState.Critical;

        // Hard pause at fullscreen, disk activity of at least 95% or a queue of at least 8. The
        // lower limits of 85% and 4 only throttle.
        if (s.IsFullscreen || s.DiskActivePercent >= 95 || s.DiskQueuePressure >= 8)
            return GovernorState.Paused;

        if (s.SystemCpuPercent >= SystemCpuSpikeCeiling ||
            s.HyperBoostCpuPercent > MaxSelfCpuPercent ||
            s.DiskActivePercent >= DiskActiveCeiling ||
            s.DiskQueuePressure >= DiskQueueCeiling ||
            s.HyperBoostWorkingSetBytes > MaxSelfWorkingSetBytes)
        {
            return GovernorState.Throttled;
        }

        // Balanced needs AC power and an idle user; otherwise the state is LowImpact.
        if (!s.IsOnAc || !s.IsUserIdle)
            return GovernorState.LowImpact;

        return GovernorState.Balanced;
    }

    /// <summary>
    /// Pauses proportionally to current pressure when the system is under
    /// load. Returns false if cancellation was requested so callers can bail
    /// out promptly instead of sleeping the full duration.
    /// </summary>
    public bool Throttle(CancellationToken token)
    {
        if (token.IsCancellationRequested) return false;

        // Block until the user unpauses — but keep checking for cancellation
        while (_pauseEvent.IsSet == false)
        {
            if (token.WaitHandle.WaitOne(200)) return false;
        }

        var snapshot = CaptureSnapshot();
        // Pause length per state. Balanced and Unknown get 30 ms.
        int pauseMs = snapshot.State switch
        {
            GovernorState.Critical => 1200,
            GovernorState.Paused => 800,
            GovernorState.Throttled => 400,
            GovernorState.LowImpact => 150,
            _ => 30
        };

        // Own CPU above 15% adds 350 ms. For example, Throttled then waits 400 + 350 = 750 ms.
        if (snapshot.HyperBoostCpuPercent > MaxSelfCpuPercent)
            pauseMs += 350;

        if (pauseMs > 0 && token.WaitHandle.WaitOne(pauseMs))
            return false;

        // Also false if cancellation arrived after the wait ended.
        return !token.IsCancellationRequested;
    }

    /// <summary>
    /// Waits until the system is calm enough to safely run a heavy,
    /// non-preemptible operation (e.g. a WOF compaction transaction).
    /// </summary>
    public bool WaitForCalm(CancellationToken token, int maxWaitMs = 5000)
    {
        var sw = Stopwatch.StartNew();
        // Samples about every 300 ms, so the default 5000 ms allows roughly fifteen tries. Returns
        // false on timeout as well as on cancellation.
        while (sw.ElapsedMilliseconds < maxWaitMs)
        {
            if (token.IsCancellationRequested) return false;

            // A user pause does not stop the clock, so a long pause ends in a timeout.
            if (_isUserPaused)
            {
                if (token.WaitHandle.WaitOne(250)) return false;
                continue;
            }

            var snapshot = CaptureSnapshot();
            // Unknown counts as calm.
            if (snapshot.State == GovernorState.Balanced || snapshot.State == GovernorState.Unknown)
                return true;

            if (token.WaitHandle.WaitOne(300)) return false;
        }

        return false;
    }

    /// <summary>
    /// Convenience cancellation-aware sleep — returns false if cancelled
    /// during the wait.
    /// </summary>
    public bool Sleep(int milliseconds, CancellationToken token)
    {
        // Zero or negative waits return true at once, without checking the token.
        if (milliseconds <= 0) return true;
        return !token.WaitHandle.WaitOne(milliseconds);
    }

    /// <summary>
    /// Recommended maximum number of parallel workers for the current system state.
    /// </summary>
    public int GetRecommendedDegreeOfParallelism()
    {
        // Every slowing state caps parallelism at one. Balanced allows up to four, so a dual-core
        // machine gets 2.
        var state = CaptureSnapshot().State;
        return state switch
        {
            GovernorState.Critical => 1,
            GovernorState.Paused => 1,
            GovernorState.Throttled => 1,
            GovernorState.LowImpact => Math.Min(2, LogicalCores),
            GovernorState.Balanced => Math.Min(4, LogicalCores),
            _ => Math.Min(2, LogicalCores)
        };
    }

    public int GetRecommendedScanBatchSize()
    {
        var state = CaptureSnapshot().State;
        // Paused and Unknown fall to the default of 250.
        return state switch
        {
            GovernorState.Critical => 25,
            GovernorState.Throttled => 50,
            GovernorState.LowImpact => 100,
            _ => 250
        };
    }

    private double MeasureSelfCpu()
    {
        var now = DateTime.UtcNow;
        var elapsed = now - _lastSelfCpuCheck;
        // Readings less than 250 ms apart return the cached value, so such short intervals are
        // never measured.
        if (elapsed.TotalMilliseconds < 250)
            return _cachedSelfCpuPercent;

        try
        {
            _selfProcess.Refresh();
            var total = _selfProcess.TotalProcessorTime;
            // The first reading only sets the baseline and returns 0.
            if (_lastSelfCpuCheck != DateTime.MinValue)
            {
                var cpuDelta = total - _lastSelfCpuTime;
                // For example, 50 ms of CPU over 500 ms on 4 cores gives 50 / (500 × 4) × 100 =
                // 2.5%.
                _cachedSelfCpuPercent = Math.Clamp(
                    cpuDelta.TotalMilliseconds / (elapsed.TotalMilliseconds * LogicalCores) * 100d,
                    0, 100);
            }
            _lastSelfCpuTime = total;
            _lastSelfCpuCheck = now;
        }
        catch
        {
            // On failure the baseline is not advanced, so the next success measures from the last
            // good reading.
            _cachedSelfCpuPercent = 0;
        }

        return _cachedSelfCpuPercent;
    }

    private long MeasureSelfWorkingSet()
    {
        try
        {
            // Refresh is needed because Process caches WorkingSet64 from its last read.
            _selfProcess.Refresh();
            return _selfProcess.WorkingSet64;
        }
        catch
        {
            return 0;
        }
    }

    public void Dispose()
    {
        _diskMonitor?.Dispose();
        _pauseEvent?.Dispose();
        _selfProcess.Dispose();
    }
}
