/*
 * Declares inventory reads and updates: one item by Guid, and a filtered list in which
 * hideDismissed defaults to true and the group, category and tag filters are optional. It also
 * covers categories, server names, database names per server, and server groups.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services;

public interface IInventoryService
{
    Task<InventoryItem?> GetInventoryItemAsync(Guid itemId);
    Task<IEnumerable<InventoryItem>> GetInventoryAsync(bool hideDismissed = true, string? groupName = null, int? searchCategory = null, string? tag = null);
    Task<IEnumerable<InventoryItemCategory>> GetCategoriesAsync();
    Task<bool> UpdateInventoryAsync(InventoryItem item);
    Task<IEnumerable<string>> GetServersAsync();
    Task<IEnumerable<string>> GetDatabasesAsync(string server);
    Task<IEnumerable<ServerGroup>> GetGroupsAsync();
}
