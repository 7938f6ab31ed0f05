namespace cleaner.Constants
{
    /// <summary>
    /// Registry sub-keys used by the application.
    /// </summary>
    public static class RegistryPaths
    {
        /// <summary>
        /// Both are sub-key paths without a hive; the registry root is chosen where they are
        /// opened.
        /// </summary>
        public const string Protection = @"SOFTWARE\TorroTra\Protection";
        public const string StartupRun = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    }
}
