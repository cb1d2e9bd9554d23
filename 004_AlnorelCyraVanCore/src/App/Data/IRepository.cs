/*
 * Generic CRUD contract that the Guid- and int-keyed repositories here extend; TEntity must derive
 * from Entity with the same key type.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IRepository<TEntity, TPrimaryKey> where TEntity : Entity<TPrimaryKey>
{
    Task<IEnumerable<TEntity>> GetAllAsync();
    Task<TEntity> GetAsync(TPrimaryKey id);
    Task InsertAsync(TEntity entity);
    Task UpdateAsync(TEntity entity);
    Task DeleteAsync(TPrimaryKey id);
}
