/*
 * Stores and fetches support-request images, with their bytes and content type, in the support
 * database rather than the main one. Each call uses a new connection that is disposed at the end
 * of the method.
 */
using Dapper;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    internal class SupportRequestImageRepository : ISupportRequestImageRepository
    {
        private readonly string _supportConnectionString;

        public SupportRequestImageRepository(IConfiguration configuration)
        {
            // The connection is chosen as in the other support repositories: SupportConnection
            // normally, and mssql_support_connection_string when running in a container.
            _supportConnectionString = configuration.GetConnectionString("SupportConnection") ?? string.Empty;
            if (System.Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _supportConnectionString = configuration["mssql_support_connection_string"] ?? string.Empty;
            }
        }

        public async Task<Guid> InsertAsync(SupportRequestImage image)
        {
            // The id is generated here when empty and then returned, so callers can pass an image
            // without one and still learn its key.
            if (image.Id == Guid.Empty)
            {
                image.Id = Guid.NewGuid();
            }

            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                INSERT INTO SupportRequestImages (Id, InteractionId, ImageData, ContentType, CreatedDateUtc)
                VALUES (@Id, @InteractionId, @ImageData, @ContentType, @CreatedDateUtc)";

            await connection.ExecuteAsync(sql, image);
            return image.Id;
        }

        public async Task<SupportRequestImage?> GetByIdAsync(Guid id)
        {
            using var connection = new SqlConnection(_supportConnectionString);

            const string sql = @"
                SELECT Id, InteractionId, ImageData, ContentType, CreatedDateUtc
                FROM SupportRequestImages
                WHERE Id = @id";

            // Returns null when no row has this id; more than one match would make Dapper throw.
            return await connection.QuerySingleOrDefaultAsync<SupportRequestImage>(sql, new { id });
        }
    }
}
