using System;

namespace WinMemoryCleaner.UltimateAdmin
{
    /// <summary>
    /// Where the admin API lives, its route names, and version comparison for updates.
    /// </summary>
    public static class ApiRoutes
    {
        /// <summary>Environment variable that points the app at another admin API (such as the replacement in stubs/).</summary>
        public const string ApiBaseVariable = "TALVORIX_API_BASE";
        public const string ProductionApiBase = "https://api.company.example/api/v1";

        public static string GetActiveApiBase()
        {
            var configured = Environment.GetEnvironmentVariable(ApiBaseVariable);
            return string.IsNullOrWhiteSpace(configured) ? ProductionApiBase : configured.Trim().TrimEnd('/');
        }

        /// <summary>The API's host, without the API path.</summary>
        public static string GetActiveBaseUrl()
        {
            return new Uri(GetActiveApiBase()).GetLeftPart(UriPartial.Authority);
        }

        public static string SupportTicketMessages(string ticketId)
        {
            return $"support/tickets/{Uri.EscapeDataString(ticketId)}/messages";
        }

        /// <summary>True when the dotted version <paramref name="candidate"/> is above <paramref name="current"/>.</summary>
        public static bool IsNewerVersion(string? candidate, string current)
        {
            var next = ParseVersion(candidate);
            var installed = ParseVersion(current);
            if (next == null || installed == null) return false;

            for (int i = 0; i < Math.Max(next.Length, installed.Length); i++)
            {
                int a = i < next.Length ? next[i] : 0;
                int b = i < installed.Length ? installed[i] : 0;
                if (a != b) return a > b;
            }
            return false;
        }

        private static int[]? ParseVersion(string? version)
        {
            if (string.IsNullOrWhiteSpace(version)) return null;
            var parts = version.Trim().TrimStart('v', 'V').Split('.');
            var numbers = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], out numbers[i]) || numbers[i] < 0) return null;
            }
            return numbers;
        }
    }
}
