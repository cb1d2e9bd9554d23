/*
 * Serves paged announcements and unread counts for the signed-in user, recording reads in the
 * database of the user's current organization. Both public methods resolve the user id first,
 * throwing UnauthorizedAccessException when there is none. They then query the announcements
 * repository and only look up the organization when at least one announcement exists. Reading a
 * page marks every announcement on it as read. The unread count subtracts the stored reads for all
 * announcement ids from their total.
 */
using Microsoft.AspNetCore.Identity;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using System.Security.Claims;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class AnnouncementsService : IAnnouncementsService
    {
        private readonly IAnnouncementsRepository _announcementsRepository;
        private readonly IAnnouncementReadsRepository _announcementReadsRepository;
        private readonly IOrganizationsRepository _organizationsRepository;
        private readonly UserManager<IdentityUser> _userManager;

        public AnnouncementsService(
            IAnnouncementsRepository announcementsRepository,
            IAnnouncementReadsRepository announcementReadsRepository,
            IOrganizationsRepository organizationsRepository,
            UserManager<IdentityUser> userManager)
        {
            _announcementsRepository = announcementsRepository;
            _announcementReadsRepository = announcementReadsRepository;
            _organizationsRepository = organizationsRepository;
            _userManager = userManager;
        }

        public async Task<AnnouncementPage> GetPageAsync(ClaimsPrincipal user, int pageNumber, int pageSize)
        {
            var userId = GetUserId(user);
            // The page arguments are checked after the user id, so an unauthenticated caller gets
            // UnauthorizedAccessException even when the arguments are out of range.
            if (pageNumber < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageNumber));
            }

            if (pageSize < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(pageSize));
            }

            var totalCount = await _announcementsRepository.CountAsync();
            // The offset skips earlier pages: pageNumber 3 with pageSize 10 skips 20 rows and
            // takes 10. totalCount is queried separately and counts all announcements, not just
            // this page.
            var announcements = (await _announcementsRepository.GetPageAsync((pageNumber - 1) * pageSize, pageSize)).ToList();
            // An empty page returns before the organization lookup, so a page past the end neither
            // records reads nor fails on a missing organization.
            if (announcements.Count == 0)
            {
                return new AnnouncementPage
                {
                    Items = announcements,
                    TotalCount = totalCount
                };
            }

            var organization = await GetCurrentOrganizationAsync(userId);
            // Fetching a page has a side effect: every announcement returned is recorded as read
            // for this user in the organization's database.
            await _announcementReadsRepository.MarkReadAsync(
                organization.SqlConnectionInfo,
                userId,
                announcements.Select(announcement => announcement.Id));

            return new AnnouncementPage
            {
                Items = announcements,
                TotalCount = totalCount
            };
        }

        public async Task<int> GetUnreadCountAsync(ClaimsPrincipal user)
        {
            var userId = GetUserId(user);
            var announcementIds = (await _announcementsRepository.GetIdsAsync()).ToArray();
            if (announcementIds.Length == 0)
            {
                return 0;
            }

            var organization = await GetCurrentOrganizationAsync(userId);
            var readCount = await _announcementReadsRepository.CountReadAsync(organization.SqlConnectionInfo, userId, announcementIds);
            // Unread count is total ids minus recorded reads: with 12 announcements of which 5 are
            // read, this returns 7.
            return announcementIds.Length - readCount;
        }

        private string GetUserId(ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            if (string.IsNullOrWhiteSpace(userId))
            {
                throw new UnauthorizedAccessException("User is not authenticated.");
            }

            return userId;
        }

        private async Task<Alnorel.CyraVan.Core.Compliance.Organization> GetCurrentOrganizationAsync(string userId)
        {
            var organizationId = await _organizationsRepository.GetCurrentOrganizationByUserAsync(userId);
            var organization = await _organizationsRepository.GetAsync(organizationId);
            // A null organization becomes InvalidOperationException, so both public methods fail
            // rather than touch reads without a database.
            return organization ?? throw new InvalidOperationException("The current organization could not be found.");
        }
    }
}
