/*
 * Builds the per-database list for one organization's SQL Server database: the newest
 * qDatabaseInfo snapshot of each database joined to its inventory row, with tags parsed from JSON.
 * The factory creates a repository per SqlConnectionInfo, so the caller picks the target database,
 * and each query opens its own connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Util;
using System.Text.Json;

namespace Alnorel.CyraVan.Core.App.Data
{
    public class DatabasesRepository : IDatabasesRepository
    {
        private readonly string? _connectionString;

        public DatabasesRepository(SqlConnectionInfo connectionInfo)
        {
            _connectionString = connectionInfo.ConnectionString;
        }

        public async Task<IEnumerable<Database>> GetAllAsync()
        {
            using var connection = new SqlConnection(_connectionString);
            // ROW_NUMBER partitions by instance in backslash form and by database name, newest
            // time first, and rn = 1 keeps one row per pair, so SRV:A and SRV\A snapshots count as
            // the same instance. The left join keeps databases with no inventory row; their null
            // date_dismissed passes the filter, as does a dismissal date still in the future.
            // Dapper splits each row at the Tags column, mapping the earlier columns to Database
            // and passing the Tags text to the callback, so Tags must stay last.
            var databases = await connection.QueryAsync<Database, string, Database>(
                @"    WITH LatestDatabaseInfo AS (
        SELECT *,
               ROW_NUMBER() OVER (PARTITION BY REPLACE(sql_instance, ':', '\'), database_name ORDER BY time DESC) AS rn
        FROM compliance.qDatabaseInfo
    )
    SELECT 
        -- From compliance.qDatabaseInfo
        REPLACE(ldi.sql_instance, ':', '\') AS ServerName,
        ldi.database_name AS Name,
        ldi.database_owner AS DatabaseOwner,
        ldi.recovery_model AS RecoveryModel,
        ldi.state_desc AS StateDesc,
        ldi.containment_desc AS ContainmentDesc,
        ldi.log_reuse_wait_description AS LogReuseWaitDescription,
        ldi.log_size_mb AS LogSizeMb,
        ldi.log_used_mb AS LogUsedMb,
        ldi.log_used_percent AS LogUsedPercent,
        ldi.db_compatibility_level AS DbCompatibilityLevel,
        ldi.is_mixed_page_allocation_on AS IsMixedPageAllocationOn,
        ldi.page_verify_option AS PageVerifyOption,
        ldi.is_auto_create_stats_on AS IsAutoCreateStatsOn,
        ldi.is_auto_update_stats_on AS IsAutoUpdateStatsOn,
        ldi.is_auto_update_stats_async_on AS IsAutoUpdateStatsAsyncOn,
        ldi.is_parameterization_forced AS IsParameterizationForced,
        ldi.snapshot_isolation_state_desc AS SnapshotIsolationStateDesc,
        ldi.is_read_committed_snapshot_on AS IsReadCommittedSnapshotOn,
        ldi.is_auto_close_on AS IsAutoCloseOn,
        ldi.is_auto_shrink_on AS IsAutoShrinkOn,
        ldi.target_recovery_time_in_seconds AS TargetRecoveryTimeInSeconds,
        ldi.is_cdc_enabled AS IsCdcEnabled,
        ldi.is_published AS IsPublished,
        ldi.is_distributor AS IsDistributor,
        ldi.group_database_id AS GroupDatabaseId,
        ldi.replica_id AS ReplicaId,
        ldi.is_memory_optimized_elevate_to_snapshot_on AS IsMemoryOptimizedElevateToSnapshotOn,
        ldi.delayed_durability_desc AS DelayedDurabilityDesc,
        ldi.is_auto_create_stats_incremental_on AS IsAutoCreateStatsIncrementalOn,
        ldi.is_query_store_on AS IsQueryStoreOn,
        ldi.is_sync_with_backup AS IsSyncWithBackup,
        ldi.is_temporal_history_retention_enabled AS IsTemporalHistoryRetentionEnabled,
        ldi.is_supplemental_logging_enabled AS IsSupplementalLoggingEnabled,
        ldi.is_remote_data_archive_enabled AS IsRemoteDataArchiveEnabled,
        ldi.is_encrypted AS IsEncrypted,
        ldi.encryption_state AS EncryptionState,
        ldi.percent_complete AS PercentComplete,
        ldi.key_algorithm AS KeyAlgorithm,
        ldi.key_length AS KeyLength,
        ldi.resource_pool_id AS ResourcePoolId,
        ldi.is_tempdb_spill_to_remote_store AS IsTempdbSpillToRemoteStore,
        ldi.is_result_set_caching_on AS IsResultSetCachingOn,
        ldi.is_accelerated_database_recovery_on AS IsAcceleratedDatabaseRecoveryOn,
        ldi.is_stale_page_detection_on AS IsStalePageDetectionOn,
        -- From Databases table (inventory)
        d.description AS Description,
        d.it_contact AS ITContact,
        d.business_contact AS BusinessContact,
        d.vendor AS Vendor,
        d.note AS Notes,
        d.database_environment_id AS DatabaseEnvironmentId,
        d.tags AS Tags
    FROM LatestDatabaseInfo ldi
    LEFT JOIN dbo.Databases d
        ON d.server_name = REPLACE(ldi.sql_instance, ':', '\')
        AND d.database_name = ldi.database_name
    WHERE ldi.rn = 1
        AND (d.date_dismissed IS NULL OR d.date_dismissed > GETUTCDATE())
    ORDER BY ServerName, Name",
            map: (db, tags) =>
            {
                // Runs once per row and returns that row's Database with its Tags replaced.
                return ParseTags(db, tags);
            },
            splitOn: "Tags"
        );
            return databases;
        }

        private Database ParseTags(Database database, string tags)
        {
            try
            {
                // Null or empty text gives no tags; a JSON string array keeps its non-blank
                // entries, so ["prod", "", " ", "hr"] gives prod and hr. Invalid JSON, a
                // non-array, or the literal null (whose null list makes Where throw) all end in
                // the catch with an empty list.
                var tagsList = string.IsNullOrEmpty(tags)
                    ? new List<string>()
                    : JsonSerializer.Deserialize<List<string>>(tags);
                database.Tags = tagsList.Where(t => !string.IsNullOrWhiteSpace(t)).ToList();
            }
            catch
            {
                database.Tags = new List<string>();
            }
            return database;
        }
    }


    /// <summary>
    /// Holds no state; each Create returns a new repository bound to the given connection.
    /// </summary>
    public class DatabasesRepositoryFactory
    {
        public IDatabasesRepository Create(SqlConnectionInfo connectionInfo)
        {
            return new DatabasesRepository(connectionInfo);
        }
    }

}
