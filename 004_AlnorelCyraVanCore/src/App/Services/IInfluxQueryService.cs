/*
 * Declares one call that returns compliance objects for an organization's instances that recently
 * received data.
 */
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IInfluxQueryService
    {
        Task<List<ComplianceObject>> GetRecentInstancesDataReceivedAsync(string organizationName);
    }
}
