/*
 * Reads and writes dbo.ServerGroups through Dapper, each call opening its own SqlConnection from
 * the string copied out of SqlConnectionInfo in the constructor. Reads share SelectSql, which also
 * computes HasJobs per group. Writes pass only Id, Parent and Name, so HasJobs is never stored.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Server groups of one organization database; a group may sit under a parent group.
/// </summary>
internal class ServerGroupsRepository : IServerGroupsRepository
{
    /// <summary>
    /// HasJobs is 1 when at least one Jobs row names this group directly, else 0, and is cast to
    /// bit so Dapper maps it to bool; jobs of child groups do not count toward the parent.
    /// </summary>
    private const string SelectSql = @"
SELECT g.[server_group_id]  as [Id]
      ,g.[parent_group_id]  as [Parent]
      ,g.[name]             as [Name]
      ,CAST(CASE WHEN EXISTS (SELECT 1 FROM [dbo].[Jobs] j WHERE j.[server_group_id] = g.[server_group_id]) THEN 1 ELSE 0 END AS bit) as [HasJobs]
  FROM [dbo].[ServerGroups] g";

    private readonly string _connectionString;

    public ServerGroupsRepository(SqlConnectionInfo connectionInfo)
    {
        _connectionString = connectionInfo.ConnectionString;
    }

    public async Task<IEnumerable<ServerGroup>> GetAllAsync()
    {
        using var connection = new SqlConnection(_connectionString);
        // Sorted by name only, so parents and children come mixed rather than as a tree.
        return await connection.QueryAsync<ServerGroup>(SelectSql + " ORDER BY g.[name]");
    }

    public async Task<ServerGroup> GetAsync(Guid id)
    {
        using var connection = new SqlConnection(_connectionString);
        return await connection.QueryFirstOrDefaultAsync<ServerGroup>(SelectSql + " WHERE g.[server_group_id] = @id", new { id });
    }

    /// <summary>
    /// A group with an empty Id gets a new one, written back on the entity.
    /// </summary>
    public async Task InsertAsync(ServerGroup entity)
    {
        // A caller-chosen Id is kept; either way, entity.Id holds the stored key afterwards.
        if (entity.Id == Guid.Empty)
        {
            entity.Id = Guid.NewGuid();
        }

        const string sql = @"
INSERT INTO [dbo].[ServerGroups] ([server_group_id], [parent_group_id], [name])
VALUES (@Id, @Parent, @Name)";
        using var connection = new SqlConnection(_connectionString);
        await connection.ExecuteAsync(sql, new { entity.Id, entity.Parent, entity.Name });
    }

    public async Task UpdateAsync(ServerGroup entity)
    {
        const string sql = @"
UPDATE [dbo].[ServerGroups]
   SET [parent_group_id] = @Parent
      ,[name] = @Name
 WHERE [server_group_id] = @Id";
        using var connection = new SqlConnection(_connectionString);
        // Parent is overwritten too, so passing null makes the group a root, the rows that
        // ServersRepository's group walk starts from.
        await connection.ExecuteAsync(sql, new { entity.Id, entity.Parent, entity.Name });
    }

    public async Task DeleteAsync(Guid id)
    {
        const string sql = "DELETE FROM [dbo].[ServerGroups] WHERE [server_group_id] = @id";
        using var connection = new SqlConnection(_connectionString);
        await connection.ExecuteAsync(sql, new { id });
    }
}
