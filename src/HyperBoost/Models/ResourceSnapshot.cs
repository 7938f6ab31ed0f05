/*
 * Carries one point-in-time reading of system load, memory, disk, power and idle state along with
 * a governor state, stamped in UTC when it is created. Its defaults assume mains power, a full
 * battery and a Balanced state until a caller sets real values.
 */
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Models;

public class ResourceSnapshot
{
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public double SystemCpuPercent { get; set; }
    public double HyperBoostCpuPercent { get; set; }
    public double MemoryUsedPercent { get; set; }
    public long AvailableMemoryBytes { get; set; }
    public long TotalMemoryBytes { get; set; }
    public long HyperBoostWorkingSetBytes { get; set; }
    public double DiskActivePercent { get; set; }
    public double DiskReadBytesPerSecond { get; set; }
    public double DiskWriteBytesPerSecond { get; set; }
    public double DiskQueuePressure { get; set; }
    public int BatteryPercent { get; set; } = 100;
    public bool IsOnAc { get; set; } = true;
    public string ThermalState { get; set; } = "Thermal monitoring unavailable";
    public bool IsUserIdle { get; set; }
    public bool IsFullscreen { get; set; }
    public GovernorState State { get; set; } = GovernorState.Balanced;

    /// <summary>
    /// Prints only a summary. Available memory is divided by 1048576 and shown with no decimals, so
    /// 2147483648 bytes prints as 2048 MB. Disk rates, thermal state and the idle and fullscreen
    /// flags are left out.
    /// </summary>
    public override string ToString()
    {
        return $"CPU: {SystemCpuPercent:F1}% (Self: {HyperBoostCpuPercent:F1}%) | " +
               $"RAM: {MemoryUsedPercent:F1}% ({AvailableMemoryBytes / 1048576.0:F0} MB free) | " +
               $"Disk: {DiskActivePercent:F1}% | Battery: {BatteryPercent}% (AC: {IsOnAc}) | " +
               $"State: {State}";
    }
}
