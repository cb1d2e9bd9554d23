/*
 * Calls the server's agent endpoints with HTTP Basic authentication: LoadAgentsAsync reads the
 * agent list and UninstallAgent posts an uninstall request for one agent. Each call builds its own
 * HttpClient with the base address, a User-Agent from GetUserAgent and the encoded credentials. It
 * throws HttpRequestException on a non-success status and otherwise deserializes the JSON reply.
 */
using Alnorel.CyraVan.API.DTO;
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace ConfigWizard.Core.Services
{
    public class CyraVanApiService
    {
        public async Task<GetAgentsResponseDto> LoadAgentsAsync(string baseAddress, string username, string password)
        {
            // Relative paths resolve against BaseAddress by URI rules, so the base address needs a
            // trailing slash; without one, its last path segment is replaced by api/v1/agents/.
            HttpClient client = new HttpClient { BaseAddress = new Uri(baseAddress) };
            string userAgent = GetUserAgent();
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);

            // Basic Auth vorbereiten
            string authInfo = $"{username}:{password}";
            // UTF-8 keeps non-ASCII characters in the user name or password intact.
            string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));
            // The header value is "Basic " plus the Base64 of user:password; Basic authentication
            // splits at the first colon, so the user name cannot contain one.
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", encodedAuth);

            HttpResponseMessage response = await client.GetAsync("api/v1/agents/");
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<GetAgentsResponseDto>();
        }

        public async Task<UninstallAgentResponseDto> UninstallAgent(string baseAddress, string username, string password, string agentName)
        {
            HttpClient client = new HttpClient { BaseAddress = new Uri(baseAddress) };
            string userAgent = GetUserAgent();
            client.DefaultRequestHeaders.Add("User-Agent", userAgent);

            // Basic Auth vorbereiten
            string authInfo = $"{username}:{password}";
            string encodedAuth = Convert.ToBase64String(Encoding.UTF8.GetBytes(authInfo));
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", encodedAuth);

            // The agent name is sent twice: once in the path and once as the JSON body, serialized
            // as a JSON string.
            HttpResponseMessage response = await client.PostAsJsonAsync($"api/v1/agents/uninstall/{agentName}", agentName);
            response.EnsureSuccessStatusCode();

            return await response.Content.ReadFromJsonAsync<UninstallAgentResponseDto>();
        }

        public string GetUserAgent()
        {
            FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName);
            string version = fileVersionInfo.FileMajorPart.ToString() + "." + fileVersionInfo.FileMinorPart.ToString() + "." + fileVersionInfo.FileBuildPart.ToString();
            return $"CyraVan.Agent/{version} (CyraVan.Agent; copyright alnorel {DateTime.Now.Year})";
        }
    }
}
