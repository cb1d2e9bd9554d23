using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Server groups of one organization database.
/// </summary>
public interface IServerGroupsRepository : IRepository<ServerGroup, Guid>
{
}
