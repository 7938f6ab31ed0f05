using System;
using System.Text.Json.Serialization;

namespace WinMemoryCleaner.UltimateAdmin.Models
{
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

    public class ExchangeCodeRequest
    {
        [JsonPropertyName("authorizationCode")]
        public string AuthorizationCode { get; set; } = string.Empty;

        [JsonPropertyName("credential")]
        public string? Credential { get; set; }

        [JsonPropertyName("installationId")]
        public string InstallationId { get; set; } = string.Empty;
    }

    public class AuthMeResponse
    {
        [JsonPropertyName("authenticated")]
        public bool Authenticated { get; set; }

        [JsonPropertyName("user")]
        public UserInfoDto? User { get; set; }
    }

    public class CountryDto
    {
        [JsonPropertyName("id")]
        public int Id { get; set; }

        [JsonPropertyName("shortname")]
        public string Shortname { get; set; } = string.Empty;

        public string Code
        {
            get => Shortname;
            set => Shortname = value;
        }

        [JsonPropertyName("name")]
        public string Name { get; set; } = string.Empty;

        [JsonPropertyName("phonecode")]
        public int Phonecode { get; set; }

        public string PhoneCode
        {
            get => $"+{Phonecode}";
            set
            {
                if (int.TryParse(value?.TrimStart('+'), out var val))
                {
                    Phonecode = val;
                }
            }
        }

        [JsonPropertyName("phoneLength")]
        public int PhoneLength { get; set; } = 10;

        [JsonPropertyName("isActive")]
        public bool IsActive { get; set; } = true;

        [JsonPropertyName("flagUrl")]
        public string FlagUrl { get; set; } = string.Empty;

        public string DisplayText => $"{Name} (+{Phonecode})";
    }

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

        [JsonPropertyName("fileSizeBytes")]
        public string? FileSizeBytes { get; set; }

        [JsonPropertyName("message")]
        public string? Message { get; set; }
    }
}
