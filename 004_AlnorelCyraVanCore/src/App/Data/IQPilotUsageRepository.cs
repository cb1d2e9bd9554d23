/*
 * Records usage per organization, user and service type, with token counts that default to zero,
 * and reads entries over a number of days through an organization's connection.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IQPilotUsageRepository
{
    Task TrackAsync(string orgName, string userName, string serviceType,
        long inputTokens = 0, long outputTokens = 0,
        CancellationToken cancellationToken = default);

    Task<List<QPilotUsageEntry>> GetUsageAsync(SqlConnectionInfo orgConnection, int days,
        CancellationToken cancellationToken = default);
}
