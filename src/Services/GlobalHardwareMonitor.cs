/*
 * Lazily created singleton that reads RAM figures from GlobalMemoryStatusEx on every access. It
 * computes CPU load from the deltas between successive GetSystemTimes readings. The CPU value is
 * cached under a lock, and readings less than 500 ms apart reuse the last result.
 */
namespace WinMemoryCleaner
{
    /// <summary>
    /// One shared reader of the machine's RAM and CPU load, used by the widget and the HyperBoost governor.
    /// </summary>
    public sealed class GlobalHardwareMonitor
    {
        /// <summary>
        /// Lazy's default mode creates the single instance thread-safely on first access to
        /// Instance.
        /// </summary>
        private static readonly Lazy<GlobalHardwareMonitor> _instance = new Lazy<GlobalHardwareMonitor>(() => new GlobalHardwareMonitor());
        public static GlobalHardwareMonitor Instance => _instance.Value;

        private static readonly TimeSpan MinCpuSampleInterval = TimeSpan.FromMilliseconds(500);

        private readonly object _lock = new object();
        private long _lastIdle, _lastKernel, _lastUser;
        private DateTime _lastCpuSample = DateTime.MinValue;
        private double _cpuUsage;

        private GlobalHardwareMonitor()
        {
        }

        /// <summary>
        /// Both RAM properties query the system on each read and return 0 when the query fails.
        /// </summary>
        public double RamUsagePercentage => QueryMemory()?.MemoryLoad ?? 0;

        public long AvailableRamBytes => QueryMemory()?.AvailPhys ?? 0;

        /// <summary>CPU load in percent between this sample and the previous one (GetSystemTimes deltas).</summary>
        public double CpuUsagePercentage
        {
            get
            {
                lock (_lock)
                {
                    var now = DateTime.UtcNow;
                    // Calls inside the 500 ms window return the cached percentage without
                    // sampling, so frequent callers share one reading.
                    if (now - _lastCpuSample < MinCpuSampleInterval)
                    {
                        return _cpuUsage;
                    }

                    if (!NativeMethods.GetSystemTimes(out long idle, out long kernel, out long user))
                    {
                        return _cpuUsage;
                    }

                    // The first successful sample only records a baseline, so the first result is
                    // 0.
                    if (_lastCpuSample != DateTime.MinValue)
                    {
                        // Kernel time includes idle time.
                        long total = (kernel - _lastKernel) + (user - _lastUser);
                        // Example: kernel delta 600, user delta 400 and idle delta 300 give a
                        // total of 1000, busy 700 and 70 percent.
                        long busy = total - (idle - _lastIdle);
                        // A zero total, such as two identical readings, yields 0 instead of
                        // dividing by zero. The result is clamped to 0–100.
                        _cpuUsage = total > 0 ? Math.Clamp(busy * 100.0 / total, 0, 100) : 0;
                    }

                    _lastIdle = idle;
                    _lastKernel = kernel;
                    _lastUser = user;
                    _lastCpuSample = now;
                    return _cpuUsage;
                }
            }
        }

        private static Structs.Windows.MemoryStatusEx? QueryMemory()
        {
            var status = new Structs.Windows.MemoryStatusEx();
            return NativeMethods.GlobalMemoryStatusEx(status) ? status : null;
        }
    }
}
