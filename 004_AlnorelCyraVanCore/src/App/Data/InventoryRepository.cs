/*
 * Reads and edits database inventory rows in SQL Server through Dapper, with the tag list kept as
 * a JSON array in a text column. Every method opens its own connection from the stored connection
 * string and disposes it when it returns. GetAllAsync builds a filtered, joined query.
 * GetInventoryItemAsync and GetAllAsync both send their rows through ParseTags to fill the Tags
 * list. UpdateAsync writes tags back as JSON. A nested repository lists the rows of the
 * environment table, and in both classes the other operations throw NotSupportedException.
 */
using System.Text.Json;
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;


namespace Alnorel.CyraVan.Core.App.Data;

internal class InventoryRepository : IInventoryRepository
{
    private readonly string _connectionString;

    public InventoryRepository(SqlConnectionInfo connectionInfo)
    {
        // The connection string is read once here and reused for every new connection.
        _connectionString = connectionInfo.ConnectionString;
    }

    public Task<IEnumerable<InventoryItem>> GetAllAsync()
    {
        // Hides dismissed rows and applies no group, category or tag filter.
        return GetAllAsync(true);
    }

    public async Task<IEnumerable<InventoryItem>> GetAllAsync(
                                                bool hideDismissed = true, 
                                                string? groupName = null, 
                                                int? searchCategory = null,
                                                string? tag = null)
    {
        // Each active filter adds text that starts with " AND ", so it can follow the fixed "WHERE
        // 1 = 1" in any combination. Only fixed SQL text is joined here, and the values are bound
        // as parameters. For example, hideDismissed true with groupName "A" gives " AND
        // date_dismissed IS NULL  AND SG.name = @groupName ".
        string WHERE_sqlText =
                        (hideDismissed ? " AND date_dismissed IS NULL " : "")
                      + (groupName == null ? "" : " AND SG.name = @groupName ")
                      + (searchCategory == null ? "" : " AND D.database_environment_id = @searchCategory");

        // populating "tag" condition on separate comma(s)
        if (!string.IsNullOrWhiteSpace(tag))
        {
            // The tags column is wrapped in commas and matched as a substring, so tag "prod" is
            // bound as "%prod%" and matches any row whose tags text contains "prod".
            WHERE_sqlText += " AND ',' + D.[tags] + ',' LIKE @tag ";
            tag = "%" + tag + "%";
        }
        

        using var connection = new SqlConnection(_connectionString);

        var sqlText = $@"
                SELECT D.[database_id] AS id
                      ,D.[server_name] as server
                      ,D.[database_name] as name
                      ,D.[date_created] as creationDate
                      ,D.[date_dismissed] as DateDismissed
                      ,D.[size_mb] as size
                      ,D.[description] 
                      
                      ,D.[it_contact] as itcontact
                      ,D.[business_contact] as businesscontact
                      ,D.[vendor] as Vendor
                      ,D.[note] as notes
					  ,D.[database_environment_id] as categoryId
                      ,S.[product_version] as Version
                      ,S.[description] as ServerDescription
                      ,D.[tags] as Tags
                  FROM [dbo].[Databases] as D
                  LEFT JOIN DatabaseEnvironments as DE
                    ON D.database_environment_id = DE.database_environment_id
                  LEFT JOIN Servers as S
                    ON D.server_name = S.server_name
                  LEFT JOIN ServerGroups as SG
                    ON S.server_group_id = SG.server_group_id
                  WHERE 1 = 1 
                    {WHERE_sqlText} 
                  ORDER BY D.server_name, database_name
            ";

        // Multi-mapping splits each row at the Tags column. Columns before it fill InventoryItem,
        // and the raw tags text arrives as the string argument for ParseTags. All three parameters
        // are always sent, even when the SQL does not use them.
        var invs = await connection.QueryAsync<InventoryItem, string, InventoryItem>(sqlText, (s, tags) =>
        {
            return ParseTags(s, tags);
        }, 
            new {groupName, searchCategory, tag}, 
            null,  true, "tags" , null, null);

        return invs;
    }

    public async Task<InventoryItem?> GetAsync(Guid id)
    {
        // Loads every non-dismissed row and filters in memory, so a dismissed item returns null.
        // SingleOrDefault throws if two rows share the id.
        var invs = await GetAllAsync();
        return invs.SingleOrDefault(item => item.Id == id);
    }

    public async Task UpdateAsync(InventoryItem entity)
    {
        using var connection = new SqlConnection(_connectionString);
        // Serialized as a JSON array, the same format ParseTags deserializes.
        string jsonString = JsonSerializer.Serialize(entity.Tags);

        // The row is found by server_name and database_name, not by Id. Only descriptive fields,
        // tags and the category are written. Size, dates and id are left unchanged.
        await connection.ExecuteAsync($@"
                UPDATE [dbo].[Databases] SET 
						[description] = @description
						,[it_contact] = @itcontact
						,[business_contact] = @businesscontact
						,[vendor] = @vendor
						,[note] = @notes
                        ,[tags] = @tags
						,[database_environment_id] = @categoryId
					WHERE [server_name] = @server AND [database_name] = @name;
            ", new
        {
            entity.Id,
            entity.DateDismissed,
            entity.CreationDate,
            entity.Size,
            entity.Server,
            entity.Name,

            entity.Description,
            entity.ITContact,
            entity.BusinessContact,
            tags = jsonString,
            entity.Vendor,
            entity.Notes,
            entity.CategoryId
        });
    }

