using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Alnorel.CyraVan.Agent.Handlers;
using Alnorel.CyraVan.API.DTO;

namespace Alnorel.CyraVan.Agent.Services
{
    /// <summary>
    /// The agent's always-on connection to the hub at /ws/agent?key=&lt;key&gt;&amp;name=&lt;name&gt;.
    /// Each text message is one command (an AgentHubRequestDto, or a RotateKeyCommand with Command
    /// "RotateKey"); it is answered with one JSON response, in order. A lost or refused connection is
    /// retried. Nothing connects in API-only mode.
    /// </summary>
    public class BackgroundCommandService : BackgroundService
    {
        /// <summary>
        /// Web defaults use camelCase names and case-insensitive matching, so a "command" field
        /// binds to Command.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
        /// <summary>
        /// The service waits this long after every lost, refused or closed connection before trying
        /// again.
        /// </summary>
        private static readonly TimeSpan ReconnectDelay = TimeSpan.FromSeconds(10);

        private readonly ILogger<BackgroundCommandService> _logger;
        private readonly IConfiguration _configuration;
        private readonly AgentHubCommandHandler _handler;
        private readonly ICredentialService _credentialService;
        private readonly IApiKeyProvider _apiKeyProvider;
        private readonly AgentService _agentService;

        public BackgroundCommandService(ILogger<BackgroundCommandService> logger, IConfiguration configuration,
            AgentHubCommandHandler handler, ICredentialService credentialService, IApiKeyProvider apiKeyProvider, AgentService agentService)
        {
            _logger = logger;
            _configuration = configuration;
            _handler = handler;
            _credentialService = credentialService;
            _apiKeyProvider = apiKeyProvider;
            _agentService = agentService;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            // Returning here ends this service for the life of the process; nothing reconnects
            // later.
            if (Program.IsApiOnlyMode)
                return;

            while (!stoppingToken.IsCancellationRequested)
            {
                try
                {
                    // A ClientWebSocket connects only once, so each attempt needs a new one.
                    using var socket = new ClientWebSocket();
                    // The URI is rebuilt on each attempt, so a key rotated during the last
                    // connection is used on the next one.
                    await socket.ConnectAsync(GetHubUri(), stoppingToken);
                    _logger.LogInformation("Connected to the hub.");

                    string message;
                    // Messages are handled one at a time, and the next is read only after the
                    // reply is sent. This keeps replies in request order, but a slow command holds
                    // up the rest.
                    while ((message = await ReceiveAsync(socket, stoppingToken)) != null)
                    {
                        var reply = await HandleAsync(message);
                        await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, stoppingToken);
                    }
                    _logger.LogWarning("The hub closed the connection.");
                }
                catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                {
                    // Only a cancellation from stopping ends the loop here. Any other exception,
                    // including a canceled connect, is logged and retried.
                    return;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Hub connection failed: " + ex.Message);
                }

                // Stopping during the wait ends the service without another attempt.
                try { await Task.Delay(ReconnectDelay, stoppingToken); }
                catch (OperationCanceledException) { return; }
            }
        }

        private Uri GetHubUri()
        {
            // A missing BaseUrl throws here, inside the caller's try. It is then logged and
            // retried every 10 seconds.
            var baseUri = new Uri(_configuration["CyraVan:Api:BaseUrl"]);
            // The rotated key wins over the configured LicenseKey; with neither, the key is empty.
            var key = _apiKeyProvider.CurrentKey ?? _configuration["CyraVan:Api:LicenseKey"] ?? "";
            // The scheme follows the base: https becomes wss and anything else becomes ws. For
            // example, a base path of /api/ becomes /api/ws/agent.
            return new UriBuilder(baseUri)
            {
                Scheme = baseUri.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
                Path = baseUri.AbsolutePath.TrimEnd('/') + "/ws/agent",
                Query = $"key={Uri.EscapeDataString(key)}&name={Uri.EscapeDataString(_configuration["CyraVan:AgentName"] ?? "")}"
            }.Uri;
        }

