/*
 * Frees physical memory through native calls. Optimize first enables the two privileges, then runs
 * each requested area in a fixed order: working sets, system file cache, modified page list,
 * standby list, low-priority standby list and memory combining. Each area runs through Run, which
 * logs a failure and continues, so one failing area does not stop the rest. Memory-list areas send
 * a pinned command code to NtSetSystemInformation. CheckStatus and TrimSystemFileCache turn native
 * failures into exceptions for Run to log.
 */
using System.Runtime.InteropServices;
using WinMemoryCleaner.Enums.Memory;
using WinMemoryCleaner.Enums.Memory.Optimization;

namespace WinMemoryCleaner
{
    public interface IComputerService
    {
        /// <summary>Frees RAM in the requested areas.</summary>
        void Optimize(Reason reason, Areas areas);
    }

    /// <summary>
    /// Frees RAM with Windows' memory-management calls: working sets, page lists and the system file cache.
    /// </summary>
    public class ComputerService : IComputerService
    {
        public void Optimize(Reason reason, Areas areas)
        {
            // Purging memory lists needs SeProfileSingleProcessPrivilege, trimming the file cache SeIncreaseQuotaPrivilege.
            NativeMethods.EnablePrivilege(NativeMethods.SeProfileSingleProcessPrivilege);
            NativeMethods.EnablePrivilege(NativeMethods.SeIncreaseQuotaPrivilege);

            // Areas is a flag set, and each flag is checked on its own. For example, WorkingSet |
            // StandbyList runs exactly two steps, in the order shown here.
            if (areas.HasFlag(Areas.WorkingSet))
                Run(reason, "Working sets", () => MemoryListCommand(NativeMethods.MemoryEmptyWorkingSets));
            if (areas.HasFlag(Areas.SystemFileCache))
                Run(reason, "System file cache", TrimSystemFileCache);
            if (areas.HasFlag(Areas.ModifiedPageList))
                Run(reason, "Modified page list", () => MemoryListCommand(NativeMethods.MemoryFlushModifiedList));
            if (areas.HasFlag(Areas.StandbyList))
                Run(reason, "Standby list", () => MemoryListCommand(NativeMethods.MemoryPurgeStandbyList));
            if (areas.HasFlag(Areas.StandbyListLowPriority))
                Run(reason, "Low priority standby list", () => MemoryListCommand(NativeMethods.MemoryPurgeLowPriorityStandbyList));
            if (areas.HasFlag(Areas.CombinedPageList))
                Run(reason, "Combined page list", CombineMemory);
        }

        /// <summary>
        /// Catches any exception from one area and logs it as "area (reason): message" under the
        /// name Optimize. Optimize itself therefore does not throw for area failures.
        /// </summary>
        private static void Run(Reason reason, string area, Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Logger.Error($"{area} ({reason}): {ex.Message}", nameof(Optimize));
            }
        }

        private static void MemoryListCommand(int command)
        {
            // The command value is boxed and pinned so its address stays fixed while the native
            // call reads it. The length passed is sizeof(int), 4 bytes.
            var handle = GCHandle.Alloc(command, GCHandleType.Pinned);
            try
            {
                CheckStatus(NativeMethods.NtSetSystemInformation(NativeMethods.SystemMemoryListInformation, handle.AddrOfPinnedObject(), sizeof(int)));
            }
            finally
            {
                // Freeing in finally releases the pin even when CheckStatus throws.
                handle.Free();
            }
        }

        private static void CombineMemory()
        {
            // A default (zeroed) combine-information structure is pinned, and its marshalled size
            // is passed as the buffer length.
            var handle = GCHandle.Alloc(new NativeMethods.MemoryCombineInformationEx(), GCHandleType.Pinned);
            try
            {
                CheckStatus(NativeMethods.NtSetSystemInformation(NativeMethods.SystemCombinePhysicalMemoryInformation,
                    handle.AddrOfPinnedObject(), Marshal.SizeOf<NativeMethods.MemoryCombineInformationEx>()));
            }
            finally
            {
                handle.Free();
            }
        }

        private static void TrimSystemFileCache()
        {
            // -1 for both limits empties the system file cache's working set.
            if (!NativeMethods.SetSystemFileCacheSize(new IntPtr(-1), new IntPtr(-1), 0))
            {
                // The last Win32 error code becomes a Win32Exception, which Run then logs.
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            }
        }

        private static void CheckStatus(int ntStatus)
        {
            // Only a status of 0 counts as success. Any other value throws, with the status
            // printed as eight hex digits.
            if (ntStatus != 0)
            {
                throw new InvalidOperationException($"NTSTATUS 0x{ntStatus:X8}");
            }
        }
    }
}
