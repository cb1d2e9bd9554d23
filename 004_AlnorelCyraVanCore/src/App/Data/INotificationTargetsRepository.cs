/*
 * Reads every notification target and saves a batch through one update-or-insert call.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface INotificationTargetsRepository
{
    Task<IEnumerable<NotificationTarget>> GetAllAsync();
    Task UpdateOrInsertAsync(IEnumerable<NotificationTarget> targets);
}
