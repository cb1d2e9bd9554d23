/*
 * Tracks each agent's connection state and reported version string, keyed by organization name
 * plus agent name, and deletes status for one agent or for a whole organization.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IAgentConnectionStatusRepository
{
    Task<IEnumerable<AgentConnectionStatus>> GetAllAsync();
    Task SetConnectedAsync(string organization, string agentName);
    Task SetDisconnectedAsync(string organization, string agentName);
    Task SetAgentVersionAsync(string organization, string agentName, string version);
    Task<string> GetAgentVersionAsync(string organization, string agentName);
    Task DeleteAsync(string organization, string agentName);
    Task DeleteByOrganizationAsync(string organization);
}
