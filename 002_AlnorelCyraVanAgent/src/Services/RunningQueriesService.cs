/*
 * Reads one snapshot of user sessions on a SQL Server instance and maps each result row into a
 * RunningQueryDto. GetRunningQueriesAsync builds a connection from the server's connection string
 * with a short connect timeout and runs the fixed DMV query once. It converts columns through the
 * GetStr, GetInt and GetLong helpers, which turn database NULLs into null or 0. Failures are
 * logged with the elapsed time and rethrown, so callers see the original exception. Success logs
 * the row count at debug level.
 */
using System.Diagnostics;

namespace Alnorel.CyraVan.Agent.Services
{
    /// <summary>
    /// Snapshot of the queries running on a monitored SQL Server instance.
    /// </summary>
    public class RunningQueriesService
    {
        private readonly ILogger<RunningQueriesService> _logger;

        /// <summary>
        /// The query starts from sessions and left-joins requests, so a session with no running
        /// request still appears when it holds an open transaction or blocks another request. The
        /// caller's own session and non-user sessions are excluded. COALESCE prefers request values
        /// over session totals. Statement offsets are byte positions in Unicode text, which is why
        /// they are halved: start offset 20 and end offset 60 give SUBSTRING from character 11 for
        /// (60-20)/2+1 = 21 characters. An end offset of -1 means up to the end of the batch.
        /// Sessions without a request fall back to the connection's most recent handle and show the
        /// whole batch, cut to 4000 characters.
        /// </summary>
        private const string Query = @"
            SET NOCOUNT ON;
            SELECT
                s.session_id,
                ISNULL(r.blocking_session_id, 0)                                    AS blocking_session_id,
                COALESCE(r.status, s.status)                                        AS status,
                r.command,
                DB_NAME(COALESCE(r.database_id, s.database_id))                     AS session_db_name,
                s.login_name,
                s.host_name,
                s.program_name,
                COALESCE(r.cpu_time, s.cpu_time)                                    AS cpu_time_ms,
                COALESCE(r.total_elapsed_time, s.total_elapsed_time)                AS total_elapsed_time_ms,
                COALESCE(r.logical_reads, s.logical_reads)                          AS logical_reads,
                COALESCE(r.writes, s.writes)                                        AS writes,
                COALESCE(r.open_transaction_count, s.open_transaction_count, 0)     AS open_transaction,
                ISNULL(r.wait_type, '')                                             AS wait_type,
                ISNULL(r.wait_resource, '')                                         AS wait_resource,
                CONVERT(varchar(20), r.query_hash, 1)                               AS query_hash,
                CONVERT(varchar(20), r.query_plan_hash, 1)                          AS plan_hash,
                LEFT(CASE WHEN r.session_id IS NULL THEN t.text
                          ELSE SUBSTRING(t.text,
                                  (r.statement_start_offset / 2) + 1,
                                  ((CASE r.statement_end_offset WHEN -1 THEN DATALENGTH(t.text)
                                                                ELSE r.statement_end_offset END
                                    - r.statement_start_offset) / 2) + 1)
                     END, 4000)                                                     AS statement_text_preview,
                LEFT(t.text, 4000)                                                  AS outer_command
            FROM sys.dm_exec_sessions AS s
            LEFT JOIN sys.dm_exec_requests AS r ON r.session_id = s.session_id
            OUTER APPLY (SELECT TOP (1) c.most_recent_sql_handle
                         FROM sys.dm_exec_connections AS c
                         WHERE c.session_id = s.session_id) AS c
            OUTER APPLY sys.dm_exec_sql_text(COALESCE(r.sql_handle, c.most_recent_sql_handle)) AS t
            WHERE s.session_id <> @@SPID
              AND s.is_user_process = 1
              AND (r.session_id IS NOT NULL
                   OR s.open_transaction_count > 0
                   OR EXISTS (SELECT 1 FROM sys.dm_exec_requests AS b WHERE b.blocking_session_id = s.session_id));";

