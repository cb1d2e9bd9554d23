/*
 * Extends the generic Guid-keyed query repository with lookup by agent name, enable toggling, and
 * assigning a list of queries to an agent.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IAgentQueriesRepository : IRepository<Query, Guid>
{
    Task<IEnumerable<Query>> GetByAgentAsync(string agentName);
    Task SetEnable(Guid queryId, bool enabled);
    Task AssignQueriesToAgentAsync(List<Query> queries, Guid agentId);
}
