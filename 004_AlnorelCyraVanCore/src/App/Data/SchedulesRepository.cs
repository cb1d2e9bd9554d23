using Microsoft.Data.SqlClient;
using Dapper;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

/// <summary>
/// Repository of <see cref="Schedule"/>.
/// </summary>
internal partial class SchedulesRepository : ISchedulesRepository
{
    private readonly string _connectionString;

    ///<param name="connectionInfo">The connection information for the database.</param>
    public SchedulesRepository(SqlConnectionInfo connectionInfo)
    {
        // Only the string is kept, and each call opens and disposes its own connection.
        _connectionString = connectionInfo.ConnectionString;
    }
}
