/*
 * Data holder for one announcement: Guid id, free-text type, title, message and publish time.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class Announcement
{
    public Guid Id { get; set; }
    public string Type { get; set; } = null!;
    public string Title { get; set; } = null!;
    public string Message { get; set; } = null!;
    public DateTime PublishedDateUtc { get; set; }
}
