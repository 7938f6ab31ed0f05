/*
 * Registers this installation with the remote service and then keeps it reported alive with
 * periodic heartbeats. RegisterAsync posts device details gathered from DeviceIdentity. On a
 * successful reply it sets the in-memory registered flag and stores any returned identifier and
 * credential in SecureStorage, where the client reads the credential for later request headers.
 * StartHeartbeatTimer runs a callback that retries registration while that flag is unset and then
 * sends a heartbeat. Both network methods turn failures into false rather than throwing, and
 * Dispose stops the timer.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin
{
    public class InstallationService : IInstallationService, IDisposable
    {
        private readonly IUltimateAdminClient _client;
        private Timer? _heartbeatTimer;
        /// <summary>
        /// Only a successful registration sets this, and nothing resets it, so once it is true the
        /// timer callback skips registration for the life of this object.
        /// </summary>
        private bool _isRegistered;

        public InstallationService(IUltimateAdminClient client)
        {
            _client = client;
        }

        public async Task<bool> RegisterAsync(CancellationToken ct = default)
        {
            try
            {
                var request = new RegisterInstallRequest
                {
                    InstallationId = _client.InstallationId,
                    DeviceFingerprint = _client.DeviceFingerprint,
                    DeviceName = DeviceIdentity.GetDeviceName(),
                    Platform = "Windows",
                    Architecture = DeviceIdentity.GetArchitecture(),
                    OsName = DeviceIdentity.GetOsName(),
                    OsVersion = DeviceIdentity.GetOsVersion(),
                    ClientVersion = DeviceIdentity.GetClientVersion()
                };

                var response = await _client.PostAsync<RegisterInstallRequest, RegisterInstallResponse>("installations/register", request, ct);
                // The client returns null for a non-success status, for unauthorized and for
                // exceptions, so a null response counts as a failed registration, the same as
                // Success being false.
                if (response != null && response.Success)
                {
                    _isRegistered = true;
                    // Each value is saved only when the reply carries it, so an empty field leaves
                    // any value stored earlier in place.
                    if (!string.IsNullOrEmpty(response.InstallationId))
                    {
                        SecureStorage.SaveString("InstallToken", response.InstallationId);
                    }
                    if (!string.IsNullOrEmpty(response.Credential))
                    {
                        SecureStorage.SaveString("InstallationCredential", response.Credential);
                    }
                    return true;
                }
                return false;
            }
            catch
            {
                return false;
            }
        }

        public async Task<bool> SendHeartbeatAsync(CancellationToken ct = default)
        {
            try
            {
                var request = new HeartbeatRequest
                {
                    InstallationId = _client.InstallationId,
                    DeviceFingerprint = _client.DeviceFingerprint,
                    ClientVersion = DeviceIdentity.GetClientVersion(),
                    OsVersion = DeviceIdentity.GetOsVersion()
                };

                var response = await _client.PostAsync<HeartbeatRequest, HeartbeatResponse>("installations/heartbeat", request, ct);
                // A null response, including one from a failed request, is reported as false.
                return response?.Success ?? false;
            }
            catch
            {
                return false;
            }
        }

        public void StartHeartbeatTimer()
        {
            // Disposing any existing timer first means repeated calls restart the schedule instead
            // of adding timers.
            StopHeartbeatTimer();
            // The first callback fires two minutes after start and then every fifteen minutes. The
            // async lambda is passed as a void callback, so the timer does not wait for it to
            // finish, and its calls use the default token.
            _heartbeatTimer = new Timer(async _ =>
            {
                if (!_isRegistered)
                {
                    await RegisterAsync();
                }
                await SendHeartbeatAsync();
            }, null, TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(15));
        }

        public void StopHeartbeatTimer()
        {
            // Disposing stops further callbacks, and setting null lets StartHeartbeatTimer and
            // Dispose call this again without harm.
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
        }

        public void Dispose()
        {
            StopHeartbeatTimer();
        }
    }
}
