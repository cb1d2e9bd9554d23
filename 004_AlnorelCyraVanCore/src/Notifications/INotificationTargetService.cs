/*
 * Declares a notification channel that reports its TargetTypeEnum. It sends either a titled batch
 * of issues, each mapped to a byte array, with a parameters string, or a test message to a
 * recipient.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.Notifications
    {

    public interface INotificationTargetService
        {
        Task SendNotification(string title, Dictionary<Issue, byte[]> issues, string parameters);
        Task SendTestNotification(string recipient, string orgName);
        TargetTypeEnum TargetType { get; }
        }
    }