        private static async Task<string> ReceiveAsync(ClientWebSocket socket, CancellationToken ct)
        {
            // A message longer than 8192 bytes arrives in several reads. The bytes are gathered
            // until EndOfMessage and decoded once, so a multi-byte character split between reads
            // stays whole.
            var buffer = new byte[8192];
            using var ms = new MemoryStream();
            WebSocketReceiveResult result;
            do
            {
                result = await socket.ReceiveAsync(buffer, ct);
                // A Close frame yields null, which ends the receive loop without a reply.
                if (result.MessageType == WebSocketMessageType.Close)
                    return null;
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return Encoding.UTF8.GetString(ms.ToArray());
        }

        /// <summary>
        /// Hands one hub message to AgentHubCommandHandler by its Command and returns the JSON reply.
        /// </summary>
        public async Task<string> HandleAsync(string message)
        {
            object response;
            try
            {
                // The message is read once as the common request to find Command. Commands with
                // more fields read the same text again into their own type.
                var request = JsonSerializer.Deserialize<AgentHubRequestDto>(message, JsonOptions);
                response = request.Command switch
                {
                    "DefaultCommand" => _handler.HandleDefaultCommand(request),
                    "GetAgentStatus" => _handler.HandleGetAgentStatus(request),
                    "StartTelegraf" => await _handler.HandleStartTelegraf(request),
                    "StopTelegraf" => await _handler.HandleStopTelegraf(request),
                    "GetQueryPlan" => await _handler.HandleGetQueryPlan(JsonSerializer.Deserialize<AgentHubQueryPlanRequestDto>(message, JsonOptions)),
                    "GetRunningQueries" => await _handler.HandleGetRunningQueries(request),
                    "CheckInstance" => await _handler.HandleCheckInstance(JsonSerializer.Deserialize<AgentHubCheckInstanceRequestDto>(message, JsonOptions)),
                    "GetLogs" => _handler.HandleGetLogs(JsonSerializer.Deserialize<AgentLogsRequestDto>(message, JsonOptions)),
                    "TriggerJob" => await _handler.HandleTriggerJob(JsonSerializer.Deserialize<AgentHubTriggerJobRequestDto>(message, JsonOptions),
                        $"scheduleCache_{_configuration["CyraVan:Api:Organization"]}_{_configuration["CyraVan:AgentName"]}.json"),
                    "Ping" => _handler.HandlePing(request),
                    "RotateKey" => HandleRotateKey(JsonSerializer.Deserialize<RotateKeyCommand>(message, JsonOptions)),
                    _ => new AgentHubResponseDto { Success = false, ErrorMessage = $"Unknown command '{request.Command}'" }
                };
            }
            catch (Exception ex)
            {
                // Bad JSON, a JSON null message or a handler exception all become an error reply,
                // so the connection stays open.
                response = new AgentHubResponseDto { Success = false, ErrorMessage = ex.Message };
            }
            // The response is serialized by its runtime type, so every property of the concrete
            // response is written.
            return JsonSerializer.Serialize(response, response.GetType(), JsonOptions);
        }

        /// <summary>
        /// Stores the spare key under the agent's credential target and the XESmartTarget credential
        /// target, and rotates the shared provider.
        /// ErrorMessage carries the reason the hub reads: "already_applied" when the spare is already
        /// in use, "prefix_mismatch" when the current key is not the one the hub expects.
        /// </summary>
        private AgentHubResponseDto HandleRotateKey(RotateKeyCommand command)
        {
            // The already-applied check comes before the prefix check. A repeated rotation
            // therefore succeeds even though the current key no longer starts with the old prefix.
            var current = _apiKeyProvider.CurrentKey ?? "";
            if (current == command.NewSpareKey)
                return new AgentHubResponseDto { Success = true, ErrorMessage = "already_applied" };
            // An empty prefix is refused. The prefix match is ordinal and case-sensitive.
            if (string.IsNullOrEmpty(command.CurrentKeyPrefix) || !current.StartsWith(command.CurrentKeyPrefix, StringComparison.Ordinal))
                return new AgentHubResponseDto { Success = false, ErrorMessage = "prefix_mismatch" };

            var organization = _configuration["CyraVan:Api:Organization"];
            // Both credential targets are written before the key in memory changes. An exception
            // here reaches HandleAsync as an error reply and leaves the provider on the old key.
            _credentialService.WriteCredential("CyraVan_" + organization, organization, command.NewSpareKey);
            _credentialService.WriteCredential(_agentService.GetXeSmartTargetCredString(), organization, command.NewSpareKey);
            // The open connection keeps the old key; the next connect uses this one.
            _apiKeyProvider.Rotate(command.NewSpareKey);
            // From here on, readers of CyraVan:Api:ApiKey in this process see the new key.
            _configuration["CyraVan:Api:ApiKey"] = command.NewSpareKey;
            _logger.LogInformation("Connection key rotated.");
            return new AgentHubResponseDto { Success = true };
        }
    }
}
