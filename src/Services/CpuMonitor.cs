using System;
using WinMemoryCleaner;

namespace cleaner.widget
{
    public class CpuMonitor : IDisposable
    {
        // CPU load comes from the shared GlobalHardwareMonitor instance.
        public float GetCpuUsage() => (float)GlobalHardwareMonitor.Instance.CpuUsagePercentage;

        public void Dispose()
        {
        }
    }
}
