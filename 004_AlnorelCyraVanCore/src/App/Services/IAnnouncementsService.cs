/*
 * Declares announcement reads for a ClaimsPrincipal: one page chosen by number and size, and the
 * unread count.
 */
using Alnorel.CyraVan.Core.App.Models;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IAnnouncementsService
    {        
        Task<AnnouncementPage> GetPageAsync(ClaimsPrincipal user, int pageNumber, int pageSize);

        Task<int> GetUnreadCountAsync(ClaimsPrincipal user);
    }
}
