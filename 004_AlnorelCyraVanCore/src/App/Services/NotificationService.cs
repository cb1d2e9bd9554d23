/*
 * Exposes the stored notification targets to callers and writes changes back by handing each call
 * directly to the notification targets repository, with no filtering or validation in between.
 */
using Alnorel.CyraVan.Core.App.Data;
using Cronos;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.App.Services
{
    internal class NotificationService : INotificationService
    {
        private readonly INotificationTargetsRepository _notificationTargetsRepository;
        private readonly ILogger<NotificationService> _logger;

        public NotificationService(INotificationTargetsRepository notificationTargetsRepository, ILogger<NotificationService> logger)
        {
            _notificationTargetsRepository = notificationTargetsRepository;
            _logger = logger;
        }

        public Task<IEnumerable<Entities.NotificationTarget>> GetNotificationTargetsAsync()
        {
            return _notificationTargetsRepository.GetAllAsync();
        }

        public Task UpdateNotificationTargetsAsync(IEnumerable<Entities.NotificationTarget> targets)
        {
            // The whole sequence goes to the repository in one call, so any matching of individual
            // targets against stored ones happens there.
            return _notificationTargetsRepository.UpdateOrInsertAsync(targets);
        }
    }
}
