/*
 * A plain data class with no logic and no checks on its values; repositories store and find it by
 * the Guid Id it inherits from Entity.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// One database of the inventory (dbo.Databases) with its server's version and description.
/// </summary>
public class InventoryItem : Entity<Guid>
{
    public string Server { get; set; } = null!;
    public string Name { get; set; } = null!;
    public DateTime CreationDate { get; set; }
    public DateTime? DateDismissed { get; set; }
    public double Size { get; set; }
    public string? Description { get; set; }
    public string? ITContact { get; set; }
    public string? BusinessContact { get; set; }
    public string? Vendor { get; set; }
    public string? Notes { get; set; }
    public int? CategoryId { get; set; }
    public string? Version { get; set; }
    public string? ServerDescription { get; set; }
    /// <summary>
    /// Starts as an empty list, so a new item has no tags rather than a null list.
    /// </summary>
    public List<string> Tags { get; set; } = new();
}
