/*
 * Declares a support request workflow in which every operation takes the calling ClaimsPrincipal.
 * Requests have a status and a thread of markdown interactions, and images attach to interactions.
 * Lookups by id return nullable results.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface ISupportRequestService
    {
        Task<SupportRequest> CreateAsync(string title, ClaimsPrincipal user);
        Task<IEnumerable<SupportRequest>> GetAllForUserAsync(ClaimsPrincipal user);
        Task<SupportRequest?> GetByIdAsync(Guid id, ClaimsPrincipal user);
        Task UpdateStatusAsync(Guid id, RequestStatus status, ClaimsPrincipal user);
        /// <summary>
        /// Returns the new interaction's Guid. The notify flag defaults to true here but to false
        /// on update.
        /// </summary>
        Task<Guid> AddInteractionAsync(Guid requestId, string markdownText, ClaimsPrincipal user, bool notify = true);
        Task UpdateInteractionAsync(Guid interactionId, string markdownText, ClaimsPrincipal user, bool notify = false);
        Task DeleteInteractionAsync(Guid interactionId, ClaimsPrincipal user);
        Task<IEnumerable<SupportRequestInteraction>> GetInteractionsAsync(Guid requestId, ClaimsPrincipal user);
        /// <summary>
        /// Stores raw image bytes with their content type against an interaction, and returns a
        /// Guid that GetImageAsync accepts.
        /// </summary>
        Task<Guid> SaveImageAsync(Guid interactionId, byte[] imageData, string contentType, ClaimsPrincipal user);
        Task<SupportRequestImage?> GetImageAsync(Guid imageId, ClaimsPrincipal user);
    }
}
