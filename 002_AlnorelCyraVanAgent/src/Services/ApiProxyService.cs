/*
 * Wraps the agent's calls to the CyraVan server API: fetching jobs and servers for the configured
 * agent name, posting job logs, server and job updates, and sending ping commands. Each method
 * creates a client named "api" from the factory, sends JSON and reads a typed response DTO. The
 * agent name is read from configuration once, in the constructor, and reused for paths and log
 * records. Failures are logged; GetJobsAsync rethrows, GetServersAsync returns null, and the other
 * methods return false.
 */
using Alnorel.CyraVan.API.DTO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using Alnorel.CyraVan.Core;

namespace Alnorel.CyraVan.Agent.Services;

public class ApiProxyService
{
    private readonly ILogger<ApiProxyService> _logger;
    private readonly IHttpClientFactory _httpClientFactory;
    private readonly IConfiguration _configuration;
    private readonly string _agentName;

    public ApiProxyService(ILogger<ApiProxyService> logger, IHttpClientFactory httpClientFactory, IConfiguration configuration)
    {
        _logger = logger;
        _httpClientFactory = httpClientFactory;
        _configuration = configuration;
        // If the key is missing this stays null, and the job and server paths then end with an
        // empty segment.
        _agentName = _configuration.GetValue<string>("CyraVan:AgentName");
    }

    public async Task<IEnumerable<JobDto>> GetJobsAsync()
    {
        try
        {
            // Each CreateClient call returns a new HttpClient, so adding User-Agent to its default
            // headers does not pile up across calls.
            var client = _httpClientFactory.CreateClient("api");
            client.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());

            // The agent name comes from CyraVan:AgentName and is inserted into the path
            // unescaped.
            var httpResponse = await client.GetAsync($"api/v1/jobs/{_agentName}");
            // A non-success body is read as text, logged, and thrown as HttpRequestException with
            // the status code; the catch below logs it again before rethrowing.
            if (!httpResponse.IsSuccessStatusCode)
            {
                var errorMessage = await httpResponse.Content.ReadAsStringAsync();
                _logger.LogError($"Error retrieving jobs. Status Code: {httpResponse.StatusCode}, Message: {errorMessage}");
                throw new HttpRequestException(errorMessage, null, httpResponse.StatusCode);
            }
            var response = await httpResponse.Content.ReadFromJsonAsync<GetJobsResponseDto>();

            // A response with no Jobs list yields an empty sequence rather than null.
            return response.Jobs ?? Enumerable.Empty<JobDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetJobsAsync");

            // Unlike the other methods here, job retrieval failures reach the caller.
            throw;
        }
    }

    /// <summary>
    /// Builds a log record stamped with the current UTC time and this agent's name, and returns the
    /// server's Result flag; any failure, including a non-success status, is logged and reported as
    /// false.
    /// </summary>
    public async Task<bool> WriteLogAsync(JobDto job, Guid executionId, string serverName, JobStatusEnum status, string message)
    {
        try
        {
            var request = new WriteLogRequestDto()
            {
                Date = DateTime.UtcNow,
                JobId = job.Id,
                ExecutionId = executionId,
                Name = job.Name,
                Status = status,
                Message = message,
                AgentName = _agentName,
                ServerName = serverName,
            };

            var client = _httpClientFactory.CreateClient("api");
            var httpResponse = await client.PostAsJsonAsync("api/v1/jobs/WriteLog", request);
            httpResponse.EnsureSuccessStatusCode();
            var response = await httpResponse.Content.ReadFromJsonAsync<WriteLogResponseDto>();

            return response.Result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on WriteLogAsync");
            return false;
        }
    }

    public async Task<IEnumerable<ServerDto>> GetServersAsync()
    {
        try
        {
            var client = _httpClientFactory.CreateClient("api");
            client.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());

            var httpResponse = await client.GetAsync($"api/v1/servers/{_agentName}");
            httpResponse.EnsureSuccessStatusCode();
            var response = await httpResponse.Content.ReadFromJsonAsync<GetServersResponseDto>();

            return response.Servers ?? Enumerable.Empty<ServerDto>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on GetServersAsync");
            // Callers must tell this null apart from the empty sequence returned when the response
            // has no servers.
            return null;
        }
    }

    /// <summary>
    /// Posts the whole collection in one request and returns the server's Result flag, or false on
    /// any error.
    /// </summary>
    public async Task<bool> UpdateServers(IEnumerable<ServerUpdateDto> servers)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("api");
            client.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());

            var httpResponse = await client.PostAsJsonAsync("api/v1/servers", servers);
            httpResponse.EnsureSuccessStatusCode();
            var response = await httpResponse.Content.ReadFromJsonAsync<UpdateServersResponseDto>();
            return response.Result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on UpdateServers");
            return false;
        }
    }

    public async Task<bool> UpdateJobAsync(JobDto job)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("api");
            var httpResponse = await client.PostAsJsonAsync($"api/v1/jobs/{job.Id}", job);
            httpResponse.EnsureSuccessStatusCode();
            var response = await httpResponse.Content.ReadFromJsonAsync<UpdateJobResponseDto>();
            return response.Result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on UpdateJobAsync");
            return false;
        }
    }

    /// <summary>
    /// Sends a Ping command for the given organization and agent name, which need not match the
    /// configured name; false covers both a negative answer and any failure.
    /// </summary>
    public async Task<bool> PingCyraVan(string organization, string agentName)
    {
        try
        {
            var client = _httpClientFactory.CreateClient("api");

            var request = new AgentHubRequestDto()
            {
                Organization = organization,
                AgentName = agentName,
                Command = "Ping"
            };
            var httpResponse = await client.PostAsJsonAsync($"api/v1/agentcommand", request);
            httpResponse.EnsureSuccessStatusCode();
            var response = await httpResponse.Content.ReadFromJsonAsync<AgentPingResponseDto>();

            return response.Ping;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error on PingCyraVan");
            return false;
        }
    }
}
