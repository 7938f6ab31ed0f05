// Replacement of the company's admin API (installations, updates, sign-in, support tickets, countries, notifications),
// with its state in memory. Its sign-in page is a plain stand-in for Google's: a form taking an email and a name.
using System.Net;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Mvc;

namespace AdminApi;

/// <summary>
/// Builds one web server whose routes, all under /api/v1, read and change a single shared
/// AdminState, locking that object around each change. In sign-in, the posted form creates or
/// updates the user and stores a one-time code for their email, then redirects to the given address
/// with that code and the state value; the exchange call removes the code and issues a token, and
/// the direct exchange skips the code. Ticket and phone routes act only for the user that UserOf
/// finds for the request, and ticket lookups match that user's email. Notifications are filtered by
/// the x-installation-id header against recorded interactions. Update checks compare versions with
/// IsNewer, which strips a leading v and counts missing or non-numeric parts as 0, so "v1.2"
/// against "1.2.0" gives [1,2] and [1,2,0], which are equal, and no update is offered.
/// </summary>
public static class AdminApiServer
{
    public const string ApiPath = "/api/v1";

    /// <summary>Builds the server listening on <paramref name="url"/>, serving and changing <paramref name="state"/>.</summary>
    public static WebApplication Create(string url, AdminState state)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        var api = app.MapGroup(ApiPath);
        MapInstallations(api, state);
        MapUpdates(api, state);
        MapAuth(api, state);
        MapSupport(api, state);
        MapNotifications(api, state);
        return app;
    }

    private static void MapInstallations(RouteGroupBuilder api, AdminState state)
    {
        api.MapPost("/installations/register", (RegisterRequest request) =>
        {
            string id = string.IsNullOrWhiteSpace(request.InstallationId) ? Guid.NewGuid().ToString() : request.InstallationId;
            var installation = new Installation(id, Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(),
                request.DeviceFingerprint, request.DeviceName, request.ClientVersion);
            lock (state) state.Installations[id] = installation;
            return Results.Ok(new { success = true, installationId = id, credential = installation.Credential });
        });

        api.MapPost("/installations/heartbeat", (HeartbeatRequest request) =>
        {
            lock (state)
            {
                if (request.InstallationId == null || !state.Installations.TryGetValue(request.InstallationId, out var installation))
                    return Results.NotFound(new { success = false, message = "Unknown installation." });
                installation.Heartbeats++;
                installation.LastHeartbeatUtc = DateTime.UtcNow;
            }
            return Results.Ok(new { success = true });
        });
    }

    private static void MapUpdates(RouteGroupBuilder api, AdminState state)
    {
        api.MapPost("/updates/check", (UpdateCheckRequest request) =>
        {
            var release = state.Release;
            if (release == null || !IsNewer(release.Version, request.CurrentVersion))
                return Results.Ok(new { updateAvailable = false, message = "You have the latest version." });

            return Results.Ok(new
            {
                updateAvailable = true,
                version = release.Version,
                isMandatory = false,
                releaseNotes = $"Version {release.Version}.",
                downloadUrl = ApiPath + "/updates/download",
                checksumSha256 = release.Sha256,
                fileSizeBytes = release.Size.ToString()
            });
        });

        api.MapGet("/updates/download", () => state.Release == null
            ? Results.NotFound()
            : Results.File(state.Release.Path, "application/octet-stream", Path.GetFileName(state.Release.Path)));
    }

    private static void MapAuth(RouteGroupBuilder api, AdminState state)
    {
        // Stand-in for the provider's sign-in page.
        api.MapGet("/auth/{provider}/login", (string provider, string redirect_uri, [FromQuery(Name = "state")] string? returnState) => Results.Content(
            $"""
            <html><body><h3>Sign in with {WebUtility.HtmlEncode(provider)} (stand-in)</h3>
            <form method="post">
              <input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirect_uri)}" />
              <input type="hidden" name="state" value="{WebUtility.HtmlEncode(returnState)}" />
              <p>Email <input name="email" /></p><p>Name <input name="name" /></p>
              <button type="submit">Continue</button>
            </form></body></html>
            """, "text/html"));

        api.MapPost("/auth/{provider}/login", (HttpRequest request) =>
        {
            var form = request.Form;
            string email = form["email"].ToString().Trim();
            string redirectUri = form["redirect_uri"].ToString();
            if (email.Length == 0 || redirectUri.Length == 0) return Results.BadRequest("Email and redirect address are required.");

            string code = NewToken();
            lock (state)
            {
                state.UpsertUser(email, form["name"].ToString().Trim(), null);
                state.Codes[code] = email;
            }
            return Results.Redirect($"{redirectUri}?code={Uri.EscapeDataString(code)}&state={Uri.EscapeDataString(form["state"].ToString())}");
        }).DisableAntiforgery();

        api.MapPost("/auth/exchange", (ExchangeRequest request) =>
        {
            lock (state)
            {
                if (request.AuthorizationCode == null || !state.Codes.Remove(request.AuthorizationCode, out var email))
                    return Results.BadRequest(new { message = "Unknown or used authorization code." });
                return Results.Ok(state.IssueToken(email));
            }
        });

        api.MapPost("/auth/exchange/direct", (DirectExchangeRequest request) =>
        {
            if (string.IsNullOrWhiteSpace(request.Email)) return Results.BadRequest(new { message = "Email is required." });
            lock (state)
            {
                state.UpsertUser(request.Email.Trim(), request.Name ?? string.Empty, request.Avatar);
                return Results.Ok(state.IssueToken(request.Email.Trim()));
            }
        });

        api.MapGet("/auth/me", (HttpRequest request) =>
        {
            var user = state.UserOf(request);
            return user == null ? Results.Unauthorized() : Results.Ok(new { authenticated = true, user });
        });

        api.MapPost("/auth/phone", (HttpRequest request, PhoneRequest phone) =>
        {
            var user = state.UserOf(request);
            if (user == null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(phone.Phone)) return Results.BadRequest(new { message = "Phone is required." });
            lock (state) user.Phone = $"{phone.CountryCode} {phone.Phone}".Trim();
            return Results.Ok(user);
        });

        api.MapGet("/countries", () => state.Countries.Where(c => c.GetProperty("isActive").GetBoolean()));
    }

    private static void MapSupport(RouteGroupBuilder api, AdminState state)
    {
        api.MapGet("/support/tickets", (HttpRequest request) =>
        {
            var user = state.UserOf(request);
            if (user == null) return Results.Unauthorized();
            lock (state) return Results.Ok(state.Tickets.Where(t => t.OwnerEmail == user.Email).Reverse().ToList());
        });

        api.MapPost("/support/tickets", (HttpRequest request, CreateTicketRequest create) =>
        {
            var user = state.UserOf(request);
            if (user == null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(create.Subject) || string.IsNullOrWhiteSpace(create.Message))
                return Results.BadRequest(new { message = "Subject and message are required." });

            lock (state)
            {
                var ticket = new Ticket(Guid.NewGuid().ToString(), $"TKT-{++state.LastTicketNumber:D5}", create.Subject.Trim(),
                    create.Category ?? "General", create.Priority ?? "medium", user.Email);
                ticket.Messages.Add(new TicketMessage(Guid.NewGuid().ToString(), create.Message.Trim(), user.Name, DateTime.UtcNow));
                state.Tickets.Add(ticket);
                return Results.Ok(ticket);
            }
        });

        api.MapPost("/support/tickets/{id}/messages", (string id, HttpRequest request, AddMessageRequest add) =>
        {
            var user = state.UserOf(request);
            if (user == null) return Results.Unauthorized();
            if (string.IsNullOrWhiteSpace(add.Message)) return Results.BadRequest(new { message = "Message is required." });

            lock (state)
            {
                var ticket = state.Tickets.FirstOrDefault(t => t.Id == id && t.OwnerEmail == user.Email);
                if (ticket == null) return Results.NotFound();
                var message = new TicketMessage(Guid.NewGuid().ToString(), add.Message.Trim(), user.Name, DateTime.UtcNow);
                ticket.Messages.Add(message);
                ticket.Status = "awaiting_reply";
                return Results.Ok(message);
            }
        });
    }

    private static void MapNotifications(RouteGroupBuilder api, AdminState state)
    {
        // Each notification is returned until the installation asking has interacted with it.
        api.MapGet("/notifications", (HttpRequest request) =>
        {
            string installationId = request.Headers["x-installation-id"].ToString();
            lock (state)
            {
                return state.Notifications.Where(n => !state.Interactions.Any(i =>
                    i.InstallationId == installationId && i.NotificationId == n.GetProperty("id").GetString())).ToList();
            }
        });

        api.MapPost("/notifications/interact", (InteractionRequest interaction) =>
        {
            lock (state)
            {
                if (!state.Notifications.Any(n => n.GetProperty("id").GetString() == interaction.NotificationId))
                    return Results.NotFound();
                state.Interactions.Add(new Interaction(interaction.NotificationId!, interaction.InstallationId ?? string.Empty,
                    interaction.EventType ?? string.Empty, DateTime.UtcNow));
            }
            return Results.Ok(new { success = true });
        });
    }

    /// <summary>Dotted version comparison: true when <paramref name="candidate"/> is above <paramref name="current"/>.</summary>
    public static bool IsNewer(string candidate, string? current)
    {
        static int[] Parse(string? v) => (v ?? "0").TrimStart('v').Split('.').Select(p => int.TryParse(p, out int n) ? n : 0).ToArray();
        int[] a = Parse(candidate), b = Parse(current);
        for (int i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            int x = i < a.Length ? a[i] : 0, y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    internal static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
}
