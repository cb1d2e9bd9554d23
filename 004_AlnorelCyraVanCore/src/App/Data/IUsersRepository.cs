/*
 * Users by integer id within organizations: listing for an organization, user id lookup from an
 * ASP.NET id, owner toggling, owner counts, and removal from one organization or entirely.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IUsersRepository
{
    Task<IEnumerable<User>> GetAllAsync(int _ownerCurrentOrganization);
    Task InsertAsync(User user);
    Task<int> GetUserIdAsync(string aspNetId);
    Task MakeOwnerOrUserAsync(int userId, int organizationId, bool value);
    Task<int> GetOwnersCount(int organizationId);
    Task DeleteAsync(int id, int organizationId);
    Task DeleteUserCompletelyAsync(int id);
}
