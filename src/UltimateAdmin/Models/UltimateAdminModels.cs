/*
 * Defines the JSON shapes exchanged with the remote service: request bodies that the client
 * serializes and responses it deserializes. Each wire name is fixed by JsonPropertyName, so
 * renaming a C# property does not change the JSON, but editing an attribute does. Defaults such as
 * empty strings, "1.0.0", "General", "medium", a phone length of 10 and IsActive true apply
 * whenever incoming JSON omits the field or a sender leaves it unset. A few types add computed
 * members for display or for alternate access, and these either carry no attribute or are marked
 * ignored.
 */
using System;
using System.Text.Json.Serialization;

namespace WinMemoryCleaner.UltimateAdmin.Models
{
    /// <summary>
    /// Heartbeat body built by InstallationService. OsVersion is its only nullable field, and
    /// ClientVersion falls back to "1.0.0" when it is not set.
    /// </summary>
    public class HeartbeatRequest
    {
        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;

        [JsonPropertyName("deviceFingerprint")]
        public string DeviceFingerprint { get; set; } = string.Empty;

        [JsonPropertyName("clientVersion")]
        public string ClientVersion { get; set; } = "1.0.0";

        [JsonPropertyName("osVersion")]
        public string? OsVersion { get; set; }
    }

    /// <summary>
    /// Carries an authorization code and the installation id. Credential is the only optional
    /// field.
    /// </summary>
    public class ExchangeCodeRequest
    {
        [JsonPropertyName("authorizationCode")]
        public string AuthorizationCode { get; set; } = string.Empty;

        [JsonPropertyName("credential")]
        public string? Credential { get; set; }

        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;
    }

    /// <summary>
    /// User stays null when the JSON omits it, whatever Authenticated says.
    /// </summary>
    public class AuthMeResponse
    {
        [JsonPropertyName("authenticated")]
        public bool Authenticated { get; set; }

        [JsonPropertyName("user")]
        public UserInfoDto? User { get; set; }
    }

