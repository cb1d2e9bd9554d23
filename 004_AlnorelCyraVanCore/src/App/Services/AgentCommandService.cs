/*
 * Forwards commands to remote agents by posting JSON requests to a hub API and turning the replies
 * into response DTOs. Every public method first gets an HttpClient from GetClient, which sets the
 * base address, user agent and credentials from configuration on each call. It then posts to an
 * api/v1/agentcommand route. Most methods turn any exception into a response with Success false
 * and the exception message, including non-success status codes raised by EnsureSuccessStatusCode.
 * GetAgentLogsAsync instead rethrows, and GetAgentQueryPlanAsync returns the raw HTTP response.
 * The Server overload of CheckInstanceConnectionAsync only converts the entity to a ServerDto and
 * delegates to the ServerDto overload.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Entities;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class AgentCommandService : IAgentCommandService
    {
        private readonly ILogger<AgentCommandService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Read by GetClient for the hub URL (with Api:Url as fallback) and for the credentials,
        /// and re-read on every request.
        /// </summary>
        private readonly IConfiguration _configuration;

        public AgentCommandService(ILogger<AgentCommandService> logger, IHttpClientFactory httpClientFactory, IConfiguration configuration)
        {
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _configuration = configuration;
        }

        #region API Methods
        /// <summary>
        /// Invia un comando all'agent tramite l'hub
        /// </summary>
        public async Task<AgentHubResponseDto> SendCommandAsync(string organization, string agentName, string command)
        {
            try
            {
                // GetClient runs inside the try, so a failure while building the client ends up in
                // the catch below like any other error.
                var client = GetClient();
                var dto = new AgentHubRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = command
                };
                // The route is relative, so it resolves against the base address GetClient set; if
                // no address was configured, HttpClient throws here and the catch reports it.
                HttpResponseMessage response = await client.PostAsJsonAsync($"api/v1/agentcommand", dto);
                // Turns 4xx and 5xx replies into an HttpRequestException, so the catch builds the
                // failure DTO instead of trying to parse an error body as AgentHubResponseDto.
                response.EnsureSuccessStatusCode();
                // ReadFromJsonAsync yields null for a JSON null body, so a caller can receive null
                // here rather than a failure DTO.
                var result = await response.Content.ReadFromJsonAsync<AgentHubResponseDto>();
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on SendCommandAsync");
                // Callers tell this failure apart by Success being false; ErrorMessage carries
                // only the exception message, not the status code.
                return new AgentHubResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Fast be alert message to check if the agent is available
        /// </summary>
        public async Task<AgentDataCollectionStatusResponseDto> GetAgentStatusAsync(string organization, string agentName)
        {
            try
            {
                var client = GetClient();
                // HttpClientFactory hands out a new HttpClient per CreateClient call, so this
                // timeout applies only to this request's client and not to the other methods.
                client.Timeout = TimeSpan.FromSeconds(30);  // dead agent would have a 504
                var dto = new AgentHubRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = "GetAgentStatus"
                };
                HttpResponseMessage response = await client.PostAsJsonAsync($"api/v1/agentcommand", dto);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<AgentDataCollectionStatusResponseDto>();
                _logger.LogDebug($"Received response:{result}");
                return result;
            }
            catch (Exception ex)
            {
                // Failures here are logged at Debug level rather than Error, and still produce a
                // DTO with Success false.
                _logger.LogDebug(ex, $"Error on GetAgentStatusAsync (agent {organization}_{agentName})");
                return new AgentDataCollectionStatusResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Gets current Agent's logs
        /// </summary>
        public async Task<byte[]> GetAgentLogsAsync(string organization, string agentName, string filter)
        {
            try
            {
                var client = GetClient();
                var dto = new AgentLogsRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = "GetLogs",
                    Filter = filter
                };
                // The filter is passed to the agent unchanged; the logs use their own route and
                // request DTO.
                HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/agentcommand/getlogs", dto);
                response.EnsureSuccessStatusCode();
                // The body is returned as raw bytes with no decoding, so the caller decides how to
                // interpret the log content.
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on GetAgentLogsAsync (agent {organization}_{agentName})");
                // Unlike the other methods, errors are rethrown after logging, so callers must
                // handle HttpRequestException and any other failure themselves.
                throw;
            }
        }

        /// <summary>
        /// Returns the hub's HTTP response as is, with no EnsureSuccessStatusCode, so the caller
        /// must check the status code, read the content and dispose the message. MinimizeXml is
        /// always requested, and databaseName and queryText default to empty strings.
        /// </summary>
        public async Task<HttpResponseMessage> GetAgentQueryPlanAsync(string organization, string agentName, string serverName, string queryHash, string databaseName = "", string queryText = "")
        {
            try
            {
                var client = GetClient();
                var dto = new AgentHubQueryPlanRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = "GetQueryPlan",
                    ServerName = serverName,
                    QueryHash = queryHash,
                    DatabaseName = databaseName,
                    QueryText = queryText,
                    MinimizeXml = true,
                };
                _logger.LogInformation($"Sending request for {organization} {agentName} {serverName} {queryHash}");
                var result = await client.PostAsJsonAsync("api/v1/agentcommand/queryplan", dto);
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on GetAgentQueryPlanAsync (agent {organization}_{agentName})");
                // On an exception, a synthetic 500 response is built with the message as text
                // content, so callers can handle both outcomes by status code alone.
                var result = new HttpResponseMessage(System.Net.HttpStatusCode.InternalServerError)
                {
                    Content = new StringContent("Internal Server Error: " + ex.Message)
                };
                return result;
            }
        }

        /// <summary>
        /// Valuta se la connessione sul server DB del server istanza avviene correttamente, oltre che contare se la versione è troppo vecchia o altri problemi tipo non configurato.
        /// <para>Organization Agent will perform all checks needed to verify server connectivity, product version, agent job, valid membership if neede, and so on</para>
        /// </summary>
        public async Task<AgentCheckInstanceResponseDto> CheckInstanceConnectionAsync(string organization, string agentName, Server server)
        {
            try
            {
                // Only the listed Server fields are copied; the connection string comes from
                // ConnectionStringTextOrDefault rather than from a raw property.
                var serverDto = new ServerDto
                {
                    Id = server.Id,
                    Name = server.Name,
                    ConnectionString = server.ConnectionStringTextOrDefault,
                    ProductVersion = server.ProductVersion,
                    EngineEdition = server.EngineEdition,
                    EditionID = server.EditionID,
                    AzurePool = server.AzurePool,

                    AcknowledgedSysAdmin = server.AcknowledgedSysAdmin,
                    ObfuscateConstants = server.ObfuscateConstants,
                    UseQueryStore = server.UseQueryStore,
                    IsContainerized = server.IsContainerized,
                };
                // The ServerDto overload catches its own errors, so the catch below mostly sees
                // failures from building the DTO, such as a null server.
                return await CheckInstanceConnectionAsync(organization, agentName, serverDto);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on ServerDto conversion for CheckInstanceConnectionAsync (agent {organization}_{agentName})");
                return new AgentCheckInstanceResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Valuta se la connessione sul server DB del server istanza avviene correttamente, oltre che contare se la versione è troppo vecchia o altri problemi tipo non configurato.
        /// <para>Organization Agent will perform all checks needed to verify server connectivity, product version, agent job, valid membership if neede, and so on</para>
        /// </summary>
        public async Task<AgentCheckInstanceResponseDto> CheckInstanceConnectionAsync(string organization, string agentName, ServerDto serverDto)
        {
            try
            {
                var client = GetClient();
                var dto = new AgentHubCheckInstanceRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = "CheckInstance",
                    serverDto = serverDto,
                };
                // The whole ServerDto, connection string included, is serialized into the request
                // body sent to the hub.
                HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/agentcommand/checkinstance", dto);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<AgentCheckInstanceResponseDto>();
                _logger.LogDebug($"Received response:{result}");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on CheckInstanceConnectionAsync (agent {organization}_{agentName})");
                return new AgentCheckInstanceResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Targets the agent by instance rather than by agent name; the request's AgentName is left
        /// at its default.
        /// </summary>
        public async Task<AgentRunningQueriesResponseDto> GetRunningQueriesAsync(string organization, string instance)
        {
            try
            {
                var client = GetClient();
                client.Timeout = TimeSpan.FromSeconds(30);  // dead agent would have a 504
                var dto = new AgentHubRequestDto
                {
                    Organization = organization,
                    Instance = instance,
                    Command = "GetRunningQueries"
                };
                HttpResponseMessage response = await client.PostAsJsonAsync($"api/v1/agentcommand/runningqueries", dto);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<AgentRunningQueriesResponseDto>();
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, $"Error on GetRunningQueriesAsync (org {organization}, instance {instance})");
                return new AgentRunningQueriesResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        /// <summary>
        /// Per evitare blocchi di server poco potenti, sono stati introdotti job appositi per lo scopo, con possibilità di successo o fallimento del comando 
        /// </summary>
        public async Task<AgentTriggerJobResponseDto> TriggerJobAsync(string organization, string agentName, Guid jobId)
        {
            try
            {
                var client = GetClient();
                // Only the job id is sent; the agent runs the job identified by it and the reply
                // reports success or failure of the command.
                var dto = new AgentHubTriggerJobRequestDto
                {
                    Organization = organization,
                    AgentName = agentName,
                    Command = "TriggerJob",
                    JobId = jobId,
                };
                HttpResponseMessage response = await client.PostAsJsonAsync("api/v1/agentcommand/triggerjob", dto);
                response.EnsureSuccessStatusCode();
                var result = await response.Content.ReadFromJsonAsync<AgentTriggerJobResponseDto>();
                _logger.LogDebug($"Received response:{result}");
                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on TriggerJobAsync (agent {organization}_{agentName})");
                return new AgentTriggerJobResponseDto
                {
                    Success = false,
                    ErrorMessage = ex.Message,
                };
            }
        }

        #endregion API Methods

        #region Private Methods
        /// <summary>
        /// Creates the named "api" client fresh on every call and configures it. With hubEndpoint
        /// true, which every caller here uses, the base address is the Api:HubUrl value, falling
        /// back to Api:Url when that is blank. With false, Api:Url is used directly.
        /// </summary>
        private HttpClient GetClient(bool hubEndpoint = true)
        {
            try
            {
                var client = _httpClientFactory.CreateClient("api");

                client.DefaultRequestHeaders.Add("User-Agent", OSUtil.GetUserAgent());
                var baseAddress = hubEndpoint ? ApiUrls.GetHubUrl(_configuration) : _configuration["Api:Url"];
                // An empty address leaves BaseAddress unset, so the relative routes used by the
                // callers fail when sent.
                if (!string.IsNullOrEmpty(baseAddress))
                {
                    client.BaseAddress = new Uri(baseAddress);
                }

                // Set default HTTP authentication
                string username = _configuration["Api:Username"];
                string password = _configuration["Api:Password"];
                string apiKey = _configuration["Api:X-Api-Key"];
                // Inside a container, non-empty webapp_api_password and webapp_api_key settings
                // replace the Api:Password and Api:X-Api-Key values. The username is never
                // overridden.
                if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
                {
                    var envPassword = _configuration["webapp_api_password"];
                    if (!string.IsNullOrEmpty(envPassword))
                    {
                        password = envPassword;
                    }
                    var envApiKey = _configuration["webapp_api_key"];
                    if (!string.IsNullOrEmpty(envApiKey))
                    {
                        apiKey = envApiKey;
                    }
                }

                // Only keys starting with qmk_ (in any case) are sent as X-Api-Key. Any other key
                // is ignored, and Basic authentication with the password is tried instead, so the
                // two schemes are never sent together.
                if (!string.IsNullOrEmpty(apiKey) && apiKey.StartsWith("qmk_", StringComparison.OrdinalIgnoreCase))
                {
                    // Removing first keeps a single X-Api-Key value even if the named client
                    // already added one.
                    client.DefaultRequestHeaders.Remove("X-Api-Key");
                    client.DefaultRequestHeaders.Add("X-Api-Key", apiKey);
                }
                else if (!string.IsNullOrEmpty(password))
                {
                    // With a null username this encodes ":password". UTF-8 keeps non-ASCII
                    // characters intact.
                    var authString = username + ":" + password;
                    var base64String = Convert.ToBase64String(Encoding.UTF8.GetBytes(authString));
                    client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", base64String);
                }
                // If there is neither a qmk_ key nor a password, the client goes out with no
                // credentials.
                return client;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Errore nella creazione del HttpClient in GetClient");
                // Callers use the returned client inside their own try, so a null here surfaces as
                // a NullReferenceException in their catch. It becomes a failure DTO, a 500
                // response, or a rethrow in GetAgentLogsAsync.
                return null;
            }
        }
        #endregion
    }
}
