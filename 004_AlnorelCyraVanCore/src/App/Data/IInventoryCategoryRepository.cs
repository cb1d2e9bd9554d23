using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Inventory categories (database environments) of one organization database.
/// </summary>
public interface IInventoryCategoryRepository : IRepository<InventoryItemCategory, int>
{
}
