/*
 * Tracks, per user, which announcements have been read, in the AnnouncementReads table of the
 * database named by the connection info passed to each call. Both methods deduplicate the ids and
 * return early on an empty set, so no query with an empty IN list or an empty batch is sent.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.Util;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data;

internal class AnnouncementReadsRepository : IAnnouncementReadsRepository
{

    public async Task<int> CountReadAsync(SqlConnectionInfo clientConnection, string userId, IEnumerable<Guid> announcementIds)
    {
        var ids = announcementIds.Distinct().ToArray();
        
        if (ids.Length == 0)
        {
            return 0;
        }

        // Dapper expands @ids into one parameter per id for the IN list.
        await using var connection = new SqlConnection(clientConnection.ConnectionString);
        var sql = @"SELECT COUNT(*)
FROM dbo.AnnouncementReads
WHERE user_id = @userId
  AND announcement_id IN @ids";

        return await connection.ExecuteScalarAsync<int>(sql, new
        {
            userId,
            ids
        });
    }

    public async Task MarkReadAsync(SqlConnectionInfo clientConnection, string userId, IEnumerable<Guid> announcementIds)
    {
        var ids = announcementIds.Distinct().ToArray();

        if (ids.Length == 0)
        {
            return ;
        }

        await using var connection = new SqlConnection(clientConnection.ConnectionString);

        // Dapper runs this statement once per element of the sequence; the NOT EXISTS guard makes
        // repeat calls add no row, so the first read date is kept and CountReadAsync counts each
        // announcement at most once.
        var sql = @"INSERT INTO dbo.AnnouncementReads (announcement_id, user_id, read_date_utc)
SELECT @announcementId, @userId, SYSUTCDATETIME()
WHERE NOT EXISTS (
    SELECT 1
    FROM dbo.AnnouncementReads reads
    WHERE reads.announcement_id = @announcementId
      AND reads.user_id = @userId)";

        await connection.ExecuteAsync(sql, ids.Select(announcementId => new
        {
            userId,
            announcementId
        }));
    }
}
