/*
 * Inserts support request images, returning a Guid, and reads one image by id; the result may be
 * null.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface ISupportRequestImageRepository
{
    Task<Guid> InsertAsync(SupportRequestImage image);
    Task<SupportRequestImage?> GetByIdAsync(Guid id);
}
