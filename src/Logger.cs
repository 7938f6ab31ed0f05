using System.IO;
using System.Diagnostics;

namespace WinMemoryCleaner
{
    /// <summary>
    /// Writes the application's errors to the debug output and to a log file beside its settings.
    /// </summary>
    public static class Logger
    {
        private static readonly object FileLock = new object();
        private static readonly string LogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TorroTra", "error.log");

        public static void Error(string message, string method)
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [ERROR] {method}: {message}";
            Debug.WriteLine(line);
            try
            {
                lock (FileLock)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
                    File.AppendAllText(LogFile, line + Environment.NewLine);
                }
            }
            catch { }
        }
    }
}