    /// <summary>
    /// Country entry. The raw number comes from "phonecode", and string views are layered over it.
    /// </summary>
    public class CountryDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("shortname")]
        public string Shortname { get; set; } = string.Empty;

        /// <summary>
        /// Alias over Shortname with no attribute. The serializer writes it under its own name
        /// "Code", and when reading, a "code" field also sets Shortname, with whichever of the two
        /// comes later in the JSON winning.
        /// </summary>
        public string Code
        {
            get => Shortname;
            set => Shortname = value;
        }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("phonecode")]
        public int Phonecode { get; set; }

        /// <summary>
        /// Ignored by JSON, so only Phonecode goes over the wire. The getter prefixes a plus sign,
        /// so Phonecode 91 reads as "+91".
        /// </summary>
        [JsonIgnore]
        public string PhoneCode
        {
            get => $"+{Phonecode}";
            set
            {
                // Setting "+44" trims the plus and stores 44. Null or a non-number such as "abc"
                // fails TryParse and leaves Phonecode unchanged.
                if (int.TryParse(value?.TrimStart('+'), out var val))
                {
                    Phonecode = val;
                }
            }
        }

        /// <summary>
        /// The value 10 is kept whenever incoming JSON omits "phoneLength".
        /// </summary>
        [JsonPropertyName("phoneLength")]
        public int PhoneLength { get; set; } = 10;

        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; } = true;

        [JsonPropertyName("flagUrl")]
        public string FlagUrl { get; set; } = string.Empty;

        /// <summary>
        /// Read-only: Name "India" with Phonecode 91 gives "India (+91)". With no attribute, it is
        /// still written out when the object is serialized.
        /// </summary>
        public string DisplayText => $"{Name} (+{Phonecode})";
    }

    /// <summary>
    /// Reply to an update check. UpdateService may clear UpdateAvailable after comparing Version
    /// with the running version. It also requires DownloadUrl and ChecksumSha256 before it
    /// downloads anything.
    /// </summary>
    public class CheckUpdateResponse
    {
        [JsonPropertyName("updateAvailable")]
        public bool UpdateAvailable { get; set; }

        [JsonPropertyName("version")]
        public string? Version { get; set; }

        [JsonPropertyName("buildNumber")]
        public int BuildNumber { get; set; }

        [JsonPropertyName("isMandatory")]
        public bool IsMandatory { get; set; }

        [JsonPropertyName("releaseNotes")]
        public string? ReleaseNotes { get; set; }

        [JsonPropertyName("downloadUrl")]
        public string? DownloadUrl { get; set; }

        [JsonPropertyName("checksumSha256")]
        public string? ChecksumSha256 { get; set; }

        /// <summary>
        /// Typed as a string, so the JSON must carry the size as a string. A bare number here makes
        /// deserialization of the whole reply fail.
        /// </summary>
        [JsonPropertyName("fileSizeBytes")]
        public string? FileSizeBytes { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }

    /// <summary>
    /// User details shared by AuthMeResponse and AuthExchangeResponse. Every field may be null.
    /// </summary>
    public class UserInfoDto
    {
        [JsonPropertyName("name")]
        public string? Name { get; set; }

        [JsonPropertyName("email")]
        public string? Email { get; set; }

        [JsonPropertyName("phone")]
        public string? Phone { get; set; }

        [JsonPropertyName("avatar")]
        public string? Avatar { get; set; }
    }

    /// <summary>
    /// Both the token and the user are optional in the reply, so either can come back null.
    /// </summary>
    public class AuthExchangeResponse
    {
        [JsonPropertyName("accessToken")]
        public string? AccessToken { get; set; }

        [JsonPropertyName("user")]
        public UserInfoDto? User { get; set; }
    }

    /// <summary>
    /// Provider sign-in details plus the installation id. Only Avatar is optional.
    /// </summary>
    public class DirectExchangeRequest
    {
        [JsonPropertyName("provider")]
        public string Provider { get; set; } = string.Empty;

        [JsonPropertyName("email")]
        public string Email { get; set; } = string.Empty;

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("avatar")]
        public string? Avatar { get; set; }

        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;
    }

    /// <summary>
    /// Phone update body that sends both a countryCode and a shortname alongside the number.
    /// </summary>
    public class UpdatePhoneRequest
    {
        [JsonPropertyName("phone")]
        public string Phone { get; set; } = string.Empty;

        [JsonPropertyName("countryCode")]
        public string CountryCode { get; set; } = string.Empty;

        [JsonPropertyName("shortname")]
        public string Shortname { get; set; } = string.Empty;
    }

    public class TicketMessageDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("senderName")]
        public string? SenderName { get; set; }

        /// <summary>
        /// Read by System.Text.Json's DateTime converter, which expects an ISO 8601 form.
        /// </summary>
        [JsonPropertyName("createdAt")]
        public DateTime CreatedAt { get; set; }
    }

    /// <summary>
    /// Messages starts as an empty list, so it is non-null when the JSON omits "messages".
    /// </summary>
    public class TicketDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("ticketNumber")]
        public string TicketNumber { get; set; } = string.Empty;

        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [JsonPropertyName("status")]
        public string Status { get; set; } = string.Empty;

        [JsonPropertyName("messages")]
        public System.Collections.Generic.List<TicketMessageDto> Messages { get; set; } = new();
    }

    /// <summary>
    /// SupportService.CreateTicketAsync always overwrites Category and Priority with its own
    /// parameters, whose defaults match these.
    /// </summary>
    public class CreateTicketRequest
    {
        [JsonPropertyName("subject")]
        public string Subject { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("category")]
        public string Category { get; set; } = "General";

        [JsonPropertyName("priority")]
        public string Priority { get; set; } = "medium";
    }

    public class AddMessageRequest
    {
        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// InstallationService.RegisterAsync fills every field from the client and DeviceIdentity.
    /// </summary>
    public class RegisterInstallRequest
    {
        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;

        [JsonPropertyName("deviceFingerprint")]
        public string DeviceFingerprint { get; set; } = string.Empty;

        [JsonPropertyName("deviceName")]
        public string DeviceName { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("architecture")]
        public string Architecture { get; set; } = string.Empty;

        [JsonPropertyName("osName")]
        public string OsName { get; set; } = string.Empty;

        [JsonPropertyName("osVersion")]
        public string OsVersion { get; set; } = string.Empty;

        [JsonPropertyName("clientVersion")]
        public string ClientVersion { get; set; } = string.Empty;
    }

    /// <summary>
    /// Success alone decides whether registration counts. InstallationId and Credential are each
    /// stored only when non-empty.
    /// </summary>
    public class RegisterInstallResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }

        [JsonPropertyName("installationId")]
        public string? InstallationId { get; set; }

        [JsonPropertyName("credential")]
        public string? Credential { get; set; }
    }

    public class HeartbeatResponse
    {
        [JsonPropertyName("success")]
        public bool Success { get; set; }
    }

    /// <summary>
    /// UpdateService.CheckForUpdateAsync fills this with platform "WINDOWS" and channel "stable".
    /// DeviceId carries the device fingerprint, not the installation id.
    /// </summary>
    public class CheckUpdateRequest
    {
        [JsonPropertyName("currentVersion")]
        public string CurrentVersion { get; set; } = string.Empty;

        [JsonPropertyName("platform")]
        public string Platform { get; set; } = string.Empty;

        [JsonPropertyName("architecture")]
        public string Architecture { get; set; } = string.Empty;

        [JsonPropertyName("channel")]
        public string Channel { get; set; } = string.Empty;

        [JsonPropertyName("deviceId")]
        public string DeviceId { get; set; } = string.Empty;
    }

    /// <summary>
    /// ActionUrl is optional, and the other fields default to empty strings.
    /// </summary>
    public class NotificationDto
    {
        [JsonPropertyName("id")]
        public string Id { get; set; } = string.Empty;

        [JsonPropertyName("title")]
        public string Title { get; set; } = string.Empty;

        [JsonPropertyName("message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("actionUrl")]
        public string? ActionUrl { get; set; }
    }

    /// <summary>
    /// Ties a notification id and an event type to an installation id. No set of EventType values
    /// is defined here.
    /// </summary>
    public class NotificationInteractionRequest
    {
        [JsonPropertyName("notificationId")]
        public string NotificationId { get; set; } = string.Empty;

        [JsonPropertyName("eventType")]
        public string EventType { get; set; } = string.Empty;

        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;
    }
}
