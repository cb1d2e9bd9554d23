/*
 * Turns agent hub requests into response DTOs by calling the injected services. Every handler
 * except the default one creates its response object first and fills it inside a try block. On any
 * exception it sets Success to false and copies the exception message, so callers get a DTO
 * instead of an exception. The query plan and running-query handlers find the target server in the
 * list returned by the API proxy. The trigger handler reads a JSON list of job cache elements from
 * a given path, then either triggers the matching Hangfire recurring job or enqueues a new run.
 */
using Hangfire;
using Hangfire.Storage;
using Alnorel.CyraVan.Agent.Jobs;
using Alnorel.CyraVan.Agent.Services;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.Util;
using System.Text.Json;

namespace Alnorel.CyraVan.Agent.Handlers
{
    public class AgentHubCommandHandler
    {
        private readonly TelegrafService _telegrafService;
        private readonly QueryPlanService _queryPlanService;
        private readonly ApiProxyService _apiProxyService;
        private readonly AgentService _agentService;
        private readonly RunningQueriesService _runningQueriesService;

        public AgentHubCommandHandler(
            TelegrafService telegrafService,
            QueryPlanService queryPlanService,
            ApiProxyService apiProxyService,
            AgentService agentService,
            RunningQueriesService runningQueriesService)
        {
            _telegrafService = telegrafService;
            _queryPlanService = queryPlanService;
            _apiProxyService = apiProxyService;
            _agentService = agentService;
            _runningQueriesService = runningQueriesService;
        }

        /// <summary>
        /// Acknowledges any request with Success true and no payload, without reading the request.
        /// </summary>
        public AgentHubResponseDto HandleDefaultCommand(AgentHubRequestDto request)
        {
            var response = new AgentHubResponseDto
            {
                Success = true
            };
            return response;
        }

        /// <summary>
        /// Success is true whenever GetAgentStatus returns, even if it returns null.
        /// </summary>
        public AgentDataCollectionStatusResponseDto HandleGetAgentStatus(AgentHubRequestDto request)
        {
            var response = new AgentDataCollectionStatusResponseDto();
            try
            {
                var status = _agentService.GetAgentStatus();
                response.AgentDetails = status;

                response.Success = true;
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage = ex.Message;
            }
            return response;
        }

