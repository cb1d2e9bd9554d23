using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Models;

/// <summary>
/// One page of announcements and the count of all of them.
/// </summary>
public class AnnouncementPage
{
    public IEnumerable<Announcement> Items { get; set; } = Enumerable.Empty<Announcement>();
    public int TotalCount { get; set; }
}
