/*
 * Reads user presence and foreground window state through Win32 calls wrapped by NativeMethods. It
 * answers how long input has been idle, which process owns the foreground window, and whether that
 * window fills its monitor without a caption bar. Every method catches all exceptions and returns
 * a fixed answer instead.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace WinMemoryCleaner.HyperBoost.Services
{
    public static class UserActivityMonitor
    {
        /// <summary>
        /// Input within the last 45 seconds counts as active work.
        /// </summary>
        private const uint ActiveThresholdMs = 45000u;
        /// <summary>
        /// Win32 GWL_STYLE index and WS_CAPTION style bit, used together to read a window's style
        /// and test for a caption.
        /// </summary>
        private const int GwlStyle = -16;
        private const long WsCaption = 0x00C00000L;

        /// <summary>
        /// On error this reports not idle. Between 45 and 60 seconds of inactivity, for example at
        /// 50000 ms, neither this check with its default nor IsUserActivelyWorking is true.
        /// </summary>
        public static bool IsUserIdle(int idleThresholdMs = 60000)
        {
            try
            {
                return NativeMethods.GetLastInputIdleMs() >= idleThresholdMs;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsUserActivelyWorking()
        {
            try
            {
                return NativeMethods.GetLastInputIdleMs() < ActiveThresholdMs;
            }
            catch
            {
                // On error the user is assumed to be working, so callers hold back.
                return true;
            }
        }

        /// <summary>
        /// Returns a new Process object that the caller owns and should dispose; it is null when
        /// there is no foreground window, for ids 0 and 4, or when the process has already exited
        /// and the lookup throws.
        /// </summary>
        public static Process GetForegroundProcess()
        {
            try
            {
                var foreground = NativeMethods.GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                {
                    return null;
                }

                NativeMethods.GetWindowThreadProcessId(foreground, out int processId);

                // Idle and System processes are never reported
                if (processId == 0 || processId == 4)
                {
                    return null;
                }

                return Process.GetProcessById(processId);
            }
            catch
            {
                return null;
            }
        }

        public static bool IsFullscreenOrGaming()
        {
            try
            {
                var foreground = NativeMethods.GetForegroundWindow();
                if (foreground == IntPtr.Zero)
                {
                    return false;
                }

                var shell = NativeMethods.GetShellWindow();
                var desktop = NativeMethods.GetDesktopWindow();
                if (foreground == shell || foreground == desktop)
                {
                    return false;
                }

                NativeMethods.GetWindowThreadProcessId(foreground, out int processId);
                // Windows belonging to this application never count.
                if (processId == 0 || processId == Environment.ProcessId)
                {
                    return false;
                }

                if (!NativeMethods.GetWindowRect(foreground, out NativeMethods.RECT rect))
                {
                    return false;
                }

                // Uses the monitor the window is on, so full screen is judged per display on
                // multi-monitor setups.
                var screen = Screen.FromHandle(foreground) ?? Screen.PrimaryScreen;
                if (screen == null)
                {
                    return false;
                }

                Rectangle bounds = screen.Bounds;
                // The window must reach or pass every edge: on a 0,0 to 1920,1080 screen, a rect
                // from -8,-8 to 1928,1088 covers it, while one ending at 1040 does not.
                bool coversScreen = rect.Left <= bounds.Left && rect.Top <= bounds.Top &&
                                    rect.Right >= bounds.Right && rect.Bottom >= bounds.Bottom;
                if (!coversScreen)
                {
                    return false;
                }

                // A window with a caption bar is a maximized window, not a full-screen one
                if ((NativeMethods.GetWindowLong(foreground, GwlStyle) & WsCaption) == WsCaption)
                {
                    return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