    public Task InsertAsync(InventoryItem entity)
    {
        throw new NotSupportedException();
    }

    public Task DeleteAsync(Guid id)
    {
        throw new NotSupportedException();
    }

    public async Task<IEnumerable<string>> GetServersAsync()
    {
        var  sqlText = $@"
SELECT DISTINCT server_name FROM [dbo].[Databases] ORDER BY server_name
            ";

        using var connection = new SqlConnection(_connectionString);
        // Each server name appears once, sorted.
        return await connection.QueryAsync<string>(sqlText);
    }

    public async Task<IEnumerable<string>> GetDatabasesAsync(string server)
    {
        var sqlText = $@"
            SELECT DISTINCT [database_name] FROM [dbo].[Databases] WHERE server_name = @server ORDER BY [database_name] 
            ";

        using var connection = new SqlConnection(_connectionString);
        // Lists the distinct database names on one server, sorted. An unknown server gives an
        // empty sequence.
        return await connection.QueryAsync<string>(sqlText, new {server});
    }

    public async Task<InventoryItem?> GetInventoryItemAsync(Guid itemId = default(Guid), string ServerName = null, string DatabaseName = null)
    {
        // The call is rejected only when id, server and database are all given. Any other mix
        // falls through to the branches below.
        if (itemId != Guid.Empty && ServerName != null && DatabaseName != null)
        {
            throw new ArgumentException("Wrong set of paramters");
        }

        var sqlText = $@"
            SELECT
                 [date_dismissed]   as DateDismissed
                ,[database_id]      AS id
                ,[server_name]      as server
                ,[database_name]    as name
                ,[date_created]     as creationDate
                ,[size_mb]          as size
                ,[description]
                ,[it_contact]       as itcontact
                ,[business_contact] as businesscontact
                ,[vendor]
                ,[note] as notes
			    ,[database_environment_id] as categoryId
                ,[tags] 
            FROM [dbo].[Databases] 
            WHERE 
            ";

        // params we're using
        object? param = null;

        // A non-empty id takes priority. Otherwise the lookup uses server and database name. With
        // the default arguments, that lookup compares against null parameters.
        if (itemId != Guid.Empty)
        {
            sqlText += " database_id = @itemId ";
            param = new { itemId };
        }
        else
        {
            sqlText += " server_name = @ServerName AND database_name = @DatabaseName ";
            param = new { ServerName, DatabaseName };
        }


        using var connection = new SqlConnection(_connectionString);
        
        // Same tags split as GetAllAsync, but there is no join and no dismissed filter, so
        // dismissed rows can be returned.
        var iter = await connection.QueryAsync<InventoryItem, string, InventoryItem?>(sqlText, (inv, tags) =>
            {
                return ParseTags(inv, tags);
            },  param, null, true, "tags", null, null);

        // Null when no row matched.
        return iter.FirstOrDefault();
    }

    private InventoryItem ParseTags(InventoryItem? inventory, string tags)
    {
        // A null or empty column gives an empty list. Any other text must be a JSON string array,
        // or deserialization throws.
        List<string> allTags =  String.IsNullOrEmpty(tags) ? 
                new List<string>() :
                JsonSerializer.Deserialize<List<string>>(tags)!;

        // Blank or whitespace-only tags are dropped. A null inventory throws here.
        inventory!.Tags = allTags.Where(t => !String.IsNullOrWhiteSpace(t)) .ToList();

        return inventory;
    }

    //--------------------------  InventoryItemCategory   ----------------------------

    internal class InventoryCategoryRepository : IInventoryCategoryRepository
    {
        private readonly string _connectionString;
        public InventoryCategoryRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }


        /// <summary>
        /// Maps each environment id and description to the category's id and text. No ordering is
        /// applied.
        /// </summary>
        public async Task<IEnumerable<InventoryItemCategory>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);

            var  sqlText = $@"
                SELECT [database_environment_id] as id
                      ,[description] as text
                  FROM [dbo].[DatabaseEnvironments]
            ";

            var res = await connection.QueryAsync<InventoryItemCategory>(sqlText);

            return res;
        }

        public Task<InventoryItemCategory?> GetAsync(int id)
        {
            throw new NotSupportedException();
        }

        public Task InsertAsync(InventoryItemCategory entity)
        {
            throw new NotSupportedException();
        }

        public Task UpdateAsync(InventoryItemCategory entity)
        {
            throw new NotSupportedException();
        }

        public Task DeleteAsync(int id)
        {
            throw new NotSupportedException();
        }
    }
    
}
