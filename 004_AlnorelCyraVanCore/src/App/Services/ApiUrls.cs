using Microsoft.Extensions.Configuration;

namespace Alnorel.CyraVan.Core.App.Services
{
    /// <summary>
    /// Helpers for resolving the portal's API endpoints.
    /// </summary>
    public static class ApiUrls
    {
        /// <summary>
        /// The agent "hub" API URL. Falls back to <c>Api:Url</c> when no separate hub API is configured.
        /// </summary>
        public static string? GetHubUrl(IConfiguration configuration)
        {
            var hubUrl = configuration["Api:HubUrl"];
            // A blank or whitespace-only Api:HubUrl counts as unset. The result is null when
            // neither setting is present.
            return string.IsNullOrWhiteSpace(hubUrl) ? configuration["Api:Url"] : hubUrl;
        }
    }
}
