/*
 * Manages support requests, their conversation entries and their attached images for a signed-in
 * ClaimsPrincipal. Each public operation first resolves the caller's user id through UserManager
 * and throws UnauthorizedAccessException when that id is missing. Callers in the staff role reach
 * any request through the plain repository lookup, while other callers only reach requests that
 * the repository finds under both the id and their own user id. Adding, editing or deleting an
 * entry also stamps the parent request's UpdatedDateUtc and saves it. Adding an entry, or editing
 * one with notify set, hands off to a private helper that emails either the request owner or the
 * support mailbox.
 */
namespace Alnorel.CyraVan.Core.App.Services
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Threading.Tasks;
    using System.Security.Claims;
    using Microsoft.AspNetCore.Identity;
    using Alnorel.CyraVan.Core.App.Entities;
    using Alnorel.CyraVan.Core.App.Data;
    using Alnorel.CyraVan.Core.App.Enums;
    using Microsoft.Extensions.Configuration;

    public class SupportRequestService : ISupportRequestService
    {
        private readonly ISupportRequestRepository _supportRequestRepository;
        private readonly ISupportRequestInteractionRepository _interactionRepository;
        private readonly ISupportRequestImageRepository _imageRepository;
        private readonly IMailService _mailService;
        private readonly UserManager<IdentityUser> _userManager;
        private readonly IConfiguration _configuration;
        /// <summary>
        /// Role name passed to IsInRole; membership switches every lookup to the unrestricted
        /// repository path.
        /// </summary>
        private const string StaffRole = "Alnorel";

        public SupportRequestService(
            ISupportRequestRepository supportRequestRepository,
            ISupportRequestInteractionRepository interactionRepository,
            ISupportRequestImageRepository imageRepository,
            IMailService mailService,
            UserManager<IdentityUser> userManager,
            IConfiguration configuration)
        {
            _supportRequestRepository = supportRequestRepository;
            _interactionRepository = interactionRepository;
            _imageRepository = imageRepository;
            _mailService = mailService;
            _userManager = userManager;
            _configuration = configuration;
        }

        /// <summary>
        /// Creates a request owned by the caller with a fresh Guid and Open status; the title is
        /// stored as given without checks, and the two timestamps come from separate UtcNow reads,
        /// so they can differ by a few ticks.
        /// </summary>
        public async Task<SupportRequest> CreateAsync(string title, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            // A null, empty or whitespace-only id counts as unauthenticated, the same test every
            // method here applies.
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var request = new SupportRequest
            {
                Id = Guid.NewGuid(),
                UserId = userId,
                Title = title,
                Status = RequestStatus.Open,
                CreatedDateUtc = DateTime.UtcNow,
                UpdatedDateUtc = DateTime.UtcNow
            };

            // The object built above is returned rather than re-read, so any value the repository
            // assigns during insert only appears here if InsertAsync sets it on this instance.
            await _supportRequestRepository.InsertAsync(request);

            return request;
        }

        public async Task<IEnumerable<SupportRequest>> GetAllForUserAsync(ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            // Staff see every request; everyone else gets only rows stored under their own user
            // id.
            if (user.IsInRole(StaffRole))
            {
                return await _supportRequestRepository.GetAllAsync();
            }
            else
            {
                return await _supportRequestRepository.GetByUserIdAsync(userId);
            }
        }

        public async Task<SupportRequest> GetByIdAsync(Guid id, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            // Nullable because both lookups may return null; each branch throws on null, so the
            // returned value is never null.
            SupportRequest? request;

            if (user.IsInRole(StaffRole))
            {
                request = await _supportRequestRepository.GetAsync(id);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found");
                }
            }
            else
            {
                request = await _supportRequestRepository.GetByIdAndUserIdAsync(id, userId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found or access denied");
                }
            }

            return request;
        }

        /// <summary>
        /// The lookups only prove existence or ownership and their result is discarded; the status
        /// is then written by id through a separate repository call, and this method does not touch
        /// UpdatedDateUtc.
        /// </summary>
        public async Task UpdateStatusAsync(Guid id, RequestStatus status, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            if (user.IsInRole(StaffRole))
            {
                var request = await _supportRequestRepository.GetAsync(id);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found");
                }
            }
            else
            {
                var request = await _supportRequestRepository.GetByIdAndUserIdAsync(id, userId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found or access denied");
                }
            }

            await _supportRequestRepository.UpdateStatusAsync(id, status);
        }

        public async Task<Guid> AddInteractionAsync(Guid requestId, string markdownText, ClaimsPrincipal user, bool notify = true)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            SupportRequest? request;
            // Captured once so that the entry records which side wrote it, which later decides who
            // gets notified.
            var isStaff = user.IsInRole(StaffRole);

            if (isStaff)
            {
                request = await _supportRequestRepository.GetAsync(requestId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found");
                }
            }
            else
            {
                request = await _supportRequestRepository.GetByIdAndUserIdAsync(requestId, userId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found or access denied");
                }
            }

            var interaction = new SupportRequestInteraction
            {
                Id = Guid.NewGuid(),
                SupportRequestId = requestId,
                UserId = userId,
                MarkdownText = markdownText,
                IsStaff = isStaff,
                CreatedDateUtc = DateTime.UtcNow
            };

            // The id returned to the caller is whatever the interaction repository reports from
            // the insert.
            var interactionId = await _interactionRepository.InsertAsync(interaction);
            
            // The parent is re-saved after the entry is stored, so the request's UpdatedDateUtc
            // reflects the latest reply.
            request.UpdatedDateUtc = DateTime.UtcNow;
            await _supportRequestRepository.UpdateAsync(request);
            
            // Runs only after both writes have completed; the helper swallows its own failures, so
            // a mail problem never undoes the stored entry.
            if (notify)
            {
                await NotifyInteractionAsync(request, isStaff, userId, markdownText);
            }
            
            return interactionId;
        }
        
        /// <summary>
        /// Sends one email about a new or edited entry: a staff entry goes to the request owner,
        /// any other entry goes to the fixed support mailbox.
        /// </summary>
        private async Task NotifyInteractionAsync(SupportRequest request, bool isStaff, string userId, string markdownText)
        {
            // The try covers the user and email lookups as well as the send, so a missing user, a
            // null email or a mail error all end silently.
            try
            {
                // PublicBaseUrl wins and BaseUrl is the fallback; if both are missing the link
                // degrades to the bare relative path starting with /SupportRequest/Detail/.
                var baseUrl = _configuration["PublicBaseUrl"] ?? _configuration["BaseUrl"];
                // Trailing slashes are trimmed so that joining the base with the path never yields
                // a double slash.
                var issueUrl = $"{baseUrl?.TrimEnd('/')}/SupportRequest/Detail/{request.Id}";

                if (isStaff)
                {
                    // Notify the issue owner
                    var ownerEmail = await _userManager.GetEmailAsync(await _userManager.FindByIdAsync(request.UserId));
                    
                    var emailSubject = $"New update on '{request.Title} [#{request.RequestNumber}]'";
                    // The reply text is HTML-encoded and shown as literal text, not rendered as
                    // Markdown.
                    var emailHtmlBody = $"You received a reply:<br/><br/>'{WebUtility.HtmlEncode(markdownText)}'";
                    emailHtmlBody += $"<br/><br/>You can view the full conversation and reply <a href=\"{issueUrl}\">here</a>.";

                    await _mailService.SendEmailAsync(ownerEmail, emailSubject, emailHtmlBody);
                }
                else
                {
                    // Notify the support mailbox
                    var emailSubject = $"New user message on '{request.Title}' [#{request.RequestNumber}]";
                    // The replying user's email is looked up by id and encoded before being placed
                    // in the HTML body.
                    var emailHtmlBody = $"User {WebUtility.HtmlEncode(await _userManager.GetEmailAsync(await _userManager.FindByIdAsync(userId)))} replied:<br/><br/>'{WebUtility.HtmlEncode(markdownText)}'";
                    emailHtmlBody += $"<br/><br/>You can view the full conversation and reply <a href=\"{issueUrl}\">here</a>.";

                    await _mailService.SendEmailAsync("support@helpdesk.example", emailSubject, emailHtmlBody);
                }
            }
            catch (Exception)
            {
                // A failed notification must not fail the interaction
            }
        }

        /// <summary>
        /// Edits an entry's text; only its author may edit, whatever their role, and notify
        /// defaults to false here, unlike AddInteractionAsync.
        /// </summary>
        public async Task UpdateInteractionAsync(Guid interactionId, string markdownText, ClaimsPrincipal user, bool notify = false)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var interaction = await _interactionRepository.GetByIdAsync(interactionId);
            if (interaction == null)
            {
                throw new UnauthorizedAccessException("Interaction not found");
            }

            // Ownership is an exact string comparison between the stored author id and the
            // caller's id.
            if (interaction.UserId != userId)
            {
                throw new UnauthorizedAccessException("Interaction not found or access denied");
            }

            interaction.MarkdownText = markdownText;
            // The edit is saved before the parent is looked up, so a parent that cannot be found
            // does not roll back the change.
            await _interactionRepository.UpdateAsync(interaction);
            
            var request = user.IsInRole(StaffRole)
                ? await _supportRequestRepository.GetAsync(interaction.SupportRequestId)
                : await _supportRequestRepository.GetByIdAndUserIdAsync(interaction.SupportRequestId, userId);

            // A null parent silently skips both the timestamp update and the notification.
            if (request != null)
            {
                request.UpdatedDateUtc = DateTime.UtcNow;
                await _supportRequestRepository.UpdateAsync(request);
            }

            if (notify && request != null)
            {
                // Uses the IsStaff flag stored on the entry, so the recipient follows the side
                // that originally wrote it rather than the caller's current role.
                await NotifyInteractionAsync(request, interaction.IsStaff, userId, markdownText);
            }
        }

        /// <summary>
        /// Removes an entry with the same author-only rule as editing, then stamps the parent
        /// request.
        /// </summary>
        public async Task DeleteInteractionAsync(Guid interactionId, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var interaction = await _interactionRepository.GetByIdAsync(interactionId);
            if (interaction == null)
            {
                throw new UnauthorizedAccessException("Interaction not found");
            }

            if (interaction.UserId != userId)
            {
                throw new UnauthorizedAccessException("Interaction not found or access denied");
            }

            // The entry loaded above stays in memory after deletion and still supplies
            // SupportRequestId for the parent lookup below.
            await _interactionRepository.DeleteAsync(interactionId);

            var request = user.IsInRole(StaffRole)
                ? await _supportRequestRepository.GetAsync(interaction.SupportRequestId)
                : await _supportRequestRepository.GetByIdAndUserIdAsync(interaction.SupportRequestId, userId);

            if (request != null)
            {
                request.UpdatedDateUtc = DateTime.UtcNow;
                await _supportRequestRepository.UpdateAsync(request);
            }
        }

        /// <summary>
        /// Runs the same role-based access check as GetByIdAsync, then returns every entry stored
        /// for that request id.
        /// </summary>
        public async Task<IEnumerable<SupportRequestInteraction>> GetInteractionsAsync(Guid requestId, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            if (user.IsInRole(StaffRole))
            {
                var request = await _supportRequestRepository.GetAsync(requestId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found");
                }
            }
            else
            {
                var request = await _supportRequestRepository.GetByIdAndUserIdAsync(requestId, userId);
                if (request == null)
                {
                    throw new UnauthorizedAccessException("Support request not found or access denied");
                }
            }

            return await _interactionRepository.GetByRequestIdAsync(requestId);
        }

        /// <summary>
        /// Stores raw image bytes and the content type exactly as given against an entry; staff may
        /// attach to any entry, other callers only to entries they wrote, and the parent request's
        /// timestamp is left unchanged.
        /// </summary>
        public async Task<Guid> SaveImageAsync(Guid interactionId, byte[] imageData, string contentType, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var isStaff = user.IsInRole(StaffRole);
            var interaction = await _interactionRepository.GetByIdAsync(interactionId);
            if (interaction == null)
            {
                throw new UnauthorizedAccessException("Interaction not found");
            }

            if (!isStaff && interaction.UserId != userId)
            {
                throw new UnauthorizedAccessException("Interaction not found or access denied");
            }

            var image = new SupportRequestImage
            {
                Id = Guid.NewGuid(),
                InteractionId = interactionId,
                ImageData = imageData,
                ContentType = contentType,
                CreatedDateUtc = DateTime.UtcNow
            };

            // The returned id is whatever the image repository reports from the insert.
            return await _imageRepository.InsertAsync(image);
        }

        /// <summary>
        /// Fetches an image; for non-staff, access is checked through the chain image to entry to
        /// request.
        /// </summary>
        public async Task<SupportRequestImage?> GetImageAsync(Guid imageId, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User not authenticated");
            }

            var isStaff = user.IsInRole(StaffRole);
            var image = await _imageRepository.GetByIdAsync(imageId);
            // A missing image returns null before any role or ownership check, so every caller
            // gets null rather than an exception in that case.
            if (image == null)
            {
                return null;
            }

            if (isStaff)
            {
                return image;
            }

            // Non-staff access depends on owning the request, not on writing the entry, so a
            // request owner can also load images attached to staff replies.
            var interaction = await _interactionRepository.GetByIdAsync(image.InteractionId);
            if (interaction == null)
            {
                throw new UnauthorizedAccessException("Image not found");
            }

            // Reuses the owner-scoped request lookup; a request belonging to someone else yields
            // null and therefore access denied.
            var request = await _supportRequestRepository.GetByIdAndUserIdAsync(interaction.SupportRequestId, userId);
            if (request == null)
            {
                throw new UnauthorizedAccessException("Access denied");
            }

            return image;
        }
    }
}
