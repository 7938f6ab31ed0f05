namespace WinMemoryCleaner.Enums.Memory
{
    /// <summary>
    /// The memory areas a RAM optimization can work on.
    /// </summary>
    [Flags]
    public enum Areas
    {
        /// <summary>
        /// Each value is a distinct bit, so areas combine with bitwise OR. None means no area at
        /// all.
        /// </summary>
        None = 0,
        CombinedPageList = 1,
        ModifiedPageList = 2,
        StandbyList = 4,
        StandbyListLowPriority = 8,
        SystemFileCache = 16,
        WorkingSet = 32
    }
}

namespace WinMemoryCleaner.Enums.Memory.Optimization
{
    /// <summary>
    /// What started a RAM optimization.
    /// </summary>
    public enum Reason
    {
        Manual
    }
}
