using Alnorel.CyraVan.API.DTO;
using ConfigWizard.Core.Model;
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Threading.Tasks;

namespace ConfigWizard.Core.Services;

public class AgentApiService
{
    public async Task<HttpStatusCode> WriteCredentialAsync(AgentConfig agentConfig, WindowsCredentialDTO credentialDTO)
    {
        // Only -1 short-circuits here; other values go on to the request.
        if (agentConfig.ApiPort == -1)
        {
            return HttpStatusCode.NotFound;
        }

        string baseUrl = $"http://127.0.0.1:{agentConfig.ApiPort}";

        var client = new HttpClient { BaseAddress = new Uri(baseUrl) };

        try
        {
            var response = await client.PostAsJsonAsync("agentapi/credential/write", credentialDTO);
            // A non-2xx reply throws and maps to InternalServerError, so only success codes are
            // returned from here.
            response.EnsureSuccessStatusCode();

            return response.StatusCode;
        }
        catch
        {
            return HttpStatusCode.InternalServerError;
        }
    }

    public async Task<string> ReadCredentialAsync(AgentConfig agentConfig, WindowsCredentialDTO credentialDTO)
    {
        if (agentConfig.ApiPort == -1)
        {
            return "";
        }

        string baseUrl = $"http://127.0.0.1:{agentConfig.ApiPort}";

        var client = new HttpClient { BaseAddress = new Uri(baseUrl) };

        try
        {
            var response = await client.PostAsJsonAsync("agentapi/credential/read", credentialDTO);
            response.EnsureSuccessStatusCode();

            var cred = await response.Content.ReadAsStringAsync();
            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true // handles "propertyKey" vs "Key"
            };
            var obj = JsonSerializer.Deserialize<WindowsCredentialDTO>(cred, options);

            // "" stands for a missing key, an HTTP error and a parse failure alike, so callers
            // cannot tell them apart.
            return obj.Key ?? "";
        }
        catch
        {
            return "";
        }
    }

    public async Task<AgentDetailsDto> GetAgentStatusAsync(AgentConfig agentConfig)
    {
        if (agentConfig.ApiPort == -1)
            return new AgentDetailsDto();

        string baseUrl = $"http://127.0.0.1:{agentConfig.ApiPort}";

        var client = new HttpClient { BaseAddress = new Uri(baseUrl) };

        try
        {
            return await client.GetFromJsonAsync<AgentDetailsDto>("agentapi/status");
        }
        catch
        {
            return new AgentDetailsDto();
        }
    }
}
