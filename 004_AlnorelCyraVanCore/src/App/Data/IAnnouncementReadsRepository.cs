using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Read tracking lives in each client's own database, so every call needs that client's connection.
/// </summary>
public interface IAnnouncementReadsRepository
{
    /// <summary>
    /// Returns how many of the given announcements the user has already read,
    /// using the client's own database.
    /// </summary>
    Task<int> CountReadAsync(SqlConnectionInfo clientConnection, string userId,
        IEnumerable<Guid> announcementIds);

    /// <summary>
    /// Records the user as having seen the given announcements.
    /// </summary>
    Task MarkReadAsync(SqlConnectionInfo clientConnection, string userId,
        IEnumerable<Guid> announcementIds);
}
