using System.Threading.Tasks;
using Alnorel.CyraVan.API.DTO;

namespace Alnorel.CyraVan.Core.App.Services
{
    using System.Net.Http;
    using Alnorel.CyraVan.Core.App.Entities;

    /// <summary>
    /// Commands sent to agents through the AgentHub, scoped by organization and agent name.
    /// </summary>
    public interface IAgentCommandService
    {
        /// <summary>
        /// Envia comando para um agente via SignalR
        /// </summary>
        Task<AgentHubResponseDto> SendCommandAsync(string organization, string agentName, string command);
        
        /// <summary>
        /// Obtém o status detalhado de coleta de dados do agente via AgentHub
        /// </summary>
        Task<AgentDataCollectionStatusResponseDto> GetAgentStatusAsync(string organization, string agentName);

        /// <summary>
        /// Obtém os logs do agente via AgentHub (download)
        /// </summary>
        Task<byte[]> GetAgentLogsAsync(string organization, string agentName, string filter);

        /// <summary>
        /// Obtém o plano de execução de uma query do cache do agente
        /// </summary>
        /// <remarks>
        /// Returns HttpResponseMessage (not byte[]) so the gateway can forward the agent's terminal
        /// HTTP status and body verbatim. The 502 path on the agent (e.g. missing parameter values)
        /// carries an XML fragment in the body that callers must see to surface the right error
        /// toast — converting to byte[] at the agent-command-service layer would hide the body.
        /// </remarks>
        Task<HttpResponseMessage> GetAgentQueryPlanAsync(string organization, string agentName, string serverName, string queryHash, string databaseName, string queryText = "");


        /// <summary>
        /// Testa a conexão com uma instância SQL Server através do AgentHub
        /// </summary>
        Task<AgentCheckInstanceResponseDto> CheckInstanceConnectionAsync(string organization, string agentName, Server server);

        /// <summary>
        /// Overload taking the DTO form of the server, for callers that hold a ServerDto instead of
        /// a Server entity.
        /// </summary>
        Task<AgentCheckInstanceResponseDto> CheckInstanceConnectionAsync(string organization, string agentName, ServerDto server);

        /// <summary>
        /// Retrieves the running queries of an instance via AgentHub.
        /// </summary>
        Task<AgentRunningQueriesResponseDto> GetRunningQueriesAsync(string organization, string instance);

        /// <summary>
        /// Triggers a job on a connected agent via AgentHub.
        /// </summary>
        Task<AgentTriggerJobResponseDto> TriggerJobAsync(string organization, string agentName, Guid jobId);
    }
}
