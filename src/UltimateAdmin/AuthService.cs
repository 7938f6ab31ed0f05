using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WinMemoryCleaner.UltimateAdmin.Models;

namespace WinMemoryCleaner.UltimateAdmin
{
    public class AuthService : IAuthService
    {
        private readonly IUltimateAdminClient _client;

        public AuthService(IUltimateAdminClient client)
        {
            _client = client;
        }

        public UserInfoDto? CurrentUser { get; private set; }

        public bool IsAuthenticated => CurrentUser != null && !string.IsNullOrEmpty(_client.GetAccessToken());

        public bool NeedsPhone => IsAuthenticated && string.IsNullOrEmpty(CurrentUser!.Phone);

        public event Action<bool>? AuthStateChanged;

        public async Task<bool> LoginWithOAuthAsync(string provider, CancellationToken ct = default)
        {
            // The provider's page, served by the admin API, sends the browser back to this loopback address with a code.
            string redirectUri = $"http://localhost:{GetFreeLoopbackPort()}/callback/";
            string state = Guid.NewGuid().ToString("N");

            using var listener = new HttpListener();
            listener.Prefixes.Add(redirectUri);
            listener.Start();
            using var stopOnCancel = ct.Register(() => { try { listener.Stop(); } catch { } });

            string signInUrl = $"{_client.BaseUrl}/auth/{Uri.EscapeDataString(provider)}/login" +
                               $"?redirect_uri={Uri.EscapeDataString(redirectUri)}&state={state}";
            Process.Start(new ProcessStartInfo(signInUrl) { UseShellExecute = true });

            HttpListenerContext context;
            try
            {
                context = await listener.GetContextAsync();
            }
            catch (Exception) when (ct.IsCancellationRequested)
            {
                // Cancelled from the dialog, which has closed itself already.
                return false;
            }

            string? code = context.Request.QueryString["code"];
            bool stateMatches = context.Request.QueryString["state"] == state;
            byte[] page = Encoding.UTF8.GetBytes("<html><body>You can close this window and return to Talvorix System Booster.</body></html>");
            context.Response.ContentType = "text/html; charset=utf-8";
            await context.Response.OutputStream.WriteAsync(page, ct);
            context.Response.Close();

            if (string.IsNullOrEmpty(code) || !stateMatches) return false;

            var response = await _client.PostAsync<ExchangeCodeRequest, AuthExchangeResponse>("auth/exchange", new ExchangeCodeRequest
            {
                AuthorizationCode = code,
                Credential = SecureStorage.GetString("InstallationCredential"),
                InstallationId = _client.InstallationId
            }, ct);
            return SignIn(response);
        }

        public async Task<bool> ExchangeDirectAsync(string provider, string email, string name, string? avatar = null, CancellationToken ct = default)
        {
            var response = await _client.PostAsync<DirectExchangeRequest, AuthExchangeResponse>("auth/exchange/direct", new DirectExchangeRequest
            {
                Provider = provider,
                Email = email,
                Name = name,
                Avatar = avatar,
                InstallationId = _client.InstallationId
            }, ct);
            return SignIn(response);
        }

        public async Task<bool> UpdatePhoneAsync(string phone, string countryCode, string shortname, CancellationToken ct = default)
        {
            var user = await _client.PostAsync<UpdatePhoneRequest, UserInfoDto>("auth/phone", new UpdatePhoneRequest
            {
                Phone = phone,
                CountryCode = countryCode,
                Shortname = shortname
            }, ct);
            if (user == null) return false;

            CurrentUser = user;
            AuthStateChanged?.Invoke(true);
            return true;
        }

        public async Task<List<CountryDto>> GetActiveCountriesAsync(CancellationToken ct = default)
        {
            return await _client.GetAsync<List<CountryDto>>("countries", ct) ?? new List<CountryDto>();
        }

        public void Logout()
        {
            _client.SetAccessToken(null!);
            CurrentUser = null;
            AuthStateChanged?.Invoke(false);
        }

        public async Task CheckCurrentSessionAsync()
        {
            if (string.IsNullOrEmpty(_client.GetAccessToken())) return;

            var me = await _client.GetAsync<AuthMeResponse>("auth/me");
            if (me?.Authenticated == true && me.User != null)
            {
                CurrentUser = me.User;
                AuthStateChanged?.Invoke(true);
            }
            else if (me != null || string.IsNullOrEmpty(_client.GetAccessToken()))
            {
                // Refused or expired (the client drops the token on 401); a network failure keeps the session.
                Logout();
            }
        }

        private bool SignIn(AuthExchangeResponse? response)
        {
            if (response?.User == null || string.IsNullOrEmpty(response.AccessToken)) return false;

            _client.SetAccessToken(response.AccessToken);
            CurrentUser = response.User;
            AuthStateChanged?.Invoke(true);
            return true;
        }

        private static int GetFreeLoopbackPort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }
    }
}
