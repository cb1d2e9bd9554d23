/*
 * Reads and writes support requests (title, status, and the created, updated and closed
 * timestamps) in the support database, using one short-lived connection per call. Lists come back
 * newest first, and a lookup can be scoped to a user so that a request is found only when it
 * belongs to that user. Status changes go through UpdateStatusAsync, which stamps UpdatedDateUtc
 * itself and sets ClosedDateUtc for the finishing statuses, while UpdateAsync writes whatever the
 * entity carries.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class SupportRequestRepository : ISupportRequestRepository
    {
        private readonly string _supportConnectionString;

        public SupportRequestRepository(IConfiguration configuration)
        {
            _supportConnectionString = configuration.GetConnectionString("SupportConnection") ?? string.Empty;
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _supportConnectionString = configuration["mssql_support_connection_string"] ?? string.Empty;
            }
        }

        public async Task<IEnumerable<SupportRequest>> GetAllAsync()
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, UserId, Title, Status, CreatedDateUtc, UpdatedDateUtc, ClosedDateUtc, RequestNumber
                FROM SupportRequests
                ORDER BY CreatedDateUtc DESC";

            return await connection.QueryAsync<SupportRequest>(sql);
        }

        public async Task<SupportRequest?> GetAsync(Guid id)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, UserId, Title, Status, CreatedDateUtc, UpdatedDateUtc, ClosedDateUtc, RequestNumber
                FROM SupportRequests
                WHERE Id = @id";

            return await connection.QuerySingleOrDefaultAsync<SupportRequest>(sql, new { id });
        }

        public async Task<IEnumerable<SupportRequest>> GetByUserIdAsync(string userId)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, UserId, Title, Status, CreatedDateUtc, UpdatedDateUtc, ClosedDateUtc, RequestNumber
                FROM SupportRequests
                WHERE UserId = @userId
                ORDER BY CreatedDateUtc DESC";

            return await connection.QueryAsync<SupportRequest>(sql, new { userId });
        }

        /// <summary>
        /// Both conditions must match, so an id owned by another user gives null, just like an
        /// unknown id.
        /// </summary>
        public async Task<SupportRequest?> GetByIdAndUserIdAsync(Guid id, string userId)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, UserId, Title, Status, CreatedDateUtc, UpdatedDateUtc, ClosedDateUtc, RequestNumber
                FROM SupportRequests
                WHERE Id = @id AND UserId = @userId";

            return await connection.QuerySingleOrDefaultAsync<SupportRequest>(sql, new { id, userId });
        }

        /// <summary>
        /// Nothing fills an empty Id here, so the caller must set it; ClosedDateUtc and
        /// RequestNumber are left out of the insert, leaving their values to the table.
        /// </summary>
        public async Task InsertAsync(SupportRequest entity)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                INSERT INTO SupportRequests (Id, UserId, Title, Status, CreatedDateUtc, UpdatedDateUtc)
                VALUES (@Id, @UserId, @Title, @Status, @CreatedDateUtc, @UpdatedDateUtc)";

            await connection.ExecuteAsync(sql, entity);
        }

        public async Task UpdateAsync(SupportRequest entity)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            // ClosedDateUtc is overwritten from the entity, so a null there clears a closed date
            // already stored.
            const string sql = @"
                UPDATE SupportRequests
                SET Title = @Title, Status = @Status, UpdatedDateUtc = @UpdatedDateUtc, ClosedDateUtc = @ClosedDateUtc
                WHERE Id = @Id";

            await connection.ExecuteAsync(sql, entity);
        }

        public async Task UpdateStatusAsync(Guid id, RequestStatus status)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            // The CASE sets ClosedDateUtc only when the new status is Completed or Closed, using
            // the same timestamp as UpdatedDateUtc, and any other status keeps the old value.
            // Example: moving to Closed at 10:00 sets both columns to 10:00, and a later move to a
            // status outside those two updates UpdatedDateUtc but leaves ClosedDateUtc at 10:00.
            const string sql = @"
                UPDATE SupportRequests
                SET Status = @status, 
                    UpdatedDateUtc = @updatedDate,
                    ClosedDateUtc = CASE WHEN @status IN (@progressStatus, @closedStatus) THEN @updatedDate ELSE ClosedDateUtc END
                WHERE Id = @id";

            // Statuses are sent as their int values so the IN test compares numbers; the time
            // comes from the application clock in UTC, not from the database.
            await connection.ExecuteAsync(sql, new 
            { 
                id, 
                status = (int)status,
                updatedDate = DateTime.UtcNow,
				progressStatus = (int) RequestStatus.Completed,
				closedStatus = (int) RequestStatus.Closed
            });
        }

        public async Task DeleteAsync(Guid id)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = "DELETE FROM SupportRequests WHERE Id = @id";

            await connection.ExecuteAsync(sql, new { id });
        }
    }
}
