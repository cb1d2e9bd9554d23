/*
 * Links ASP.NET Identity users to organizations by combining local repositories with a remote
 * manager API reached over HTTP. Principals are turned into user ids or names through UserManager
 * and passed on to the organization, user and settings repositories. Changes to remote membership,
 * keys or organizations go through a new HttpClient built for each call by CreateManagerApiClient,
 * which reads its address, timeout and Basic credentials from configuration. Joining by invitation
 * checks the token and its email, registers the user remotely, then records the membership locally
 * and deletes the token. Creating an organization is limited per day, done remotely first, and
 * then may grant configured owner accounts and send a notification mail.
 */
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.ManagerAPI.DTO;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text;
using System.Threading.Tasks;
using System.Web;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class UsersService : IUsersService
    {
        private readonly UserManager<IdentityUser> _userManager;
        private readonly IOrganizationsRepository _organizationsRepository;
        private readonly IUsersRepository _usersRepository;
        private readonly ISettingsRepository _settingsRepository;
        private readonly IMailService _mailService;
        private readonly IConfiguration _configuration;
        private readonly ILogger<UsersService> _logger;
        private readonly IHttpClientFactory _httpClientFactory;
        /// <summary>
        /// Default daily limit, used when configuration has no "MaxOrganizationCreatedInDayByUser"
        /// value.
        /// </summary>
        private const int _maxOrganizationCreatedInDayByUser = 4;
        /// <summary>
        /// Configuration section whose child keys are user names and whose values are per-user
        /// daily limits, checked before the global limit.
        /// </summary>
        private const string _maxOrganizationCreatedInDayOverridesSection = "MaxOrganizationCreatedInDayOverrides";

        /// <summary>
        /// Global daily limit. A missing or empty configuration value reads as null and falls back
        /// to the constant, so the result is 4 unless configuration overrides it.
        /// </summary>
        public int MaxOrganizationCreatedInDayByUser
        {
            get => _configuration.GetValue<int?>("MaxOrganizationCreatedInDayByUser") ?? _maxOrganizationCreatedInDayByUser;
        }

        /// <summary>
        /// Resolves the daily creation limit for one principal. A per-user override wins over the
        /// global limit, and a principal without a user name always gets the global value.
        /// </summary>
        public int GetMaxOrganizationCreatedInDay(ClaimsPrincipal userPrincipal)
        {
            var username = _userManager.GetUserName(userPrincipal);
            if (string.IsNullOrWhiteSpace(username))
            {
                return MaxOrganizationCreatedInDayByUser;
            }

            // A missing section yields no children, so the loop is skipped and the global limit is
            // returned.
            var overridesSection = _configuration.GetSection(_maxOrganizationCreatedInDayOverridesSection);
            foreach (var overrideSection in overridesSection.GetChildren())
            {
                // The key is matched without regard to case, and the value must parse as an int.
                // For example, a child keyed with the user's name and value "10" returns 10. A
                // value of "ten" fails to parse, so the loop goes on and, if nothing else matches,
                // the global limit is returned.
                if (string.Equals(overrideSection.Key, username, StringComparison.OrdinalIgnoreCase) &&
                    int.TryParse(overrideSection.Value, out var overrideMax))
                {
                    return overrideMax;
                }
            }

            return MaxOrganizationCreatedInDayByUser;
        }

        public UsersService(UserManager<IdentityUser> userManager, 
            IOrganizationsRepository organizationsRepository, 
            IUsersRepository usersRepository,
            IMailService mailService,
            IConfiguration configuration,
            ILogger<UsersService> logger,
            IHttpClientFactory httpClientFactory,
            ISettingsRepository settingsRepository)
        {            
            _userManager = userManager;
            _organizationsRepository = organizationsRepository;
            _usersRepository = usersRepository;
            _mailService = mailService;
            _configuration = configuration;
            _logger = logger;
            _httpClientFactory = httpClientFactory;
            _settingsRepository = settingsRepository;
        }

        /// <summary>
        /// Builds a client for the manager API on each call, and every caller disposes it with
        /// "using". It throws ArgumentException when "ResourceManagerAPI" is blank, so callers fail
        /// before any request is sent.
        /// </summary>
        private HttpClient CreateManagerApiClient()
        {
            var apiBaseUrl = _configuration["ResourceManagerAPI"];
            if (string.IsNullOrWhiteSpace(apiBaseUrl))
            {
                throw new ArgumentException("Missing value for ResourceManagerAPI in appsettings.");
            }

            var client = _httpClientFactory.CreateClient();
            client.BaseAddress = new Uri(apiBaseUrl);
            // The timeout comes from "ManagerApi:TimeoutSeconds" and defaults to 300 seconds when
            // that value is not set.
            client.Timeout = TimeSpan.FromSeconds(_configuration.GetValue<int?>("ManagerApi:TimeoutSeconds") ?? 300);
            var username = _configuration["ManagerApiAuth:Username"];
            var password = _configuration["ManagerApiAuth:Password"];

            // check if running in container
            var dotnet_docker = Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER");
            // When the runtime reports that it runs in a container, the password is read from the
            // "managerapi_password" key instead, and any value from "ManagerApiAuth:Password" is
            // replaced.
            if ((dotnet_docker != null) && (dotnet_docker.Equals("true")))
            {
                password = _configuration["managerapi_password"];
            }

            // The Authorization header is only set when both user name and password are non-blank,
            // so with either one missing the requests go out without credentials.
            if (!string.IsNullOrWhiteSpace(username) && !string.IsNullOrWhiteSpace(password))
            {
                // UTF-8 keeps non-ASCII characters in the user name or password intact.
                var credentials = Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}"));
                client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", credentials);
            }
            return client;
        }

        /// <summary>
        /// Returns the user's email address, or the given id itself when GetEmailAsync yields null.
        /// </summary>
        public async Task<string> GetUserDescriptionAsync(string userId)
        {
            return (await _userManager.GetEmailAsync(await _userManager.FindByIdAsync(userId))) ?? userId;
        }

        public Task<string> GetUserIdAsync(ClaimsPrincipal user)
        {
            return Task.FromResult(_userManager.GetUserId(user));
        }

        /// <summary>
        /// The principal overload resolves the Identity user id and then delegates to the string
        /// overload. The same pattern is used by the other principal-based overloads below.
        /// </summary>
        public Task<bool> IsOrganizationOwner(int organizationId, ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            return IsOrganizationOwner(organizationId, userId);
        }

        public Task<bool> IsOrganizationOwner(int organizationId, string userId)
        {
            return _organizationsRepository.IsOrganizationOwner(organizationId, userId);
        }

        public Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            return GetOrganizationsByUserAsync(userId);
        }

        public Task<IEnumerable<Organization>> GetOrganizationsByUserAsync(string userId)
        {
            return _organizationsRepository.GetOrganizationsByUserAsync(userId);
        }

        public Task<Organization> GetOrganizationAsync(int organizationId)
        {
            return _organizationsRepository.GetAsync(organizationId);
        }

        public Task<IEnumerable<Organization>> GetOrganizationsAsync()
        {
            return _organizationsRepository.GetAllAsync();
        }

        public Task<int> GetCurrentOrganizationAsync(string userId)
        {
            return _organizationsRepository.GetCurrentOrganizationByUserAsync(userId);
        }

        public Task<int> GetCurrentOrganizationAsync(ClaimsPrincipal user)
        {
            var userId = _userManager.GetUserId(user);
            return _organizationsRepository.GetCurrentOrganizationByUserAsync(userId);
        }

        public Task SetCurrentOrganizationAsync(ClaimsPrincipal user, int organizationId)
        {
            var userId = _userManager.GetUserId(user);
            return _organizationsRepository.SetCurrentOrganizationByUserAsync(userId, organizationId);
        }

        public Task SetOrganizationDisplayNameAsync(int organizationId, string displayName)
        {
            return _organizationsRepository.SetDisplayNameAsync(organizationId, displayName);
        }

        /// <summary>
        /// Creates the local User row for a newly registered Identity user, storing its Identity id
        /// and email. Its current organization is set to the given default, which is 1 when no
        /// value is passed.
        /// </summary>
        public async Task CreateUserAsync(IdentityUser user, int defaultOrganization = 1)
        {
            var userId = await _userManager.GetUserIdAsync(user);
            var username = await _userManager.GetEmailAsync(user);

            var newUser = new User()
            {
                AspnetUserId = userId,
                Email = username,
                CurrentOrganization = defaultOrganization
            };

            await _usersRepository.InsertAsync(newUser);
        }

        /// <summary>
        /// Accepts an invitation token. The token must exist and must have been issued for the
        /// caller's user name, compared without regard to case. A user who is already a member gets
        /// the organization id back without any change, and the token is kept. Otherwise the user
        /// is added remotely and then locally, the joined organization becomes the current one, and
        /// the token is deleted.
        /// </summary>
        public async Task<int> JoinToOrganizationAsync(ClaimsPrincipal userPrincipal, Guid organizationToken)
        {           
            var organization = await _organizationsRepository.GetOrganizationByTokenAsync(organizationToken);
            if (organization == null)
            {
                throw new ApplicationException("Invitation code invalid.");
            }

            var userId = _userManager.GetUserId(userPrincipal);
            var userName = _userManager.GetUserName(userPrincipal);
            var userOrganizations = await this.GetOrganizationsByUserAsync(userPrincipal);
            var tokenEmail = await _organizationsRepository.GetTokenEmailAsync(organizationToken);

            // A token whose stored email differs from the user name is rejected even though the
            // token itself is valid.
            if (!string.Equals(userName, tokenEmail, StringComparison.OrdinalIgnoreCase))
            {
                throw new ApplicationException("Invitation code was sent to a different email");
            }

            if (userOrganizations.Any(o => o.Id == organization.Id))
            {
                _logger.LogWarning("The user {userId} is already a member of organization {organization}.", userId, organization.DisplayName);
                return organization.Id;
            }

            // The remote call runs first and throws on a non-success status. If it fails, nothing
            // is written locally and the token stays usable for another attempt.
            await AddUserToOrganizationAsync(organization.Id, userName);
            await _organizationsRepository.AddUserToOrganizationAsync(
                userId: userId,
                organizationId: organization.Id,
                setCurrent: true,
                isOwner: false);

            // The token is deleted only after both memberships have been recorded, so each token
            // leads to at most one completed join.
            await _organizationsRepository.DeleteTokenAsync(organizationToken);
            return organization.Id;
        }

        /// <summary>
        /// Posts the organization id and user name to the manager API. A non-success response
        /// throws HttpRequestException.
        /// </summary>
        private async Task AddUserToOrganizationAsync(int organizationId, string username)
        {
            using var client = CreateManagerApiClient();
            var request = new AddOrganizationUserRequestDto
            {
                OrganizationId = organizationId,
                UserName = username
            };
            var response = await client.PostAsJsonAsync("/api/organizations/users", request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Asks the manager API to drop the given user from the organization and throws on a
        /// non-success status.
        /// </summary>
        private async Task RemoveUserFromOrganizationAsync(int userId, int organizationId)
        {
            using var client = CreateManagerApiClient();
            var request = new RemoveOrganizationUserRequestDto
            {
                OrganizationId = organizationId,
                UserId = userId
            };
            var response = await client.PostAsJsonAsync("/api/organizations/users/delete", request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Sends the new key for the named organization to the manager API with PUT and throws on a
        /// non-success status.
        /// </summary>
        public async Task UpdateOrganizationKey(string organizationName, string organizationKey)
        {
            using var client = CreateManagerApiClient();
            var request = new UpdateOrganizationKeyRequestDto
            {
                OrganizationName = organizationName,
                OrganizationKey = organizationKey
            };
            var response = await client.PutAsJsonAsync("/api/organizations/key", request);
            response.EnsureSuccessStatusCode();
        }

        /// <summary>
        /// Adds the email to the organization through the manager API's "forceuser" endpoint. It
        /// reuses the same request type as a normal add and, unlike JoinToOrganizationAsync, needs
        /// no token and writes nothing locally.
        /// </summary>
        public async Task ForceUserInOrganizationAsync(int organizationId, string email)
        {
            using var client = CreateManagerApiClient();
            var request = new AddOrganizationUserRequestDto
            {
                OrganizationId = organizationId,
                UserName = email
            };
            var response = await client.PostAsJsonAsync("/api/organizations/forceuser", request);
            response.EnsureSuccessStatusCode();
        }

        public async Task IncrementOrganizationAccessCounterAsync(ClaimsPrincipal userPrincipal)
        {
            var userId = _userManager.GetUserId(userPrincipal);
            await _organizationsRepository.IncrementOrganizationAccessCounterAsync(userId);
        }

        /// <summary>
        /// Compares today's count of organizations created by this user against that user's limit.
        /// </summary>
        public async Task<bool> CanCreateOrganizationAsync(ClaimsPrincipal userPrincipal)
        {
            var userId = _userManager.GetUserId(userPrincipal);
            var maxOrganizationCreated = GetMaxOrganizationCreatedInDay(userPrincipal);
            var orgsCreated = await _organizationsRepository.CountOrganizationsCreatedTodayAsync(userId);

            // The comparison is strict. With a limit of 4, a count of 3 allows one more and a
            // count of 4 blocks creation.
            return orgsCreated < maxOrganizationCreated;
        }

        /// <summary>
        /// Creates the organization through the manager API and returns the id the API assigns. The
        /// database name is taken from organizationName through Organization.SanitizeName, while
        /// the name sent as OrganizationName is displayName. Granting owners and sending the
        /// notification happen afterwards, and failures in either are only logged, so they never
        /// undo or fail a creation that already succeeded.
        /// </summary>
        public async Task<int> CreateOrganization(ClaimsPrincipal userPrincipal, string organizationName, string organizationKey, string displayName, InfluxRegionEnum region)
        {
            var ownerId = _userManager.GetUserId(userPrincipal);
            var aspnetUserName = _userManager.GetUserName(userPrincipal);
            var databaseName = Organization.SanitizeName(organizationName);
            using var client = CreateManagerApiClient();
            var request = new CreateOrganizationRequestDto
            {
                OrganizationName = displayName,
                OrganizationKey = organizationKey,
                DatabaseName = databaseName,
                UserName = aspnetUserName,
                InfluxRegion = region
            };
            // Any non-success status throws here, before any local grants or mail, so a failed
            // creation leaves nothing behind locally.
            var response = await client.PostAsJsonAsync("/api/organizations", request);
            response.EnsureSuccessStatusCode();

            var createdOrganization = await response.Content.ReadFromJsonAsync<CreateOrganizationResponseDto>();

            var organization = new Organization
            { 
                Id = createdOrganization.OrganizationId,
                Name = databaseName,                
                DisplayName = displayName,
                ValidTo = System.Data.SqlTypes.SqlDateTime.MaxValue.Value,
                GrafanaApiKey = createdOrganization.GrafanaApiKey,
                InfluxDBConnectionKey = createdOrganization.InfluxDbEndpoint,
                SqlDBConnectionKey = createdOrganization.SQLConnectionString
            };

            try
            {
                // "OwnerUsers" lists user names separated by ';' or ','. Each name that exists as
                // a local Identity user is added as an owner without becoming the current
                // organization. Names that are not found are skipped.
                var ownerUsers = _configuration["OwnerUsers"];
                if (ownerUsers != null)
                {
                    foreach (var ownerUser in ownerUsers.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        var localAspnetUser = await _userManager.FindByNameAsync(ownerUser);
                        if (localAspnetUser != null)
                        {
                            await _organizationsRepository.AddUserToOrganizationAsync(localAspnetUser.Id, createdOrganization.OrganizationId, isOwner: true, setCurrent: false);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error on add admin users to CreateOrganization method");
            }

            // Builds the set of user names whose creations send no notification. Entries are
            // trimmed and compared without regard to case, and a missing setting gives an empty
            // set, so every creation is then announced.
            var notificationIgnoredUsers = _configuration["MailSender:OrganizationNotificationIgnore"]
                ?.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim())
                .ToHashSet(StringComparer.OrdinalIgnoreCase)
                ?? new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (!notificationIgnoredUsers.Contains(aspnetUserName))
            {
                try
                {
                    await _mailService.SendEmailAsync("notifications@mail.example", "New Organization Created!",
                        $"User {aspnetUserName} created organization {organizationName} (key {organizationKey} )");
                }
                catch (Exception e)
                {
                    // Only the message is logged. The organization id is still returned.
                    _logger.LogError(e.Message);
                }
            }
            
            return createdOrganization.OrganizationId;
        }

        
        /// <summary>
        /// Creates a random token for the organization and stores it. The email that the join check
        /// compares against is set separately by UpdateJoinOrganizationTokenEmail.
        /// </summary>
        public async Task<Guid> GenerateJoinOrganizationToken(ClaimsPrincipal user, int organizationId)
        {
            var token = Guid.NewGuid();

            await _organizationsRepository.InsertOrganizationTokenAsync(organizationId, token);

            return token;
        }

        public async Task UpdateJoinOrganizationTokenEmail(Guid token, string inviteEmail)
        {
            await _organizationsRepository.UpdateJoinOrganizationTokenEmail(token, inviteEmail);
        }

        /// <summary>
        /// The repository returns the token for the organization and email, and the invitation mail
        /// is then sent again with it.
        /// </summary>
        public async Task ResetTokenAsync(int organizationId, string email)
        {
            var token = await _organizationsRepository.ResetTokenAsync(organizationId, email);

            await InviteUserToJoinAsync(email, token.ToString(), organizationId);
        }

        /// <summary>
        /// Sends the invitation mail. The text depends on whether the email already belongs to an
        /// Identity user: known users get a direct join link, and unknown addresses get a link to
        /// register. Both versions show the code itself.
        /// </summary>
        public async Task InviteUserToJoinAsync(string userEmail, string invitationToken, int organizationId)
        {
            var identityUser = await _userManager.FindByEmailAsync(userEmail);

            // "PublicBaseUrl" takes priority over "BaseUrl". A trailing slash is added when
            // missing, so that "JoinOrganization" is appended as a path segment and not glued onto
            // the last segment.
            var baseUrl = _configuration["PublicBaseUrl"] ?? _configuration["BaseUrl"];
            if (!baseUrl.EndsWith("/")) baseUrl += "/";

            var organization = await _organizationsRepository.GetAsync(organizationId);
            var subject = "[CyraVan] Join '" + organization.DisplayName + "'";
            // The display name is HTML-encoded in the body because it is user-supplied text placed
            // inside markup. The subject line carries it as plain text.
            var body = new StringBuilder(@"
<p>
    Hi, you are invited to join '<strong>" + HttpUtility.HtmlEncode(organization.DisplayName) + @"</strong>' in CyraVan application.
</p>
<p></p>");

            // In the link, the token is URL-encoded in the href and shown unencoded as the visible
            // text.
            if (identityUser != null)
            {
                body.AppendLine(
$@"
<p>
    Use this link (<a href=""{baseUrl}JoinOrganization?token={HttpUtility.UrlEncode(invitationToken)}"">{baseUrl}JoinOrganization?token={invitationToken}</a>)
    to join the organization, or log in to CyraVan and use this code:
</p>");
            }
            else
            {
                body.AppendLine(
$@"
<p>
    Register to CyraVan (<a href=""{baseUrl}"">{baseUrl}</a>)
    and at the first login use this code to join the organization:
</p>");
            }

            body.AppendLine($"<p>&nbsp;&nbsp;&nbsp;&nbsp;Invitation code: <strong>{invitationToken}</strong></p>");

            await _mailService.SendEmailAsync(userEmail, subject, body.ToString());
        }

        public Task<Organization> GetOrganizationByNameAsync(string organizationName)
        {
            return _organizationsRepository.GetAsync(organizationName);
        }

        /// <summary>
        /// Deletes the organization through the manager API only. It returns false on any failure,
        /// including a missing API address, since CreateManagerApiClient throws inside the try
        /// block. The exception is logged only by its message.
        /// </summary>
        public async Task<bool> DeleteOrganizationAsync(int organizationId)
        {
            // Call Manager API to delete the organization
            try
            {
                using var client = CreateManagerApiClient();
                var request = new DeleteOrganizationRequestDto
                {
                    OrganizationId = organizationId
                };
                var response = await client.PostAsJsonAsync("/api/utilities/organizations/delete", request);
                response.EnsureSuccessStatusCode();
            }
            catch (Exception e)
            {
                _logger.LogError(e.Message);
                return false;
            }

            return true;
        }

        public Task<IEnumerable<User>> GetAllMembersAsync(int _ownerCurrentOrganization)
        {
            return _usersRepository.GetAllAsync(_ownerCurrentOrganization);
        }

        public async Task<IEnumerable<string>> GetPendingMembersAsync(int _ownerCurrentOrganization) 
        {
            return await _organizationsRepository.GetPendingInvitationEmails(_ownerCurrentOrganization);
        }

        public Task MakeOwnerOrUserAsync(int userId, int organizationId, bool value)
        {
            return _usersRepository.MakeOwnerOrUserAsync(userId, organizationId, value);
        }

        public Task<int> GetOwnersCount(int organizationId)
        {
            return _usersRepository.GetOwnersCount(organizationId);
        }

        public Task<int> GetAccessCountAsync(ClaimsPrincipal user, int organizationId)
        {
            var userId = _userManager.GetUserId(user);
            return _organizationsRepository.GetAccessCountAsync(organizationId, userId);
        }
        public Task<BillingDetails> GetBillingDetailsAsync(int Id)
        {
            return _organizationsRepository.GetBillingDetailsAsyncId(Id);
        }

        /// <summary>
        /// Builds a country list for drop-down use from all specific cultures. Each one gives its
        /// three-letter ISO region code as the value and its English region name as the text.
        /// </summary>
        public List<DDLStructure> GetCountries()
        {
            List<DDLStructure> returnList = new List<DDLStructure>();

            foreach (var culture in CultureInfo.GetCultures(CultureTypes.SpecificCultures).Where(culture => !culture.IsNeutralCulture))
            {
                try
                {
                    // RegionInfo can throw for some culture names. Those cultures are skipped, so
                    // the list holds only the regions that could be built.
                    RegionInfo r = new RegionInfo(culture.Name);
                    returnList.Add(new DDLStructure() { Value = r.ThreeLetterISORegionName, Text = r.EnglishName });
                }
                catch (Exception)
                {
                }
            }

            // Several cultures share one region. Distinct removes repeats according to the
            // equality DDLStructure defines, and the result is sorted by English name.
            return returnList.Distinct().OrderBy(x => x.Text).ToList();
        }

        public async Task UpdateBillingDetailsAsync(BillingDetails billingDetails)
        {
            await _organizationsRepository.UpdateBillingDetailsAsync(billingDetails);
        }

        public async Task InsertBillingDetailsAsync(BillingDetails billingDetails)
        {
            await _organizationsRepository.InsertBillingDetailsAsync(billingDetails);
        }

        public Task<bool> BillingDetailsPresentAsync(int id)
        {
            return _organizationsRepository.BillingDetailsPresent(id);
        }

        /// <summary>
        /// Removes the member locally first and then from the manager API. Any failure is logged
        /// and swallowed, so the caller gets no signal. If the remote step fails, the local row is
        /// already gone.
        /// </summary>
        public async Task DeleteMemberAsync(int id, int organizationId)
        {
            try
            {
                await _usersRepository.DeleteAsync(id, organizationId);
                await RemoveUserFromOrganizationAsync(id, organizationId);
            }
            catch (Exception e)
            {
                _logger.LogError(e, $"Error on DeleteMemberAsync method (user {id}, organization {organizationId})");
            }
        }

        /// <summary>
        /// Removes all local data for an Identity user: the internal user id is looked up, then the
        /// settings are deleted, then the user. Returns false and logs the error on any failure.
        /// </summary>
        public async Task<bool> DeleteUserCompletelyAsync(string aspNetUserId)
        {
            try
            {
                var userId = await _usersRepository.GetUserIdAsync(aspNetUserId);
                // The Identity id must parse as a Guid. If it does not, the FormatException is
                // raised before any delete, so nothing is removed and the method returns false.
                await _settingsRepository.DeleteAsync(new Guid(aspNetUserId));
                await _usersRepository.DeleteUserCompletelyAsync(userId);

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Error on DeleteUserCompletelyAsync method (user {aspNetUserId})");
                return false;
            }
        }
    }
}
