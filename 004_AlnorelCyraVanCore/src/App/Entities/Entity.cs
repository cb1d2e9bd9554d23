namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// Base of every entity kept through an <see cref="Data.IRepository{TEntity, TPrimaryKey}"/>:
/// the key under which the repository stores and finds it.
/// </summary>
public abstract class Entity<TKey>
{
    public TKey Id { get; set; } = default!;
}
