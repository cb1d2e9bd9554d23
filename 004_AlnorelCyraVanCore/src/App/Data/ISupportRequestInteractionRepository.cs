/*
 * Interactions on a support request: insert returns a Guid, update, delete by id, list by request
 * id, and a single lookup by id that may return null.
 */
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Data;

public interface ISupportRequestInteractionRepository
{
    Task<Guid> InsertAsync(SupportRequestInteraction interaction);
    Task UpdateAsync(SupportRequestInteraction interaction);
    Task DeleteAsync(Guid interactionId);
    Task<IEnumerable<SupportRequestInteraction>> GetByRequestIdAsync(Guid requestId);
    Task<SupportRequestInteraction?> GetByIdAsync(Guid id);
}
