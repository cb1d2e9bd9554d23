/*
 * Adds lookup of a user's settings by user id string to the generic settings repository.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface ISettingsRepository : IRepository<Settings, Guid>
    {
        Task<Settings> GetByUserAsync(string userId);
    }
}
