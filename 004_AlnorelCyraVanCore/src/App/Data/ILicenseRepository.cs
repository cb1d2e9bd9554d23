/*
 * License storage keyed by Guid, mostly scoped by integer organization id: enable toggling, bulk
 * creation that returns a list of Guids, renewal, expiring licenses, an organization-level
 * license, and usage info.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface ILicenseRepository : IRepository<License, Guid>
{
    Task SetLicenseEnable(int organizationId, Guid Id, bool enable);
    Task<List<Guid>> CreateLicensesAsync(int organizationId, int quantity);
    Task RenewLicensesAsync(int organizationId, IEnumerable<Guid> licenses);
    Task<List<License>> GetExpiringLicensesAsync(int organizationId);
    Task<IEnumerable<License>> GetLicensesFromOrgIdAsync(int organizationId);
    Task<bool> CreateOrganizationLicenseAsync(int organizationId);
    /// <summary>
    /// Takes no organization id, unlike the other organization license calls.
    /// </summary>
    Task<bool> IsOrganizationLicensePresent();
    Task<IEnumerable<LicenseUsageInfo>> GetLicenseUsageAsync();
}
