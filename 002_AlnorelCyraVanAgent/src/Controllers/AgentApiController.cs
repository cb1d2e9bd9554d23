/*
 * Serves the agent's local HTTP API under the agentapi route and hands the work to injected
 * services. It gathers running queries across the servers returned by the API proxy, and it
 * returns status, connection tests and zipped logs. It also manages stored credentials and takes
 * enrollment keys. Most actions catch exceptions and turn them into an empty DTO, an error message
 * or an error status code. Credential writes and deletes touch two targets: the one the caller
 * names and the one agentService.GetXeSmartTargetCredString returns. When the agent runs in
 * API-only mode, enrollment stops the host through the application lifetime.
 */
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using System.ComponentModel.DataAnnotations;
using System.Net;
using System.Net.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Agent.Services;
using System.Linq;
using Microsoft.Extensions.Primitives;

namespace Alnorel.CyraVan.Agent.Controllers
{
    
    /// <summary>
    /// With ApiController, complex parameters such as ServerDto and WindowsCredentialDTO are bound
    /// from the request body without an explicit attribute.
    /// </summary>
    [ApiController]
    [Route("agentapi")]
    public class AgentApiController : ControllerBase
    {
        private readonly IHttpClientFactory _httpClientFactory;
        readonly TelegrafService telegrafService;
        readonly AgentService agentService;
        readonly ApiProxyService apiProxyService;
        readonly ICredentialService _credentialService;
        /// <summary>
        /// Used only by enrollment, to stop the host application after keys are stored in API-only
        /// mode.
        /// </summary>
        readonly IHostApplicationLifetime _lifetime;
        readonly RunningQueriesService _runningQueriesService;
        readonly ILogger<AgentApiController> _logger;

        public AgentApiController(TelegrafService _telegrafService, ApiProxyService _apiProxyService, ICredentialService _CredentialService, IHttpClientFactory httpClientFactory, ILogger<AgentApiController> logger, AgentService _agentService, RunningQueriesService runningQueriesService, IHostApplicationLifetime lifetime)
        {
            this.telegrafService = _telegrafService;
            this.apiProxyService = _apiProxyService;
            this._credentialService = _CredentialService;
            this._httpClientFactory = httpClientFactory;
            this._logger = logger;
            this.agentService = _agentService;
            _runningQueriesService = runningQueriesService;
            _lifetime = lifetime;
        }

