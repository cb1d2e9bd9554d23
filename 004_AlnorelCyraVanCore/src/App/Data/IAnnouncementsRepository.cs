using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Announcements are paged by offset and page size.
/// </summary>
public interface IAnnouncementsRepository
{
    Task<int> CountAsync();

    /// <summary>
    /// All announcement ids, without the content.
    /// </summary>
    Task<IEnumerable<Guid>> GetIdsAsync();

    /// <summary>
    /// One page of announcements.
    /// </summary>
    Task<IEnumerable<Announcement>> GetPageAsync(int offset, int pageSize);
}