        /// <summary>
        /// Success and ErrorMessage come straight from the tuple the Telegraf service returns, so a
        /// failed start that the service reports, rather than throws, still reaches the caller with
        /// its message.
        /// </summary>
        public async Task<AgentHubResponseDto> HandleStartTelegraf(AgentHubRequestDto request)
        {
            var result = new AgentHubResponseDto();
            try
            {
                var (success, message) = await _telegrafService.StartTelegrafAsync();
                result.Success = success;
                result.ErrorMessage = message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Mirrors the start handler: the service's own success flag and message are passed through
        /// unchanged.
        /// </summary>
        public async Task<AgentHubResponseDto> HandleStopTelegraf(AgentHubRequestDto request)
        {
            var result = new AgentHubResponseDto();
            try
            {
                var (success, message) = await _telegrafService.StopTelegrafAsync();
                result.Success = success;
                result.ErrorMessage = message;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// The server is matched by exact, case-sensitive name against the API server list. An
        /// unknown name puts the literal text "Invalid Server" in QueryPlanXML while Success stays
        /// true.
        /// </summary>
        public async Task<AgentQueryPlanResponseDto> HandleGetQueryPlan(AgentHubQueryPlanRequestDto request)
        {
            var result = new AgentQueryPlanResponseDto();
            string queryPlanXML = null;
            try
            {
                var servers = await _apiProxyService.GetServersAsync();
                var server = servers.FirstOrDefault(s => s.Name == request.ServerName);
                if (server != null)
                {
                    queryPlanXML = await _queryPlanService.GetQueryPlan(server, request.QueryHash, request.DatabaseName, request.QueryText);
                }
                else
                {
                    queryPlanXML = "Invalid Server";
                }

                // Opzionale minimizzazione
                if (request.MinimizeXml && queryPlanXML != null && queryPlanXML != "Invalid Server" && queryPlanXML != "Not Found")
                {
                    // Minimization is skipped for null and for the two sentinel strings, so only
                    // real plan XML reaches the minimizer.
                    queryPlanXML = ExecutionPlanMinimizer.Minimize(queryPlanXML);
                }

                result.QueryPlanXML = queryPlanXML;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Success means at least one server answered. Errors from failing servers still build up
        /// in ErrorMessage as "[name] message; " segments. Example: with two servers where one
        /// throws, Success is true, Queries holds the other server's rows, and ErrorMessage holds
        /// one segment.
        /// </summary>
        public async Task<AgentRunningQueriesResponseDto> HandleGetRunningQueries(AgentHubRequestDto request)
        {
            var result = new AgentRunningQueriesResponseDto();
            try
            {
                var servers = await _apiProxyService.GetServersAsync();
                if (servers == null)
                {
                    result.Success = false;
                    result.ErrorMessage = "Could not retrieve server list from API (GetServersAsync returned null).";
                    return result;
                }

                // The Instance name arrives with a path separator as the agent is truly connected to the API;
                // in the API DB the separator is stored as a ':' character.
                // Here we restore the path separator before performing a case insensitive search among the servers.
                if (!string.IsNullOrEmpty(request?.Instance))
                {
                    // Example: an Instance of "HOST:SQL01" is searched as "HOST\SQL01", and
                    // "host\sql01" would also match.
                    var serverName = request.Instance.Replace(':', '\\');
                    // A filter that matches nothing leaves an empty list, so the loop runs zero
                    // times and the not-monitored message below is produced.
                    servers = servers.Where(s => string.Equals(s?.Name, serverName, StringComparison.OrdinalIgnoreCase)).ToList();
                }

                int succeeded = 0;
                foreach (var server in servers)
                {
                    try
                    {
                        result.Queries.AddRange(await _runningQueriesService.GetRunningQueriesAsync(server));
                        succeeded++;
                    }
                    catch (Exception ex)
                    {
                        // per-server failure (network/permissions) must not silence the other servers
                        result.ErrorMessage += $"[{server?.Name}] {ex.Message}; ";
                    }
                }

                // With no Instance filter and an empty server list, succeeded stays 0 and the
                // not-monitored message is built with an empty instance name.
                result.Success = succeeded > 0;
                if (!result.Success && string.IsNullOrEmpty(result.ErrorMessage))
                {
                    // if the target istance is not monitored by this agent
                    result.ErrorMessage = "Instance '" + request?.Instance + "' is not monitored by this agent.";
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Success only reports that the test call completed without throwing; the result of the
        /// connection test itself is carried in InstanceConnection.
        /// </summary>
        public async Task<AgentCheckInstanceResponseDto> HandleCheckInstance(AgentHubCheckInstanceRequestDto request)
        {
            var result = new AgentCheckInstanceResponseDto();
            try
            {
                var connectionRes = await _agentService.TestConnectionAsync(request.serverDto);
                result.InstanceConnection = connectionRes;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        public AgentLogsResponseDto HandleGetLogs(AgentLogsRequestDto request)
        {
            var result = new AgentLogsResponseDto();
            try
            {
                // The request's Filter is passed unchanged to the agent service, which decides
                // what it selects.
                result.Logs = _agentService.GetAgentLogs(request.Filter);
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }


        /// <summary>
        /// Looks up the requested CyraVan job id in the cache file at cachePath. If the cached
        /// Hangfire id belongs to an existing recurring job, that job is triggered at once.
        /// Otherwise the job definition is fetched again from the API and enqueued as a single run.
        /// Success starts false, so every early return reports failure.
        /// </summary>
        public async Task<AgentTriggerJobResponseDto> HandleTriggerJob(AgentHubTriggerJobRequestDto request, string cachePath)
        {
            var result = new AgentTriggerJobResponseDto { Success = false };
            try
            {

                if (!File.Exists(cachePath))
                {
                    result.ErrorMessage = "Cache file not found: " + cachePath;
                    return result;
                }

                var json = await File.ReadAllTextAsync(cachePath);
                var cache = JsonSerializer.Deserialize<List<JobCacheElement>>(json);

                var cached = cache.FirstOrDefault(x => x.CyraVanJobId == request.JobId);

                // An entry without a Hangfire id gives nothing to look up in Hangfire, so the
                // request fails here.
                if (cached == null || string.IsNullOrEmpty(cached.HangfireJobId))
                {
                    result.ErrorMessage = "Missing Job in cache";
                }
                else
                {
                    // Only recurring jobs are searched, so a cached one-time background job id is
                    // not found and falls through to the enqueue path.
                    var connection = Hangfire.JobStorage.Current.GetConnection();
                    var recurringJobs = connection.GetRecurringJobs();
                    var recJob = recurringJobs.FirstOrDefault(r => r.Id == cached.HangfireJobId);

                    if (recJob != null)
                    {
                        // Trigger the recurring job
                        RecurringJob.TriggerJob(cached.HangfireJobId);
                        result.Success = true;
                    }
                    else
                    {
                        // fallback: enqueue the job executing its method with the DTO
                        var jobs = await _apiProxyService.GetJobsAsync();
                        var job = jobs.FirstOrDefault(j => j.Id == request.JobId);
                        if (job == null)
                        {
                            result.ErrorMessage = "Job non trovato via API Proxy.";
                            return result;
                        }
                        // The enqueued run does not touch any recurring schedule or the cache
                        // file.
                        BackgroundJob.Enqueue<CyraVanJobs>(x => x.ExecuteAsync(job));
                        result.Success = true;
                    }
                }
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }

        /// <summary>
        /// Always reports Ping and Success as true; the try block holds only assignments.
        /// </summary>
        public AgentPingResponseDto HandlePing(AgentHubRequestDto request)
        {
            var result = new AgentPingResponseDto();
            try
            {
                result.Ping = true;
                result.Success = true;
            }
            catch (Exception ex)
            {
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }
            return result;
        }
    }
}
