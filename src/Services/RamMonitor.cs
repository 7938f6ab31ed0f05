/*
 * Reports RAM usage read from the shared GlobalHardwareMonitor instance and holds no state of its
 * own.
 */
using System;
using WinMemoryCleaner;

namespace cleaner.widget
{
    public class RamMonitor : IDisposable
    {
        public RamMonitor()
        {
        }

        // Memory figures come from the shared GlobalHardwareMonitor instance.
        public double GetRamPercentage() => GlobalHardwareMonitor.Instance.RamUsagePercentage;

        public string GetRamText() => $"{GetRamPercentage():0}%";

        /// <summary>
        /// Divides bytes by 1048576, so 2147483648 available bytes gives 2048 MB.
        /// </summary>
        public double GetAvailableMemoryMB() => GlobalHardwareMonitor.Instance.AvailableRamBytes / (1024.0 * 1024.0);

        public void Dispose()
        {
        }
    }
}
