/*
 * Data access for the messages posted on a support request, each with markdown text, the posting
 * user and a staff flag, kept in the support database. Inserts return the row id, edits touch only
 * the text, and a request's messages are read back in creation order. Each method opens and
 * disposes its own connection.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class SupportRequestInteractionRepository : ISupportRequestInteractionRepository
    {
        private readonly string _supportConnectionString;

        public SupportRequestInteractionRepository(IConfiguration configuration)
        {
            _supportConnectionString = configuration.GetConnectionString("SupportConnection") ?? string.Empty;
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _supportConnectionString = configuration["mssql_support_connection_string"] ?? string.Empty;
            }
        }

        /// <summary>
        /// Fills an empty Guid before the insert and returns the id, so the caller does not need to
        /// read the row back.
        /// </summary>
        public async Task<Guid> InsertAsync(SupportRequestInteraction interaction)
        {
            if (interaction.Id == Guid.Empty)
            {
                interaction.Id = Guid.NewGuid();
            }

            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                INSERT INTO SupportRequestInteractions (Id, SupportRequestId, UserId, MarkdownText, IsStaff, CreatedDateUtc)
                VALUES (@Id, @SupportRequestId, @UserId, @MarkdownText, @IsStaff, @CreatedDateUtc)";

            await connection.ExecuteAsync(sql, interaction);
            return interaction.Id;
        }

		/// <summary>
		/// Only MarkdownText is written, and SupportRequestId, UserId, IsStaff and CreatedDateUtc
		/// on the passed object are ignored, so an edit cannot move a message or change its author.
		/// If no row has the given Id, the statement changes nothing and raises no error.
		/// </summary>
		public async Task UpdateAsync(SupportRequestInteraction interaction)
		{
			using var connection = new SqlConnection(_supportConnectionString);

			const string sql = @"
                        UPDATE SupportRequestInteractions
                        SET
                            MarkdownText = @MarkdownText
                        WHERE Id = @Id";

			await connection.ExecuteAsync(sql, interaction);
		}

		public async Task DeleteAsync(Guid id)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                        DELETE FROM SupportRequestInteractions
                        WHERE Id = @id";

            await connection.ExecuteAsync(sql, new { id });
        }

        /// <summary>
        /// ORDER BY CreatedDateUtc ASC puts the oldest message first; an unknown request id yields
        /// an empty sequence, not null.
        /// </summary>
        public async Task<IEnumerable<SupportRequestInteraction>> GetByRequestIdAsync(Guid requestId)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, SupportRequestId, UserId, MarkdownText, IsStaff, CreatedDateUtc
                FROM SupportRequestInteractions
                WHERE SupportRequestId = @requestId
                ORDER BY CreatedDateUtc ASC";

            return await connection.QueryAsync<SupportRequestInteraction>(sql, new { requestId });
        }

        public async Task<SupportRequestInteraction?> GetByIdAsync(Guid id)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, SupportRequestId, UserId, MarkdownText, IsStaff, CreatedDateUtc
                FROM SupportRequestInteractions
                WHERE Id = @id";

            // Gives null for no match and throws if two rows share the id.
            return await connection.QuerySingleOrDefaultAsync<SupportRequestInteraction>(sql, new { id });
        }
    }
}
