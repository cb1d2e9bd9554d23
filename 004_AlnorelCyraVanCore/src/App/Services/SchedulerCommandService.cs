/*
 * Sends commands to a scheduler hub over HTTP and turns most failures into result objects instead
 * of exceptions. Most public calls get a client from GetClient, which sets the hub base address, a
 * User-Agent and an API key header from configuration. They then post a request DTO whose Command
 * string names the operation, or issue a GET, check the status and read the JSON reply. Errors are
 * logged and returned as Success = false with the exception message. GetTelegrafConfigAsync
 * differs: it builds its own client for Api:Url, authenticates with the caller's credentials and
 * rethrows on failure.
 */
using System;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Alnorel.CyraVan.Core.App.Services;

public class SchedulerCommandService : ISchedulerCommandService
{

    private readonly ILogger<SchedulerCommandService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;

    public SchedulerCommandService(
        ILogger<SchedulerCommandService> logger,
        IHttpClientFactory httpClientFactory,
        IConfiguration configuration)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
    }

    public async Task<SchedulerHubResponseDto> GetSchedulerStatusAsync()
    {
        try
        {
            // GetClient returns null only when building the client threw, and throwing here sends
            // that case into the catch so the caller gets a failed result carrying this message.
            var client = GetClient();

            if (client == null)
            {
                throw new Exception("HttpClient is null, check configuration");
            }

            var request = new SchedulerHubRequestDto()
            {
                Command = "GetSchedulerStatus"
            };

            // Status shares the base endpoint with SendSchedulerCommandAsync, and only the Command
            // value tells the hub which operation to run.
            var response = await client.PostAsJsonAsync("api/v1/schedulercommand", request);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<SchedulerHubResponseDto>();
            // A reply whose JSON body is null is treated as an error, so callers never receive a
            // null result.
            if (result is null)
            {
                throw new Exception("Empty response from schedulercommand endpoint.");
            }
            return result;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Error on GetSchedulerStatusAsync");
            return new SchedulerHubResponseDto() {Success = false,ErrorMessage = error.Message};
        }
    }

    public async Task<SchedulerHubResponseDto> TriggerRecurringJobAsync(string recurringJobId)
    {
        try
        {
            var client = GetClient();

            if (client == null)
            {
                throw new Exception("HttpClient is null, check configuration");
            }

            var request = new SchedulerHubTriggerRequestDto()
            {
                Command = "TriggerRecurringJob",
                RecurringJobId = recurringJobId
            };

            // Triggering uses its own route and DTO, and an empty reply becomes a failed result
            // without being logged.
            var response = await client.PostAsJsonAsync("api/v1/schedulercommand/trigger", request);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<SchedulerHubResponseDto>();
            return result ?? new SchedulerHubResponseDto() { Success = false, ErrorMessage = "Empty response." };
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Error on TriggerRecurringJobAsync");
            return new SchedulerHubResponseDto() { Success = false, ErrorMessage = error.Message };
        }
    }

    /// <summary>
    /// These three commands share SendSchedulerCommandAsync and differ only in Command and the
    /// optional fields they set.
    /// </summary>
    public async Task<SchedulerHubResponseDto> SetRecurringJobPausedAsync(string recurringJobId, bool paused)
        => await SendSchedulerCommandAsync(new SchedulerHubRequestDto()
        {
            Command = "SetRecurringJobPaused",
            RecurringJobId = recurringJobId,
            SchedulePaused = paused
        });

    public async Task<SchedulerHubResponseDto> GetLogAnalysisReportsAsync()
        => await SendSchedulerCommandAsync(new SchedulerHubRequestDto()
        {
            Command = "GetLogAnalysisReports"
        });

    public async Task<SchedulerHubResponseDto> GetLogAnalysisReportAsync(string fileName)
        => await SendSchedulerCommandAsync(new SchedulerHubRequestDto()
        {
            Command = "GetLogAnalysisReport",
            ReportFileName = fileName
        });

    private async Task<SchedulerHubResponseDto> SendSchedulerCommandAsync(SchedulerHubRequestDto request)
    {
        try
        {
            var client = GetClient();
            if (client == null)
            {
                throw new Exception("HttpClient is null, check configuration");
            }

            // The using disposes the response once the body has been read, on both the success and
            // failure paths.
            using var response = await client.PostAsJsonAsync("api/v1/schedulercommand", request);
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<SchedulerHubResponseDto>();
            return result ?? new SchedulerHubResponseDto { Success = false, ErrorMessage = "Empty response from scheduler." };
        }
        catch (Exception error)
        {
            // The command name is logged as a structured property, so this single handler
            // identifies which of the commands failed.
            _logger.LogError(error, "Error on {Command}", request.Command);
            return new SchedulerHubResponseDto() { Success = false, ErrorMessage = error.Message };
        }
    }

    public async Task<SchedulerConnectedAgentsResponseDto> GetConnectedAgentsAsync()
    {
        try
        {
            var client = GetClient();

            if (client == null)
            {
                throw new Exception("HttpClient is null, check configuration");
            }

            // Agents are read with a GET, so no command DTO is sent.
            var response = await client.GetAsync("api/v1/schedulercommand/agents");
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<SchedulerConnectedAgentsResponseDto>();
            if (result is null)
            {
                throw new Exception("Empty response from GetConnectedAgents endpoint.");
            }
            return result;
        }
        catch (Exception error)
        {
            _logger.LogError(error, "Error on GetConnectedAgents");
            return new SchedulerConnectedAgentsResponseDto() { Success = false, ErrorMessage = error.Message };
        }
    }

    public async Task<string> GetTelegrafConfigAsync(string? username, string? password, string agentName, string? version)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("api");
            client.BaseAddress = new Uri(_configuration.GetValue<string>("Api:Url")!);
            // Clearing removes any default headers the named client came with, so only the headers
            // added below are sent.
            client.DefaultRequestHeaders.Clear();

            // A password with this prefix is sent as an API key and the username is ignored;
            // otherwise Basic auth encodes "username:password" as ASCII, e.g. "a" and "b" give
            // "a:b" and "YTpi", and a null username gives ":b".
            if (!string.IsNullOrEmpty(password) && password.StartsWith("qmk_", StringComparison.OrdinalIgnoreCase))
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", password);
            }
            else
            {
                var credentials = $"{username}:{password}";
                var base64Credentials = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(credentials));
                client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", base64Credentials);
            }
            // A blank version falls back to LatestAgentVersion, so the header reads
            // "CyraVan.Admin/" followed by that value.
            var adminVersion = string.IsNullOrWhiteSpace(version) ? await LatestAgentVersion.GetAsync() : version!;
            client.DefaultRequestHeaders.Add("User-Agent", "CyraVan.Admin/" + adminVersion);

            var response = await client.GetAsync($"api/v1/configuration/{agentName}");

            // On a non-success status the body becomes the exception message, and the catch below
            // logs it again and rethrows, so callers must handle exceptions here.
            if (!response.IsSuccessStatusCode)
            {
                var errorContent = await response.Content.ReadAsStringAsync();
                _logger.LogError($"Error retrieving configuration. Status {response.StatusCode}, {errorContent}");
                throw new Exception(errorContent);
            }

            return await response.Content.ReadAsStringAsync();
        }
        catch (Exception error)
        {
            _logger.LogError(error, $"Error on GetTelegrafConfigAsync");
            throw;
        }
    }

    private HttpClient? GetClient()
    {
        try
        {
            // Any exception while building the client, such as an invalid hub URL, is swallowed
            // and reported as null.
            var client = _httpClientFactory.CreateClient("api");
            client.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());
            client.BaseAddress = new System.Uri(ApiUrls.GetHubUrl(_configuration));

            var apiKey = _configuration.GetValue<string>("Api:X-Api-Key");

            // Inside a container the webapp_api_key setting replaces Api:X-Api-Key, even when that
            // setting is missing.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                apiKey = _configuration["webapp_api_key"];
            }

            // The key is attached only if it has this prefix; otherwise an error is logged but the
            // client is still returned, and requests go out without an X-Api-Key header.
            if (!string.IsNullOrEmpty(apiKey) && apiKey.StartsWith("qmk_", StringComparison.OrdinalIgnoreCase))
            {
                client.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
            }
            else
            {
                _logger.LogError("Scheduler Key Not found");
            }
            return client;
        }
        catch
        {
            return null;
        }
    }
}
