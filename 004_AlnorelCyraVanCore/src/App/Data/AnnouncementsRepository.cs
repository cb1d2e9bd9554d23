/*
 * Reads the announcement list from the database chosen by configuration at construction, offering
 * a total count, every id and one page at a time. The ids come back in no set order, while pages
 * are ordered so that consecutive offsets neither overlap nor skip rows.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data;

internal class AnnouncementsRepository : IAnnouncementsRepository
{
    private readonly string _connectionString;

    /// <summary>
    /// Inside a container, the value of mssql_cyravanapp_connection_string replaces the
    /// DefaultConnection string.
    /// </summary>
    public AnnouncementsRepository(IConfiguration configuration)
    {
        _connectionString = configuration.GetConnectionString("DefaultConnection");

        // Only the exact string "true" counts; any other value, or an unset variable, keeps the
        // DefaultConnection string.
        var isInDocker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true";
        if (isInDocker)
        {
            _connectionString = configuration["mssql_cyravanapp_connection_string"];
        }
    }

    public async Task<int> CountAsync()
    {
        await using var connection = new SqlConnection(_connectionString);
        var sql = "SELECT COUNT(*) FROM dbo.Announcements";

        return await connection.ExecuteScalarAsync<int>(sql);
    }

    public async Task<IEnumerable<Guid>> GetIdsAsync()
    {
        await using var connection = new SqlConnection(_connectionString);
        var sql = "SELECT announcement_id FROM dbo.Announcements";

        return await connection.QueryAsync<Guid>(sql);
    }

    public async Task<IEnumerable<Announcement>> GetPageAsync(int offset, int pageSize)
    {
        await using var connection = new SqlConnection(_connectionString);
        // OFFSET/FETCH needs the ORDER BY; newest first, with announcement_id breaking ties
        // between equal publication times, so each page is deterministic. Example: offset 20 and
        // pageSize 10 return the 21st to 30th rows.
        var sql = @"SELECT announcement_id AS Id,
       announcement_type AS [Type],
       title AS Title,
       message AS Message,
       published_date_utc AS PublishedDateUtc
FROM dbo.Announcements
ORDER BY published_date_utc DESC, announcement_id DESC
OFFSET @offset ROWS FETCH NEXT @pageSize ROWS ONLY";

        return await connection.QueryAsync<Announcement>(sql, new
        {
            offset,
            pageSize
        });
    }
}
