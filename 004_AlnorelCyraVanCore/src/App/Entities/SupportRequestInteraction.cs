/*
 * One Markdown message in a support request, with an IsStaff flag and a UTC creation time.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class SupportRequestInteraction : Entity<Guid>
{
    public Guid SupportRequestId { get; set; }
    public string? UserId { get; set; } = null!;
    public string MarkdownText { get; set; } = null!;
    public bool IsStaff { get; set; }
    public DateTime CreatedDateUtc { get; set; }
}
