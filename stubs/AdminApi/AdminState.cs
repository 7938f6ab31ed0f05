// Replacement of the company's admin API: the in-memory state of the stand-in server and the shapes it reads and writes.
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace AdminApi;

public sealed class AdminState
{
    public AdminState(string? releaseVersion = null, string? releaseFile = null)
    {
        if (!string.IsNullOrEmpty(releaseVersion) && !string.IsNullOrEmpty(releaseFile))
        {
            byte[] bytes = File.ReadAllBytes(releaseFile);
            Release = new ReleaseInfo(releaseVersion, Path.GetFullPath(releaseFile), bytes.LongLength,
                Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant());
        }

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("data.json")!;
        using var data = JsonDocument.Parse(stream);
        Countries = data.RootElement.GetProperty("countries").EnumerateArray().Select(e => e.Clone()).ToList();
        Notifications = data.RootElement.GetProperty("notifications").EnumerateArray().Select(e => e.Clone()).ToList();
    }

    public ReleaseInfo? Release { get; }
    public List<JsonElement> Countries { get; }
    public List<JsonElement> Notifications { get; }
    public Dictionary<string, Installation> Installations { get; } = new();
    public Dictionary<string, User> UsersByEmail { get; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Tokens { get; } = new();
    public Dictionary<string, string> Codes { get; } = new();
    public List<Ticket> Tickets { get; } = new();
    public List<Interaction> Interactions { get; } = new();
    public int LastTicketNumber { get; set; }

    public User UpsertUser(string email, string name, string? avatar)
    {
        if (!UsersByEmail.TryGetValue(email, out var user))
        {
            user = new User { Email = email };
            UsersByEmail[email] = user;
        }
        if (name.Length > 0) user.Name = name;
        if (avatar != null) user.Avatar = avatar;
        return user;
    }

    public object IssueToken(string email)
    {
        string token = AdminApiServer.NewToken();
        Tokens[token] = email;
        return new { accessToken = token, user = UsersByEmail[email] };
    }

    /// <summary>The user whose bearer token the request carries, or null.</summary>
    public User? UserOf(HttpRequest request)
    {
        string header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)) return null;
        lock (this)
        {
            return Tokens.TryGetValue(header.Substring(7).Trim(), out var email) ? UsersByEmail[email] : null;
        }
    }
}

public sealed record ReleaseInfo(string Version, string Path, long Size, string Sha256);

public sealed class Installation(string id, string credential, string? fingerprint, string? deviceName, string? clientVersion)
{
    public string Id { get; } = id;
    public string Credential { get; } = credential;
    public string? Fingerprint { get; } = fingerprint;
    public string? DeviceName { get; } = deviceName;
    public string? ClientVersion { get; } = clientVersion;
    public int Heartbeats { get; set; }
    public DateTime? LastHeartbeatUtc { get; set; }
}

public sealed class User
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string? Avatar { get; set; }
}

public sealed class Ticket(string id, string ticketNumber, string subject, string category, string priority, string ownerEmail)
{
    public string Id { get; } = id;
    public string TicketNumber { get; } = ticketNumber;
    public string Subject { get; } = subject;
    public string Category { get; } = category;
    public string Priority { get; } = priority;
    public string Status { get; set; } = "open";
    [System.Text.Json.Serialization.JsonIgnore]
    public string OwnerEmail { get; } = ownerEmail;
    public List<TicketMessage> Messages { get; } = new();
}

public sealed record TicketMessage(string Id, string Message, string SenderName, DateTime CreatedAt);

public sealed record Interaction(string NotificationId, string InstallationId, string EventType, DateTime AtUtc);

public sealed record RegisterRequest(string? InstallationId, string? DeviceFingerprint, string? DeviceName, string? ClientVersion);
public sealed record HeartbeatRequest(string? InstallationId, string? DeviceFingerprint);
public sealed record UpdateCheckRequest(string? CurrentVersion, string? Platform, string? Architecture, string? Channel);
public sealed record ExchangeRequest(string? AuthorizationCode, string? InstallationId);
public sealed record DirectExchangeRequest(string? Provider, string? Email, string? Name, string? Avatar);
public sealed record PhoneRequest(string? Phone, string? CountryCode, string? Shortname);
public sealed record CreateTicketRequest(string? Subject, string? Message, string? Category, string? Priority);
public sealed record AddMessageRequest(string? Message);
public sealed record InteractionRequest(string? NotificationId, string? EventType, string? InstallationId);
