/*
 * Wraps reads and writes of named values under one fixed subkey of the current-user registry hive.
 * Read methods open the subkey read-only and yield null, a default or false when the subkey or
 * value is absent. Write methods create the subkey if needed. Each call opens and disposes its own
 * key, and every exception is swallowed, so callers never see registry errors.
 */
using Microsoft.Win32;

namespace cleaner.Helpers
{
    public static class RegistryManager
    {
        private const string ProtectionKeyPath = "SOFTWARE\\TorroTra\\Protection";

        /// <summary>
        /// The returned key is not disposed here, so the caller must dispose it. CreateSubKey also
        /// creates the subkey on first use.
        /// </summary>
        public static RegistryKey OpenProtection()
        {
            return Registry.CurrentUser.CreateSubKey(ProtectionKeyPath);
        }

        /// <summary>
        /// OpenSubKey returns null when the subkey does not exist yet, which the ?. turns into a
        /// null result instead of an exception.
        /// </summary>
        public static object Get(string key)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.OpenSubKey(ProtectionKeyPath))
                {
                    return protectionKey?.GetValue(key);
                }
            }
            catch
            {
                return null;
            }
        }

        public static string GetString(string key, string defaultValue = null)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.OpenSubKey(ProtectionKeyPath))
                {
                    return protectionKey?.GetValue(key)?.ToString() ?? defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// The value is parsed through its string form, so a stored DWORD 42 or a string "42" both
        /// give 42, while "abc" throws FormatException and falls to the default.
        /// </summary>
        public static int GetInt(string key, int defaultValue = 0)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.OpenSubKey(ProtectionKeyPath))
                {
                    var value = protectionKey?.GetValue(key);
                    return value != null ? int.Parse(value.ToString()) : defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        public static void Set(string key, object value)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.CreateSubKey(ProtectionKeyPath))
                {
                    protectionKey.SetValue(key, value);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Passing false to DeleteValue makes deleting a missing value a no-op rather than an
        /// error.
        /// </summary>
        public static void Delete(string key)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.CreateSubKey(ProtectionKeyPath))
                {
                    protectionKey.DeleteValue(key, false);
                }
            }
            catch
            {
            }
        }

        public static bool Exists(string key)
        {
            try
            {
                using (var protectionKey = Registry.CurrentUser.OpenSubKey(ProtectionKeyPath))
                {
                    return protectionKey?.GetValue(key) != null;
                }
            }
            catch
            {
                return false;
            }
        }
    }
}
