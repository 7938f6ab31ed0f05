/*
 * Checks the remote service for a newer build and can download, verify and launch its installer.
 * CheckForUpdateAsync posts the current version, platform, architecture and channel. It clears
 * UpdateAvailable when ApiRoutes.IsNewerVersion does not confirm that the offered version is
 * newer. DownloadAndInstallUpdateAsync streams the file to a temporary folder while reporting
 * percentage progress, compares its SHA-256 with the expected value, starts it elevated with
 * silent arguments and then shuts down the WPF application. Failures inside the try blocks come
 * back as null or false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin
{
    public class UpdateService : IUpdateService
    {
        private readonly IUltimateAdminClient _client;

        public UpdateService(IUltimateAdminClient client)
        {
            _client = client;
        }

        public async Task<CheckUpdateResponse?> CheckForUpdateAsync(CancellationToken ct = default)
        {
            try
            {
                var req = new CheckUpdateRequest
                {
                    CurrentVersion = DeviceIdentity.GetClientVersion(),
                    Platform = "WINDOWS",
                    Architecture = DeviceIdentity.GetArchitecture(),
                    Channel = "stable",
                    DeviceId = _client.DeviceFingerprint
                };

                var resp = await _client.PostAsync<CheckUpdateRequest, CheckUpdateResponse>("updates/check", req, ct);
                // The server's flag is overridden by a local comparison, so a reply that offers
                // the version already running becomes no update.
                if (resp != null && resp.UpdateAvailable && !ApiRoutes.IsNewerVersion(resp.Version, req.CurrentVersion))
                {
                    resp.UpdateAvailable = false;
                }

                return resp;
            }
            catch
            {
                return null;
            }
        }

        public async Task<bool> DownloadAndInstallUpdateAsync(CheckUpdateResponse updateInfo, Action<int>? progressCallback = null, CancellationToken ct = default)
        {
            // An installer with no checksum to verify it against is not downloaded or run.
            if (string.IsNullOrEmpty(updateInfo.DownloadUrl) || string.IsNullOrWhiteSpace(updateInfo.ChecksumSha256)) return false;

            // This folder is created before the try, so a failure here reaches the caller as an
            // exception rather than false. CreateDirectory does nothing when the folder already
            // exists.
            string tempDir = Path.Combine(Path.GetTempPath(), "TorroTraerUpdate");
            Directory.CreateDirectory(tempDir);
            // The version goes into the file name, so "2.1.0" gives a name ending "_v2.1.0.exe".
            // FileMode.Create later overwrites a file left from an earlier attempt.
            string installerPath = Path.Combine(tempDir, "TorroTraer_Setup_v" + updateInfo.Version + ".exe");

            try
            {
                string downloadUrl = updateInfo.DownloadUrl;
                // A relative URL is joined to ApiRoutes.GetActiveBaseUrl(), not to the client's
                // API base.
                if (!downloadUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !downloadUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    downloadUrl = ApiRoutes.GetActiveBaseUrl() + "/" + downloadUrl.TrimStart('/');
                }

                // This separate client has a 10-minute timeout, in place of the shared client's 15
                // seconds.
                using var httpClient = new System.Net.Http.HttpClient();
                httpClient.Timeout = TimeSpan.FromMinutes(10);

                // ResponseHeadersRead returns as soon as the headers arrive, so the body is
                // streamed in chunks instead of being buffered whole in memory.
                using var response = await httpClient.GetAsync(downloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead, ct);
                response.EnsureSuccessStatusCode();

                var totalBytes = response.Content.Headers.ContentLength;
                using var stream = await response.Content.ReadAsStreamAsync(ct);
                using var fs = new FileStream(installerPath, FileMode.Create, FileAccess.Write, FileShare.None);

                var buffer = new byte[81920];
                long totalRead = 0;
                int bytesRead;

                while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, ct)) > 0)
                {
                    await fs.WriteAsync(buffer, 0, bytesRead, ct);
                    totalRead += bytesRead;
                    if (totalBytes.HasValue && totalBytes.Value > 0)
                    {
                        // Integer percent: 40,960 bytes read of 81,920 gives 50. With no or zero
                        // Content-Length, no progress is reported.
                        int progressPct = (int)((totalRead * 100) / totalBytes.Value);
                        progressCallback?.Invoke(progressPct);
                    }
                }

                // Closing releases the write handle before the file is reopened for hashing and
                // then run.
                fs.Close();

                // Verify checksum SHA256 (required above)
                if (!string.IsNullOrEmpty(updateInfo.ChecksumSha256))
                {
                    using var sha = SHA256.Create();
                    using var checkStream = File.OpenRead(installerPath);
                    var hashBytes = await sha.ComputeHashAsync(checkStream, ct);
                    // The computed hash is lowercase hex. The comparison ignores case and trims
                    // the expected value, so an uppercase checksum with trailing spaces still
                    // matches.
                    string computedHash = Convert.ToHexString(hashBytes).ToLowerInvariant();
                    if (!string.Equals(computedHash, updateInfo.ChecksumSha256.Trim(), StringComparison.OrdinalIgnoreCase))
                    {
                        // A file that does not match is deleted, and false is returned even if the
                        // delete fails.
                        try { File.Delete(installerPath); } catch { }
                        return false;
                    }
                }

                // "runas" with UseShellExecute asks Windows for elevation. If the user declines,
                // Process.Start throws and the method returns false without shutting down.
                var psi = new ProcessStartInfo
                {
                    FileName = installerPath,
                    Arguments = "/SILENT /NORESTART",
                    UseShellExecute = true,
                    Verb = "runas"
                };
                Process.Start(psi);

                // Runs only after the installer process has started, and true is returned once the
                // shutdown request completes.
                ShutdownApplication();

                return true;
            }
            catch
            {
                return false;
            }
        }

        // Kept out of the download method so that it can run where WPF is absent until the installer starts.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private static void ShutdownApplication()
        {
            // Invoke blocks until the dispatcher thread runs Shutdown. When there is no
            // Application.Current, nothing happens.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                System.Windows.Application.Current.Shutdown();
            });
        }
    }
}
