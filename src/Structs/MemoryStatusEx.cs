using System.Runtime.InteropServices;

namespace WinMemoryCleaner.Structs.Windows
{
    /// <summary>
    /// MEMORYSTATUSEX: the physical and virtual memory figures returned by GlobalMemoryStatusEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public class MemoryStatusEx
    {
        public uint Length;
        public uint MemoryLoad;
        public long TotalPhys;
        public long AvailPhys;
        public long TotalPageFile;
        public long AvailPageFile;
        public long TotalVirtual;
        public long AvailVirtual;
        public long AvailExtendedVirtual;

        public MemoryStatusEx()
        {
            Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
        }
    }
}
