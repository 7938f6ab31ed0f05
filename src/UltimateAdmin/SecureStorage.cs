/*
 * Keeps a small string-to-string map encrypted on disk for the current Windows user. Every call
 * takes one shared lock and reads and decrypts the whole file with DPAPI. Writes re-serialize and
 * re-encrypt the full map, so each save rewrites every entry. Failures are swallowed: an
 * unreadable or undecryptable file reads as empty, and a failed write leaves the old file in
 * place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace WinMemoryCleaner.UltimateAdmin
{
    public static class SecureStorage
    {
        private static readonly string FolderPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "TorroTraer",
            "Security");

        private static readonly string StorageFile = Path.Combine(FolderPath, "vault.dat");
        /// <summary>
        /// Serializes access only between threads of this process; writes to the same file by
        /// another process are not coordinated.
        /// </summary>
        private static readonly object FileLock = new();

        public static void SaveString(string key, string? value)
        {
            lock (FileLock)
            {
                try
                {
                    if (!Directory.Exists(FolderPath)) Directory.CreateDirectory(FolderPath);
                    // Loading first keeps the existing keys. If the file cannot be decrypted,
                    // LoadAll returns an empty map and this save replaces the file with just this
                    // one key.
                    var dict = LoadAll();
                    dict[key] = value!;

                    var json = JsonSerializer.Serialize(dict);
                    var plainBytes = Encoding.UTF8.GetBytes(json);
                    
                    // CurrentUser scope means only the same Windows user account can decrypt the
                    // file.
                    var cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                    File.WriteAllBytes(StorageFile, cipherBytes);
                }
                catch { }
            }
        }

        public static string? GetString(string key)
        {
            lock (FileLock)
            {
                var dict = LoadAll();
                // A missing key gives null, and so does any read failure, because LoadAll then
                // returns an empty map.
                return dict.TryGetValue(key, out var val) ? val : null;
            }
        }

        public static void Remove(string key)
        {
            lock (FileLock)
            {
                try
                {
                    var dict = LoadAll();
                    // Nothing is written when the key was not present.
                    if (dict.Remove(key))
                    {
                        var json = JsonSerializer.Serialize(dict);
                        var plainBytes = Encoding.UTF8.GetBytes(json);
                        var cipherBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                        File.WriteAllBytes(StorageFile, cipherBytes);
                    }
                }
                catch { }
            }
        }

        private static System.Collections.Generic.Dictionary<string, string> LoadAll()
        {
            try
            {
                if (!File.Exists(StorageFile))
                {
                    return new Dictionary<string, string>();
                }

                var cipherBytes = File.ReadAllBytes(StorageFile);
                var plainBytes = ProtectedData.Unprotect(cipherBytes, null, DataProtectionScope.CurrentUser);
                var json = Encoding.UTF8.GetString(plainBytes);
                // A JSON literal null deserializes to null, which also becomes an empty map.
                return JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
            catch
            {
                return new Dictionary<string, string>();
            }
        }
    }
}
