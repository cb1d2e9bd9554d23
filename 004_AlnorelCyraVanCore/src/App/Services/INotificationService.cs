/*
 * Declares reading all notification targets and updating them as one collection.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface INotificationService
    {
        Task<IEnumerable<NotificationTarget>> GetNotificationTargetsAsync();
        Task UpdateNotificationTargetsAsync(IEnumerable<NotificationTarget> targets);
    }
}
