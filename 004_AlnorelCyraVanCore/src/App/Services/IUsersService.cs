/*
 * Declares the user and organization contract: organization membership and ownership, the user's
 * current organization, join tokens and invitations, member roles, billing details and full user
 * deletion. Many operations have overloads that take either a ClaimsPrincipal or a user id string.
 * A daily limit on creating organizations is exposed both as a fixed property and as a
 * per-principal method, next to CanCreateOrganizationAsync.
 */
using Microsoft.AspNetCore.Identity;
using Alnorel.ManagerAPI.DTO;
using Alnorel.CyraVan.API.DTO;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections.Generic;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
	{
	public interface IUsersService
		{
		/// <summary>
		/// A fixed per-user value, while GetMaxOrganizationCreatedInDay below returns a value for a
		/// given principal.
		/// </summary>
		public int MaxOrganizationCreatedInDayByUser { get; }

		public int GetMaxOrganizationCreatedInDay(ClaimsPrincipal userPrincipal);

		Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(ClaimsPrincipal user);
		Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(string userId);
		Task<IEnumerable<Organization>> GetOrganizationsAsync();
		Task<Organization> GetOrganizationAsync(int organizationId);
		Task<Organization> GetOrganizationByNameAsync(string organizationName);
		Task<bool> DeleteOrganizationAsync(int organizationId);
		Task<int> GetCurrentOrganizationAsync(string userId);
		Task<int> GetCurrentOrganizationAsync(ClaimsPrincipal user);
		Task SetCurrentOrganizationAsync(ClaimsPrincipal user, int organizationId);
		Task SetOrganizationDisplayNameAsync(int organizationId, string displayName);
		Task<bool> IsOrganizationOwner(int organizationId, ClaimsPrincipal user);
		Task<bool> IsOrganizationOwner(int organizationId, string userId);
		

		/// <summary>
		/// When no organization is given, the new user's default organization is 1.
		/// </summary>
		Task CreateUserAsync(IdentityUser user, int defaultOrganization = 1);
		Task<string> GetUserDescriptionAsync(string userId);
		Task<string> GetUserIdAsync(ClaimsPrincipal user);

		Task DeleteMemberAsync(int id, int organizationId);

		Task IncrementOrganizationAccessCounterAsync(ClaimsPrincipal userPrincipal);

		Task<bool> CanCreateOrganizationAsync(ClaimsPrincipal userPrincipal);

		/// <summary>
		/// Joins by a Guid token, the kind GenerateJoinOrganizationToken returns, and yields an
		/// int, matching the int organization ids used elsewhere.
		/// </summary>
		Task<int> JoinToOrganizationAsync(ClaimsPrincipal user, Guid organizationToken);
		/// <summary>
		/// Besides the name, this takes a key, a display name and an InfluxRegionEnum region, and
		/// returns an int.
		/// </summary>
		Task<int> CreateOrganization(ClaimsPrincipal user, string organizationName, string organizationKey, string displayName, InfluxRegionEnum region);
		Task<Guid> GenerateJoinOrganizationToken(ClaimsPrincipal user, int organizationId);
		/// <summary>
		/// Attaches an invite email to a token that already exists.
		/// </summary>
		Task UpdateJoinOrganizationTokenEmail(Guid token, string inviteEmail);
		Task ResetTokenAsync(int organizationId, string email);
		Task UpdateOrganizationKey(string organizationName, string organizationKey);
		Task ForceUserInOrganizationAsync(int organizationId, string email);
		Task InviteUserToJoinAsync(string userEmail, string invitationToken, int organizationId);
		Task<IEnumerable<Entities.User>> GetAllMembersAsync(int _ownerCurrentOrganization);
		Task<IEnumerable<string>> GetPendingMembersAsync(int _ownerCurrentOrganization);
		/// <summary>
		/// Takes an int user id and a bool value for the given organization.
		/// </summary>
		Task MakeOwnerOrUserAsync(int userId, int organizationId, bool value);

		Task<int> GetOwnersCount(int organizationId);
		Task<int> GetAccessCountAsync(ClaimsPrincipal user, int organizationId);

		Task<BillingDetails> GetBillingDetailsAsync(int Id);
		Task UpdateBillingDetailsAsync(BillingDetails Input);
		Task InsertBillingDetailsAsync(BillingDetails Input);
		Task<bool> BillingDetailsPresentAsync(int Id);
		/// <summary>
		/// The only synchronous member besides the two limit members; it returns a list of
		/// DDLStructure values.
		/// </summary>
		List<DDLStructure> GetCountries();
		Task<bool> DeleteUserCompletelyAsync(string aspNetUserId);
		}
	}
