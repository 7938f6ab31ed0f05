/*
 * Holds one cleaning-log entry: a timestamp, a message, a status word, two hex color strings for
 * that status, and a flag worked out from the status.
 */
namespace WinMemoryCleaner
{
    public class CleaningLogItem
    {
        public string Timestamp { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        /// <summary>
        /// By default a new item reads "OK" with the color pair below, until the caller sets Status
        /// and the colors.
        /// </summary>
        public string Status { get; set; } = "OK";
        public string StatusColor { get; set; } = "#10B981";
        public string StatusBg { get; set; } = "#06331A";

        /// <summary>
        /// True when Status matches one of ten in-progress words, ignoring case. For example,
        /// "running" gives true, while "OK" or null gives false.
        /// </summary>
        public bool IsRunning => 
            string.Equals(Status, "Scanning", System.StringComparison.OrdinalIgnoreCase) || 
            string.Equals(Status, "Running", System.StringComparison.OrdinalIgnoreCase) || 
            string.Equals(Status, "Pending", System.StringComparison.OrdinalIgnoreCase) || 
            string.Equals(Status, "Purging", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Cleaning", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Optimizing", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Benchmarking", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Calibrating", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Finalizing", System.StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Status, "Refreshing", System.StringComparison.OrdinalIgnoreCase);
    }
}