        public RunningQueriesService(ILogger<RunningQueriesService> logger)
        {
            _logger = logger;
        }

        public async Task<List<API.DTO.RunningQueryDto>> GetRunningQueriesAsync(API.DTO.ServerDto serverDto)
        {
            var rows = new List<API.DTO.RunningQueryDto>();
            var sw = Stopwatch.StartNew();

            try
            {
                // Connection strings containing database.windows.net get a 15-second connect
                // timeout and all others 3 seconds, so an unreachable server of the second kind
                // gives up after 3 seconds.
                var sqlConnectionInfo = new Core.Util.SqlConnectionInfo(serverDto.ConnectionString)
                {
                    ConnectTimeout = serverDto.ConnectionString?.Contains("database.windows.net") == true ? 15 : 3
                };

                using (var cnn = new Microsoft.Data.SqlClient.SqlConnection(sqlConnectionInfo.ConnectionString))
                {
                    await cnn.OpenAsync();

                    using (var cmd = new Microsoft.Data.SqlClient.SqlCommand(Query, cnn))
                    {
                        // The query itself may run up to 15 seconds, independent of the connect
                        // timeout above.
                        cmd.CommandTimeout = 15;
                        using (var reader = await cmd.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // A backslash in the server name becomes a colon, so an instance
                                // named HOST\INST is reported as HOST:INST; a null name stays
                                // null.
                                rows.Add(new API.DTO.RunningQueryDto
                                {
                                    sql_instance = serverDto.Name?.Replace('\\', ':'),
                                    session_id = GetInt(reader, "session_id"),
                                    blocking_session_id = GetInt(reader, "blocking_session_id"),
                                    status = GetStr(reader, "status"),
                                    command = GetStr(reader, "command"),
                                    session_db_name = GetStr(reader, "session_db_name"),
                                    login_name = GetStr(reader, "login_name"),
                                    host_name = GetStr(reader, "host_name"),
                                    program_name = GetStr(reader, "program_name"),
                                    cpu_time_ms = GetLong(reader, "cpu_time_ms"),
                                    total_elapsed_time_ms = GetLong(reader, "total_elapsed_time_ms"),
                                    logical_reads = GetLong(reader, "logical_reads"),
                                    writes = GetLong(reader, "writes"),
                                    open_transaction = GetInt(reader, "open_transaction"),
                                    wait_type = GetStr(reader, "wait_type"),
                                    wait_resource = GetStr(reader, "wait_resource"),
                                    query_hash = GetStr(reader, "query_hash"),
                                    plan_hash = GetStr(reader, "plan_hash"),
                                    statement_text_preview = GetStr(reader, "statement_text_preview"),
                                    outer_command = GetStr(reader, "outer_command")
                                });
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // On any failure, including a failed connect, the elapsed time is logged and the
                // exception rethrown unchanged, so the caller never receives a partial list.
                sw.Stop();
                _logger.LogError(ex, "Error retrieving running queries for {Server} after {Ms} ms", serverDto?.Name, sw.ElapsedMilliseconds);
                throw;
            }

            sw.Stop();
            _logger.LogDebug("RunningQueries[server]: {Server} -> {Rows} rows in {Ms} ms", serverDto?.Name, rows.Count, sw.ElapsedMilliseconds);
            return rows;
        }

        /// <summary>
        /// A NULL column yields null here and 0 in GetInt and GetLong, so callers cannot tell a
        /// NULL numeric value from a real zero; blocking_session_id is already turned into 0 by the
        /// query.
        /// </summary>
        private static string GetStr(Microsoft.Data.SqlClient.SqlDataReader r, string c) => r[c] != DBNull.Value ? r[c].ToString() : null;

        private static int GetInt(Microsoft.Data.SqlClient.SqlDataReader r, string c) => r[c] != DBNull.Value ? Convert.ToInt32(r[c]) : 0;

        private static long GetLong(Microsoft.Data.SqlClient.SqlDataReader r, string c) => r[c] != DBNull.Value ? Convert.ToInt64(r[c]) : 0;
    }
}