        [HttpGet("runningqueries")]
        public async Task<AgentRunningQueriesResponseDto> GetRunningQueriesAsync()
        {
            AgentRunningQueriesResponseDto result = new AgentRunningQueriesResponseDto();

            try
            {
                // A null list is reported as a failure. An empty list is different: it falls
                // through to Success with no queries.
                var servers = await apiProxyService.GetServersAsync();
                if (servers == null)
                {
                    result.Success = false;
                    result.ErrorMessage = "Could not retrieve server list from API (GetServersAsync returned null).";
                    return result;
                }

                foreach (var server in servers)
                {
                    // Each server is queried on its own, so a failing server keeps the results
                    // already gathered. Its error is appended and Success stays true. Example: for
                    // servers A and B where B throws "timeout", Queries holds A's rows and
                    // ErrorMessage is "[B] timeout; ".
                    try
                    {
                        result.Queries.AddRange(await _runningQueriesService.GetRunningQueriesAsync(server));
                    }
                    catch (Exception ex)
                    {
                        // server?.Name allows a null entry in the list. Appending to a null
                        // ErrorMessage starts from an empty string.
                        result.ErrorMessage += $"[{server?.Name}] {ex.Message}; ";
                    }
                }

                result.Success = true;
            }
            catch (Exception ex)
            {
                // This is reached only when fetching the server list throws. It replaces any
                // partial error text with that exception's message.
                result.Success = false;
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        [HttpGet("status")]
        public AgentDetailsDto GetAgentStatus()
        {
            try
            {
                var result = agentService.GetAgentStatus();
                return result;
            }
            catch (Exception ex)
            {
                // The caller still gets a normal response, but with a default-valued DTO and no
                // error status.
                _logger.LogError(ex, "Error in GetAgentDetails");
                return new();
            }
        }

        [HttpPost("checkinstance")]
        public async Task<TestServerConnectionDto> TestConnectionAsync(ServerDto serverDto)
        {
            try
            {
                // Failures below produce a default TestServerConnectionDto, so callers must read
                // its fields to spot a failed test.
                var testResult = await agentService.TestConnectionAsync(serverDto);
                return testResult;
            }
            catch (Exception ex)
            {
                _logger.LogError("Error in checkinstance: " + ex.Message);
                return new();
            }
        }

        [HttpPost("credential/write")]
        public IActionResult WriteCredential(WindowsCredentialDTO credentialDTO)
        {
            const string errorCaption = "Error on writing credential";
            try
            {
                // This second target name is fetched first so that both targets receive the same
                // change.
                string xeSmartTargetCredString = agentService.GetXeSmartTargetCredString();
                
                _logger.LogInformation($"Writing credential for target \"{credentialDTO.Target}\" and \"{xeSmartTargetCredString}\"");

                // A null or empty Key means removal and deletes both targets. Otherwise both get
                // the same user name and key.
                if (string.IsNullOrEmpty(credentialDTO.Key))
                {
                    _credentialService.DeleteCredential(credentialDTO.Target);
                    _credentialService.DeleteCredential(xeSmartTargetCredString);
                }
                else
                {
                    _credentialService.WriteCredential(credentialDTO.Target, credentialDTO.UserName, credentialDTO.Key);
                    _credentialService.WriteCredential(xeSmartTargetCredString, credentialDTO.UserName, credentialDTO.Key);
                }

                return Ok();
            }
            catch (Exception e)
            {
                _logger.LogError($"{errorCaption}: " + e.Message);
                // Any failure on either target is returned as 400 with the exception message.
                return BadRequest(e.Message);
            }
        }

        [HttpPost("credential/read")]
        public WindowsCredentialDTO ReadCredential(WindowsCredentialDTO credentialDTO)
        {
            const string errorCaption = "Error on reading credential";
            try
            {
                // A null Target is read as an empty string rather than being rejected.
                var result = _credentialService.ReadCredential(credentialDTO.Target ?? "");

                _logger.LogDebug($"Retrieved credential for target {credentialDTO.Target}");

                var xeSmartLocalCredentialTarget = agentService.GetXeSmartTargetCredString();

                var xeSmartLocalCredentialKey = _credentialService.ReadCredential(xeSmartLocalCredentialTarget).note;
                // If the second target has no note stored yet, it is seeded from the credential
                // just read. A later read then leaves it unchanged.
                if (string.IsNullOrEmpty(xeSmartLocalCredentialKey))
                {
                    _credentialService.WriteCredential(xeSmartLocalCredentialTarget, result.userName, result.note);
                }

                return new WindowsCredentialDTO
                {
                    Target = credentialDTO.Target,
                    UserName = result.userName,
                    Key = result.note
                };
            }
            catch (Exception e)
            {
                _logger.LogError($"{errorCaption}: " + e.Message);
                // On error the DTO comes back with all fields at their defaults.
                return new();
            }
        }

        [HttpGet("getlogs")]
        public IActionResult GetAgentLogs()
        {
            try
            {
                // A null or zero-length result becomes 404 instead of an empty download.
                byte[] logBytes = agentService.GetAgentLogs("");

                if (logBytes == null || logBytes.Length == 0)
                {
                    return NotFound("No log files found for this agent");
                }

                // Create filename from organization and agent name
                var agentDetails = agentService.GetAgentStatus();
                // Example: Organization "OrgA" and Name "node1" give "OrgA-node1-log.zip".
                string filename = $"{agentDetails.Organization}-{agentDetails.Name}-log.zip";

                return File(logBytes, "application/zip", filename);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error in GetAgentLogs");
                return StatusCode(500, "Error retrieving logs");
            }
        }

        /// <summary>
        /// Answers both GET and HEAD with 200 and calls no service, so it shows only that the web
        /// host is responding.
        /// </summary>
        [HttpGet("health")]
        [HttpHead("health")]
        public IActionResult Health()
        {
            return Ok("Healthy");
        }

        [HttpPost("enrollment/credentials")]
        public IActionResult ReceiveEnrollmentCredentials([FromBody] EnrollmentCredentialsRequest request)
        {
            // Only accept from loopback (same machine as web server)
            var remote = HttpContext.Connection.RemoteIpAddress;
            if (remote == null || !IPAddress.IsLoopback(remote))
            {
                _logger.LogWarning("Rejected enrollment/credentials request from non-loopback address {Ip}", remote);
                return StatusCode(403, new { Error = "This endpoint is only accessible from the local machine." });
            }

            // The attributes on EnrollmentCredentialsRequest are checked here: all fields are
            // required and at least one key must be given.
            if (!ModelState.IsValid)
                return BadRequest(ModelState);

            // Reject if this agent already belongs to a different organization
            var currentStatus = agentService.GetAgentStatus();
            // An agent with no organization accepts any name. Otherwise the names must match
            // ignoring case, so "orgA" matches "ORGA". A mismatch returns 409 before anything is
            // written.
            if (!string.IsNullOrEmpty(currentStatus?.Organization) &&
                !string.Equals(currentStatus.Organization, request.OrganizationName, StringComparison.OrdinalIgnoreCase))
            {
                _logger.LogWarning("Rejected enrollment credentials for org {ReqOrg}: this agent belongs to {MyOrg}.",
                    request.OrganizationName, currentStatus.Organization);
                return Conflict(new { Error = "This agent belongs to a different organization." });
            }

            try
            {
                // Store primary credential under CyraVan_{orgName}
                var target = "CyraVan_" + request.OrganizationName;
                // The organization name also serves as the stored user name, and the first key
                // becomes the primary.
                _credentialService.WriteCredential(target, request.OrganizationName, request.ApiKeys[0]);
                _logger.LogInformation("Stored primary API key in credential store (target: {Target}).", target);

                // Store any additional rotation keys with individual suffixes for backup purposes
                for (int i = 1; i < request.ApiKeys.Length; i++)
                {
                    // Example: keys [k0, k1, k2] for org X are stored under CyraVan_X,
                    // CyraVan_X_backup1 and CyraVan_X_backup2.
                    var backupTarget = $"{target}_backup{i}";
                    _credentialService.WriteCredential(backupTarget, request.OrganizationName, request.ApiKeys[i]);
                }

                _logger.LogInformation("Enrollment credentials stored for org={Org} agent={Agent}. Requesting service restart.",
                    request.OrganizationName, request.AgentName);

                if (Program.IsApiOnlyMode)
                {
                    _logger.LogInformation("Agent is in API-only mode, requesting restart.");
                    // StopApplication only signals the host to shut down and then returns, so the
                    // Ok response below is still produced.
                    _lifetime.StopApplication();
                }
                else
                {
                    _logger.LogInformation("Agent already running normally, skipping restart.");
                }

                return Ok(new { Message = "Credentials stored." });
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error storing enrollment credentials.");
                // An exception from any credential write ends the loop early and returns 500. Keys
                // written before it stay stored.
                return StatusCode(500, new { Error = ex.Message });
            }
        }

        /// <summary>
        /// Binding model for enrollment; the ModelState check above is driven by its validation
        /// attributes.
        /// </summary>
        public sealed class EnrollmentCredentialsRequest
        {
            [Required]
            public string OrganizationName { get; set; }
            [Required]
            public string AgentName { get; set; }
            /// <summary>
            /// MinLength(1) ensures that ApiKeys[0] exists once validation has passed.
            /// </summary>
            [Required, MinLength(1)]
            public string[] ApiKeys { get; set; }
        }
    }
}
