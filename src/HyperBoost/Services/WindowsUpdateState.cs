/*
 * Decides whether Windows servicing is busy before the application does maintenance.
 * GetCurrentStatus checks in a fixed order: reboot markers in the registry, then running servicing
 * processes by name, then a WMI query for the wuauserv service combined with an Orchestrator
 * registry flag. The first check that matches decides the result. IsSafeForServicing turns the
 * status into a yes or no with a readable reason, and anything other than Idle counts as unsafe.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Principal;
using Microsoft.Win32;
using WinMemoryCleaner.HyperBoost.Enums;
using WinMemoryCleaner.HyperBoost.Models;

namespace WinMemoryCleaner.HyperBoost.Services
{
    public static class WindowsUpdateState
    {
        /// <summary>
        /// Names without .exe, as Process.GetProcessesByName expects; any one of them running means
        /// Installing.
        /// </summary>
        private static readonly string[] ActiveServicingProcesses = new[]
        {
            "TiWorker", "wuauclt", "TrustedInstaller", "dism", "dismhost", "MoUsoCoreWorker", "USOClient"
        };

        /// <summary>
        /// A pending reboot is reported ahead of running servicing processes because it is checked
        /// first.
        /// </summary>
        public static WindowsUpdateStatus GetCurrentStatus()
        {
            try
            {
                // 1. Check for pending reboot state (registry markers)
                if (IsRebootPending())
                {
                    return WindowsUpdateStatus.RestartPending;
                }

                // 2. Check for active Windows Update servicing processes
                foreach (var procName in ActiveServicingProcesses)
                {
                    try
                    {
                        var procs = Process.GetProcessesByName(procName);
                        if (procs.Length > 0)
                        {
                            // Every Process object found is disposed before returning; names with
                            // no match give an empty array.
                            foreach (var p in procs) p.Dispose();
                            return WindowsUpdateStatus.Installing;
                        }
                    }
                    catch { }
                }

                // 3. Check if Windows Update service (wuauserv) is running and busy
                try
                {
                    // If WMI fails, the exception is swallowed and the result falls through to
                    // Idle.
                    using (var searcher = new ManagementObjectSearcher("SELECT State FROM Win32_Service WHERE Name='wuauserv'"))
                    using (var services = searcher.Get())
                    {
                        foreach (ManagementObject service in services)
                        {
                            // Disposes each ManagementObject returned by the query.
                            using (service)
                            {
                                var state = service["State"]?.ToString();
                                if (string.Equals(state, "Running", StringComparison.OrdinalIgnoreCase))
                                {
                                    // If the service is running, check if there's active update installation
                                    if (IsUpdateSessionActive())
                                    {
                                        // A running service alone is not enough; the Orchestrator
                                        // flag must also be set.
                                        return WindowsUpdateStatus.Downloading;
                                    }
                                }
                            }
                        }
                    }
                }
                catch { }

                return WindowsUpdateStatus.Idle;
            }
            catch
            {
                // Reached only if something throws outside the inner catch blocks.
                return WindowsUpdateStatus.Unknown;
            }
        }

        /// <summary>
        /// Only Idle is safe. Every other status, including Unknown, returns false with a message
        /// in skipReason.
        /// </summary>
        public static bool IsSafeForServicing(out string skipReason)
        {
            var status = GetCurrentStatus();
            switch (status)
            {
                case WindowsUpdateStatus.Idle:
                    skipReason = null;
                    return true;
                case WindowsUpdateStatus.RestartPending:
                    skipReason = "A system restart is pending to finalize Windows updates.";
                    return false;
                case WindowsUpdateStatus.Installing:
                    skipReason = "Windows servicing or update installation is currently in progress.";
                    return false;
                case WindowsUpdateStatus.Downloading:
                    skipReason = "Windows Update is actively downloading or staging components.";
                    return false;
                case WindowsUpdateStatus.Checking:
                    skipReason = "Windows Update check is in progress.";
                    return false;
                // Covers Unknown and any other status not listed above.
                default:
                    skipReason = "Windows Update state could not be reliably verified (adopting safe policy).";
                    return false;
            }
        }

        /// <summary>
        /// The mere presence of either key means a reboot is pending; their values are never read.
        /// A read failure counts as no reboot pending.
        /// </summary>
        private static bool IsRebootPending()
        {
            try
            {
                // Check Component Based Servicing and Windows Update reboot markers
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"))
                {
                    if (key != null) return true;
                }
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired"))
                {
                    if (key != null) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// True only when InProgress is a DWORD equal to 1; a missing key, a missing value, a
        /// string "1" or any other type gives false.
        /// </summary>
        private static bool IsUpdateSessionActive()
        {
            try
            {
                // Active Windows Update installation writes to UpdateOrchestrator registry status
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Orchestrator"))
                {
                    if (key != null)
                    {
                        var value = key.GetValue("InProgress");
                        if (value is int inProg && inProg == 1)
                        {
                            return true;
                        }
                    }
                }
            }
            catch { }
            return false;
        }
    }
}
