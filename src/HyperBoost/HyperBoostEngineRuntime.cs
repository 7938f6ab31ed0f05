using System;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Engines
{
    /// <summary>
    /// Default memory telemetry provider querying live Win32 kernel memory status.
    /// </summary>
    public class DefaultMemoryTelemetryProvider : IMemoryTelemetryProvider
    {
        public MemoryPressureReport GetMemoryMetrics()
        {
            var report = new MemoryPressureReport
            {
                PressureLevel = MemoryPressureLevel.Unknown
            };

            try
            {
                var memStatus = new Structs.Windows.MemoryStatusEx();
                if (NativeMethods.GlobalMemoryStatusEx(memStatus))
                {
                    report.TotalRamBytes = memStatus.TotalPhys;
                    report.AvailableRamBytes = memStatus.AvailPhys;
                    report.CommittedBytes = memStatus.TotalPageFile - memStatus.AvailPageFile;
                    report.CommitLimitBytes = memStatus.TotalPageFile;
                    report.MemoryLoadPercent = memStatus.MemoryLoad;

                    // Calculate pressure level
                    if (report.MemoryLoadPercent < 75 && report.AvailableRamBytes >= (3L * 1024 * 1024 * 1024))
                    {
                        report.PressureLevel = MemoryPressureLevel.Low;
                        report.InterventionRequired = false;
                        report.DiagnosticSummary = "Healthy memory state with abundant available headroom.";
                    }
                    else if (report.MemoryLoadPercent < 85)
                    {
                        report.PressureLevel = MemoryPressureLevel.Moderate;
                        report.InterventionRequired = false;
                        report.DiagnosticSummary = "Moderate memory utilization within standard operational envelope.";
                    }
                    else if (report.MemoryLoadPercent < 93)
                    {
                        report.PressureLevel = MemoryPressureLevel.High;
                        report.InterventionRequired = true;
                        report.DiagnosticSummary = "High memory pressure; background application reclamation recommended.";
                    }
                    else
                    {
                        report.PressureLevel = MemoryPressureLevel.Critical;
                        report.InterventionRequired = true;
                        report.DiagnosticSummary = "Critical memory pressure approaching physical commit ceiling.";
                    }
                }
                else
                {
                    report.PressureLevel = MemoryPressureLevel.Unknown;
                    report.DiagnosticSummary = "Unable to query system memory metrics via GlobalMemoryStatusEx.";
                }
            }
            catch (Exception ex)
            {
                report.DiagnosticSummary = "Failed to query system memory status: " + ex.Message;
                report.PressureLevel = MemoryPressureLevel.Unknown;
            }

            return report;
        }
    }
}
