/*
 * A server tag entity whose only own property is Name.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class ServerTag : Entity<Guid>
{

    public string Name { get; set; }
}
