using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WinMemoryCleaner.UltimateAdmin
{
    /// <summary>
    /// Who this installation and this machine are, for the admin API.
    /// </summary>
    public static class DeviceIdentity
    {
        private const string InstallationIdKey = "InstallToken";
        private static readonly object IdLock = new();
        private static string? _installationId;

        public static string GetDeviceName() => Environment.MachineName;

        public static string GetArchitecture() => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

        public static string GetOsName() => RuntimeInformation.OSDescription;

        public static string GetOsVersion() => Environment.OSVersion.Version.ToString();

        public static string GetClientVersion() => typeof(DeviceIdentity).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";

        /// <summary>The installation's id: made on first use and kept in SecureStorage.</summary>
        public static string GetInstallationId()
        {
            lock (IdLock)
            {
                if (_installationId == null)
                {
                    _installationId = SecureStorage.GetString(InstallationIdKey);
                    if (string.IsNullOrEmpty(_installationId))
                    {
                        _installationId = Guid.NewGuid().ToString();
                        SecureStorage.SaveString(InstallationIdKey, _installationId);
                    }
                }
                return _installationId;
            }
        }

        /// <summary>A SHA-256 hash of facts that stay the same for this machine.</summary>
        public static string GetDeviceFingerprint()
        {
            string facts = string.Join("|", ReadMachineGuid(), Environment.MachineName, Environment.ProcessorCount,
                RuntimeInformation.OSArchitecture, Environment.GetFolderPath(Environment.SpecialFolder.System));
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(facts))).ToLowerInvariant();
        }

        private static string ReadMachineGuid()
        {
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
