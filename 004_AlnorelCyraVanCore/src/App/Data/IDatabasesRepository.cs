/*
 * Exposes one read that returns every database entity, with no filter or paging parameters.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IDatabasesRepository
    {
        Task<IEnumerable<Database>> GetAllAsync();
    }
}
