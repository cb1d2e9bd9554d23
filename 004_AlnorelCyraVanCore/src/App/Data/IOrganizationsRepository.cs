/*
 * Organization data access covering membership, each user's current organization, invitation
 * tokens, access counters, ownership, billing details and the timezones of members. Some calls
 * identify users by a user id string, some by email and some by the ASP.NET user id; organizations
 * are identified by integer id or by name. Tokens are Guids that can be inserted for an
 * organization, tied to an invite email, resolved back to the organization or to the email, reset,
 * and deleted one at a time or in bulk.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IOrganizationsRepository
{
    Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(string userId);
    Task<IEnumerable<Organization>> GetOrganizationsByUserEmailAsync(string email);
    Task<IEnumerable<Organization>> GetAllAsync();
    Task<Organization> GetAsync(int organizationId);
    Task<Organization> GetAsync(string organizationName);
    Task<BillingDetails> GetBillingDetailsAsyncId(int Id);
    Task<int> GetCurrentOrganizationByUserAsync(string userId);
    Task<int> GetCurrentOrganizationByUserEmailAsync(string email);
    Task SetDisplayNameAsync(int organizationId, string displayName);
    Task SetCurrentOrganizationByUserAsync(string userId, int organizationId);
    /// <summary>
    /// setCurrent and isOwner are separate flags; isOwner defaults to false, so a caller must pass
    /// true to add an owner.
    /// </summary>
    Task AddUserToOrganizationAsync(string userId, int organizationId, bool setCurrent, bool isOwner = false);
    Task RemoveUserFromOrganizationAsync(string userId,int organizationId);
    Task InsertOrganizationTokenAsync(int organizationId, Guid token);
    Task UpdateJoinOrganizationTokenEmail(Guid token, string inviteEmail);
    Task<IEnumerable<string>> GetPendingInvitationEmails(int organizationId);
    Task DeleteTokenAsync(Guid token);
    Task<int> DeleteOldTokensAsync();
    Task<Organization> GetOrganizationByTokenAsync(Guid token);
    Task<string> GetTokenEmailAsync(Guid token);
    Task<Guid> ResetTokenAsync(int organizationId, string email);
    /// <summary>
    /// Keyed by the ASP.NET user id, as CountOrganizationsCreatedTodayAsync is, while
    /// GetAccessCountAsync reads by organization id and user id.
    /// </summary>
    Task IncrementOrganizationAccessCounterAsync(string aspNetUserId);
    Task<int> GetAccessCountAsync(int organizationId, string userId);
    Task<int> CountOrganizationsCreatedTodayAsync(string aspNetUserId);
    Task<bool> IsOrganizationOwner(int organizationId, string userId);
    Task<List<OrganizationOwners>> GetAllOrganizationOwners();
    Task UpdateBillingDetailsAsync(BillingDetails Input);
    Task InsertBillingDetailsAsync(BillingDetails Input);
    Task<bool> BillingDetailsPresent(int Id);
    Task<List<string>> GetTimezonesInOrganizationAsync(int organizationId);
    Task<string> GetUserTimezoneAsync(string email);
    Task<string> GetMostCommonTimezoneInOrganizationAsync(int organizationId);
}
