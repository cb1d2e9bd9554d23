namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// An inventory category (dbo.DatabaseEnvironments).
/// </summary>
public class InventoryItemCategory : Entity<int>
{
    public string Text { get; set; } = null!;
}
