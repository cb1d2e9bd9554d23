/*
 * Server agent access by Guid, by name, or by organization and server name, plus a host name
 * change that returns a bool.
 */
using System;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IServerAgentsRepository : IRepository<ServerAgent, Guid>
    {
        Task<ServerAgent> GetAsync(string name);
        Task<ServerAgent> GetAgentByServerNameAsync(string organization, string serverName);
        Task<bool> UpdateAgentHostNameAsync(string agentName, string newHostName);
    }
}
