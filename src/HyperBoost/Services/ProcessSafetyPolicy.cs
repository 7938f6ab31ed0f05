/*
 * Sorts processes into safety categories and decides whether a process's priority may be changed.
 * Names are matched against fixed case-insensitive sets, and processes that match none fall back
 * to window and session state. IsProcessNameProtected answers from a bare name, while Classify
 * works from a live Process. CanSafelyAdjustPriority builds on Classify, so only processes ending
 * up as Background qualify. GetProcessStartTimeUtc and ValidateProcessInstance let callers reopen
 * a process by PID later and confirm, through its start time, that it is the same instance seen
 * before.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using WinMemoryCleaner.HyperBoost.Enums;

namespace WinMemoryCleaner.HyperBoost.Services
{
    public static class ProcessSafetyPolicy
    {
        /// <summary>
        /// Names are compared with Process.ProcessName, which carries no ".exe" suffix, so every
        /// entry here and in the sets below is written without an extension and matched ignoring
        /// case.
        /// </summary>
        private static readonly HashSet<string> CriticalProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "System", "Idle", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost", "dwm", "audiodg", "sihost", "fontdrvhost", "ntoskrnl", "winload", "spoolsv", "msiexec", "rpcss", "dcomlaunch"
        };

        private static readonly HashSet<string> SecurityProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "MsMpEng", "MpCmdRun", "SgrmBroker", "SecurityHealthService", "NisSrv", "smartscreen", "antimalware", "bdservicehost", "avp", "mbam", "ekrn", "coreServiceShell", "wsclient"
        };

        private static readonly HashSet<string> DriverProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "nvcontainer", "nvdisplay.container", "nvspcaps64", "amdrsserv", "radeonsoftware", "igfxem", "igfxhk", "igfxext", "rtkngui64", "ravcpl64", "wavesaudioservice"
        };

        private static readonly HashSet<string> WindowsShellProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "explorer", "ShellExperienceHost", "StartMenuExperienceHost", "SearchUI", "SearchIndexer", "SearchHost", "taskhostw", "RuntimeBroker", "ApplicationFrameHost", "ctfmon", "TextInputHost"
        };

        /// <summary>
        /// Entries are matched as whole names, so "g++" or "git-remote-https" must equal the
        /// process name exactly; a prefix or substring never matches.
        /// </summary>
        private static readonly HashSet<string> DevelopmentProcesses = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "devenv", "code", "rider", "rider64", "idea", "idea64", "clion", "clion64", "pycharm", "pycharm64", "webstorm", "webstorm64", "studio64", "sublime_text",
            "msbuild", "dotnet", "csc", "vbc", "cl", "link", "cmake", "ninja", "rustc", "cargo", "gcc", "g++", "clang", "make", "node", "npm", "npx", "yarn", "pnpm",
            "python", "pythonw", "java", "javaw", "git", "git-remote-https", "docker", "dockerd", "flutter", "dart", "unity", "unityeditor", "unrealbuildsystem", "unrealeditor", "epicgameslauncher"
        };

        private static readonly HashSet<string> SelfProcessNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "TorroTra", "WinMemoryCleaner"
        };

        /// <summary>
        /// Returns true when the name appears in any of the six sets; unlike Classify it cannot use
        /// PID, window or session information.
        /// </summary>
        public static bool IsProcessNameProtected(string name)
        {
            // Empty or whitespace names count as protected, so a caller that could not read a name
            // treats the process as off limits.
            if (string.IsNullOrWhiteSpace(name)) return true;
            return SelfProcessNames.Contains(name) ||
                   CriticalProcesses.Contains(name) ||
                   SecurityProcesses.Contains(name) ||
                   DriverProcesses.Contains(name) ||
                   WindowsShellProcesses.Contains(name) ||
                   DevelopmentProcesses.Contains(name);
        }

        /// <summary>
        /// Checks run from most to least protective and the first hit wins. Fixed IDs and this
        /// process come first, then the name sets in order, then window ownership, then session 0.
        /// Background is what remains.
        /// </summary>
        public static ProcessCategory Classify(Process process)
        {
            if (process == null) return ProcessCategory.Unknown;
            try
            {
                // These two IDs are classified Critical before the process name is even read.
                if (process.Id == 0 || process.Id == 4) return ProcessCategory.Critical;
                if (process.Id == Process.GetCurrentProcess().Id) return ProcessCategory.Critical;

                string pName = process.ProcessName;
                if (SelfProcessNames.Contains(pName)) return ProcessCategory.Critical;
                if (CriticalProcesses.Contains(pName)) return ProcessCategory.Critical;
                if (SecurityProcesses.Contains(pName)) return ProcessCategory.Security;
                if (DriverProcesses.Contains(pName)) return ProcessCategory.Driver;
                if (WindowsShellProcesses.Contains(pName)) return ProcessCategory.Windows;
                if (DevelopmentProcesses.Contains(pName)) return ProcessCategory.Development;

                // Any process that owns a main window counts as UserForeground, even when some
                // other window is currently active.
                if (process.MainWindowHandle != IntPtr.Zero) return ProcessCategory.UserForeground;

                // A process without a main window is still UserForeground when it owns the active
                // window, found by mapping that window's handle to its owning PID.
                IntPtr fgWindow = NativeMethods.GetForegroundWindow();
                if (fgWindow != IntPtr.Zero)
                {
                    NativeMethods.GetWindowThreadProcessId(fgWindow, out int fgPid);
                    if (fgPid == process.Id) return ProcessCategory.UserForeground;
                }

                // Processes in session 0 that matched nothing above are classified Windows rather
                // than Background.
                if (process.SessionId == 0) return ProcessCategory.Windows;

                return ProcessCategory.Background;
            }
            catch
            {
                // Reading the ID, name, window or session can throw, for example when access is
                // denied or the process has exited. Such processes become Unknown and are
                // therefore never adjusted.
                return ProcessCategory.Unknown;
            }
        }

        /// <summary>
        /// Only Background passes, so null, exited and unreadable processes are refused, as is
        /// every process that is named in a set or owns a window.
        /// </summary>
        public static bool CanSafelyAdjustPriority(Process? process)
        {
            if (process == null) return false;
            try
            {
                if (process.HasExited) return false;
                ProcessCategory category = Classify(process);
                return category == ProcessCategory.Background;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null instead of throwing when the start time cannot be read, including for a
        /// null or inaccessible process.
        /// </summary>
        public static DateTime? GetProcessStartTimeUtc(Process process)
        {
            try
            {
                DateTime st = process.StartTime;
                return st.ToUniversalTime();
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Guards against PID reuse: the PID must still belong to a live process whose start time
        /// lies within two seconds of the recorded one. On true the caller receives the open
        /// Process and must dispose it. On false any handle opened here is disposed and
        /// validProcess stays null.
        /// </summary>
        public static bool ValidateProcessInstance(int pid, DateTime expectedStartTimeUtc, out Process? validProcess)
        {
            validProcess = null;
            try
            {
                // Throws when no process has this PID, which the catch turns into false.
                var p = Process.GetProcessById(pid);
                if (p.HasExited)
                {
                    p.Dispose();
                    return false;
                }

                DateTime? actualStartUtc = GetProcessStartTimeUtc(p);
                // Example: recorded 10:00:00.5 UTC and actual 10:00:01.9 UTC differ by 1.4
                // seconds, so they match. A gap of 2.0 seconds or more, or an unreadable start
                // time, fails.
                if (actualStartUtc.HasValue && Math.Abs((actualStartUtc.Value - expectedStartTimeUtc).TotalSeconds) < 2.0)
                {
                    validProcess = p;
                    return true;
                }

                p.Dispose();
                return false;
            }
            catch
            {
                return false;
            }
        }
    }
}
