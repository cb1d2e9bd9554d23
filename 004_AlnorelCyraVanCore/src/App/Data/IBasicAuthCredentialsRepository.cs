/*
 * Keeps basic-auth credentials by username, storing each password hash with a hash-format string,
 * with upsert, delete and touch calls.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IBasicAuthCredentialsRepository
{
    Task<BasicAuthCredential> GetAsync(string username);
    Task<IEnumerable<BasicAuthCredential>> GetAllAsync();
    Task UpsertAsync(string username, string passwordHash, string hashFormat);
    Task DeleteAsync(string username);
    Task TouchAsync(string username);
}
