/*
 * HTTP client for the remote service, used by every service here. The constructor fixes the base
 * address and a 15-second timeout, reads identity values from DeviceIdentity and loads any saved
 * access token. Each call builds a request with identity headers, the stored installation
 * credential and the bearer token. It then sends the request and deserializes the body, with or
 * without a "data" envelope. Failures return default or false instead of throwing. A 401 on the
 * typed calls also clears the access token in memory and in storage.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WinMemoryCleaner.UltimateAdmin
{
    public class UltimateAdminClient : IUltimateAdminClient, IDisposable
    {
        private readonly HttpClient _http;
        /// <summary>
        /// The only field that changes after construction. SetAccessToken writes it, including
        /// after a 401, and every request reads it.
        /// </summary>
        private string? _accessToken;
        private readonly string _installationId;
        private readonly string _deviceFingerprint;
        private readonly string _clientVersion;
        private readonly string _architecture;
        
        public string BaseUrl { get; }
        public string InstallationId => _installationId;
        public string DeviceFingerprint => _deviceFingerprint;

        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        public UltimateAdminClient(string? baseUrl = null)
        {
            // Trailing slashes are trimmed, so a base ending in "/api/" becomes ".../api". The "/"
            // then added to BaseAddress makes relative endpoints resolve under "api" rather than
            // replacing that last segment.
            BaseUrl = baseUrl?.TrimEnd('/') ?? ApiRoutes.GetActiveApiBase();
            _installationId = DeviceIdentity.GetInstallationId();
            _deviceFingerprint = DeviceIdentity.GetDeviceFingerprint();
            _clientVersion = DeviceIdentity.GetClientVersion();
            _architecture = DeviceIdentity.GetArchitecture();

            _http = new HttpClient
            {
                BaseAddress = new Uri(BaseUrl + "/"),
                Timeout = TimeSpan.FromSeconds(15)
            };

            // Restores a token saved by SetAccessToken in an earlier run, so a signed-in state
            // survives restarts.
            _accessToken = SecureStorage.GetString("UserAccessToken");
        }

        public void SetAccessToken(string? token)
        {
            _accessToken = token;
            // Null or empty clears the token in both memory and storage. Any other value is
            // persisted so the constructor can load it next time.
            if (string.IsNullOrEmpty(token))
            {
                SecureStorage.Remove("UserAccessToken");
            }
            else
            {
                SecureStorage.SaveString("UserAccessToken", token);
            }
        }

        public string? GetAccessToken() => _accessToken;

        private HttpRequestMessage CreateRequest(HttpMethod method, string endpoint)
        {
            // Leading slashes are dropped because a relative URI starting with "/" resolves from
            // the host root and discards the path part of BaseAddress.
            string cleanEndpoint = endpoint.TrimStart('/');
            var request = new HttpRequestMessage(method, cleanEndpoint);
            request.Headers.Add("x-application-id", "talvorix-system-booster");
            request.Headers.Add("x-application-version", _clientVersion);
            request.Headers.Add("x-platform", "WINDOWS");
            request.Headers.Add("x-architecture", _architecture);
            request.Headers.Add("x-installation-id", _installationId);
            request.Headers.Add("x-device-id", _deviceFingerprint);
            // Read from SecureStorage on every request, so a credential saved by a registration
            // applies to the next call without recreating the client.
            var cred = SecureStorage.GetString("InstallationCredential");
            if (!string.IsNullOrEmpty(cred))
            {
                request.Headers.Add("x-installation-credential", cred);
            }

            if (!string.IsNullOrEmpty(_accessToken))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            }
            return request;
        }

        /// <summary>
        /// For {"data": {...}} the inner value is deserialized. If that fails or yields null, the
        /// whole body is deserialized directly, so unwrapped replies work too. Blank content gives
        /// default.
        /// </summary>
        private static T? UnwrapAndDeserialize<T>(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return default;
            }

            try
            {
                // Try to unwrap standard ApiResponse envelope
                using var doc = JsonDocument.Parse(content);
                var root = doc.RootElement;
                // Only an object root is checked for "data". An array root goes straight to direct
                // deserialization.
                if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("data", out var data))
                {
                    // If data property exists, try to deserialize it
                    var dataContent = data.GetRawText();
                    try
                    {
                        var wrapped = JsonSerializer.Deserialize<T>(dataContent, JsonOptions);
                        if (wrapped != null)
                        {
                            return wrapped;
                        }
                    }
                    catch { }
                }
                
                // Fallback: direct deserialization (when API doesn't wrap response in data property)
                return JsonSerializer.Deserialize<T>(content, JsonOptions);
            }
            catch
            {
                // Fallback if completely invalid wrapper
                return JsonSerializer.Deserialize<T>(content, JsonOptions);
            }
        }

        public async Task<T?> GetAsync<T>(string endpoint, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Get, endpoint);
                using var response = await _http.SendAsync(request, ct);
                
                // The token is cleared before default is returned, so later requests go out
                // without a bearer header.
                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    SetAccessToken(null);
                    return default;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return default;
                }

                var content = await response.Content.ReadAsStringAsync(ct);
                return UnwrapAndDeserialize<T>(content);
            }
            catch (Exception)
            {
                // Timeouts, cancellation, network errors and JSON that fails even the direct
                // fallback all end here as default.
                return default;
            }
        }

        public async Task<TResponse?> PostAsync<TRequest, TResponse>(string endpoint, TRequest payload, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Post, endpoint);
                // Uses default serializer options, so the JsonPropertyName attributes set the wire
                // names. JsonOptions is used only when reading.
                var json = JsonSerializer.Serialize(payload);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await _http.SendAsync(request, ct);

                if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    SetAccessToken(null);
                    return default;
                }

                if (!response.IsSuccessStatusCode)
                {
                    return default;
                }

                var content = await response.Content.ReadAsStringAsync(ct);
                return UnwrapAndDeserialize<TResponse>(content);
            }
            catch (Exception)
            {
                return default;
            }
        }

        /// <summary>
        /// Status-only overload. Unlike the typed calls, it ignores the body and does not clear the
        /// access token on 401.
        /// </summary>
        public async Task<bool> PostAsync<TRequest>(string endpoint, TRequest payload, CancellationToken ct = default)
        {
            try
            {
                using var request = CreateRequest(HttpMethod.Post, endpoint);
                var json = JsonSerializer.Serialize(payload);
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");

                using var response = await _http.SendAsync(request, ct);
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _http?.Dispose();
        }
    }
}
