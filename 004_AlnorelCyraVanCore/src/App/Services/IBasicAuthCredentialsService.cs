/*
 * Declares Basic auth credentials keyed by username: password verification, create-or-update,
 * delete, an existence check and listing of BasicAuthCredential entities.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IBasicAuthCredentialsService
    {
        Task<bool> VerifyAsync(string username, string password);
        Task CreateOrUpdateAsync(string username, string password);
        Task DeleteAsync(string username);
        Task<bool> ExistsAsync(string username);
        Task<IEnumerable<BasicAuthCredential>> GetAllAsync();
    }
}
