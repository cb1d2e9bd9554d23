/*
 * Support requests keyed by Guid, read per user or by id and user together, with status changes
 * through RequestStatus.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;

namespace Alnorel.CyraVan.Core.App.Data;

public interface ISupportRequestRepository : IRepository<SupportRequest, Guid>
{
    Task<IEnumerable<SupportRequest>> GetByUserIdAsync(string userId);
    Task<SupportRequest?> GetByIdAndUserIdAsync(Guid id, string userId);
    Task UpdateStatusAsync(Guid id, RequestStatus status);
}
