/*
 * Declares reading a user's Settings by user id or by ClaimsPrincipal, and updating them through
 * the ClaimsPrincipal.
 */
using System.Security.Claims;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
    {
    public interface ISettingsService
        {
        Task<Entities.Settings> GetByUserAsync(string userId);
        Task<Entities.Settings> GetByUserAsync(ClaimsPrincipal user);
        Task UpdateAsync(ClaimsPrincipal user, Entities.Settings settings);
        }
    }
