/*
 * Server access keyed by Guid: listing by agent name, lookup by server name, batch updates through
 * ServerUpdateModel, and moving servers from one agent id to another.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IServersRepository : IRepository<Server, Guid>
    {
        Task<IEnumerable<Server>> GetListByAgentNameAsync(string agentName);
        Task UpdateAsync(IEnumerable<ServerUpdateModel> servers);
        Task<Server> GetByNameAsync(string serverName);
        Task MoveServersByAgentAsync(Guid fromAgentId, Guid toAgentId);
    }
}
