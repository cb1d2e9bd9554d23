using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Data.SqlClient;

namespace Alnorel.CyraVan.Agent.Services
{
    /// <summary>
    /// Reads a cached execution plan from a monitored instance by query hash, or by query text when
    /// no hash is given. Returns "Not Found" when the plan cache holds none.
    /// </summary>
    public class QueryPlanService
    {
        private readonly ILogger<QueryPlanService> _logger;

        private const string Query = @"
            SELECT TOP (1) CAST(qp.query_plan AS nvarchar(max)) AS query_plan
            FROM sys.dm_exec_query_stats AS qs
            CROSS APPLY sys.dm_exec_query_plan(qs.plan_handle) AS qp
            CROSS APPLY sys.dm_exec_sql_text(qs.sql_handle) AS st
            WHERE qp.query_plan IS NOT NULL
              AND ((@hash <> '' AND qs.query_hash = CONVERT(binary(8), @hash, 1))
                   OR (@hash = '' AND st.text LIKE '%' + @text + '%'))
            ORDER BY qs.last_execution_time DESC;";

        public QueryPlanService(ILogger<QueryPlanService> logger)
        {
            _logger = logger;
        }

        public async Task<string> GetQueryPlan(ServerDto server, string queryHash, string databaseName, string queryText)
        {
            var sqlConnectionInfo = new SqlConnectionInfo(server.ConnectionString)
            {
                ConnectTimeout = server.ConnectionString?.Contains("database.windows.net") == true ? 15 : 3
            };
            if (!string.IsNullOrEmpty(databaseName))
                sqlConnectionInfo.InitialCatalog = databaseName;

            using var cnn = new SqlConnection(sqlConnectionInfo.ConnectionString);
            await cnn.OpenAsync();
            using var cmd = new SqlCommand(Query, cnn) { CommandTimeout = 15 };
            cmd.Parameters.AddWithValue("@hash", queryHash ?? "");
            cmd.Parameters.AddWithValue("@text", queryText ?? "");
            // No row and a NULL value both become null here.
            var plan = await cmd.ExecuteScalarAsync() as string;
            _logger.LogDebug($"[{server.Name}] Query plan for hash '{queryHash}' {(plan == null ? "not found" : "found")}");
            // "Not Found" stands for no cached plan.
            return plan ?? "Not Found";
        }
    }
}
