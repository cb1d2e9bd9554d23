/*
 * Binary image data linked to a support request interaction, with an optional content type.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class SupportRequestImage : Entity<Guid>
{
    public Guid InteractionId { get; set; }
    public byte[] ImageData { get; set; }
    public string? ContentType { get; set; }
    public DateTime CreatedDateUtc { get; set; }
}
