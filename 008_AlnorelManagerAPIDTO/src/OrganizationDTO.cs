/*
 * Request and response shapes for managing organizations: creating and deleting them, adding and
 * removing users, and updating an organization key. The classes hold data only. Request strings
 * start empty, so a missing value reads as an empty string rather than null, while response
 * strings are nullable and unset until filled.
 */
namespace Alnorel.ManagerAPI.DTO
{
    public class AddOrganizationUserRequestDto
    {
        public int OrganizationId { get; set; }
        public string UserName { get; set; } = string.Empty;
    }

    /// <summary>
    /// Has no members, so it carries no data back to the caller.
    /// </summary>
    public class AddOrganizationUserResponseDto
    {
    }

    public class CreateOrganizationRequestDto
    {
        public string OrganizationName { get; set; } = string.Empty;
        public string OrganizationKey { get; set; } = string.Empty;
        public string DatabaseName { get; set; } = string.Empty;
        /// <summary>
        /// When the caller leaves the region out, it defaults to EU rather than to the enum's zero
        /// value.
        /// </summary>
        public InfluxRegionEnum InfluxRegion { get; set; } = InfluxRegionEnum.EU;
        public string UserName { get; set; } = string.Empty;
    }

    public class CreateOrganizationResponseDto
    {
        public string? DatabaseName { get; set; }
        public string? SQLConnectionString { get; set; }
        public int OrganizationId { get; set; }
        public string? GrafanaUrl { get; set; }
        public string? GrafanaApiKey { get; set; }
        public int GrafanaUserId { get; set; }
        public string? InfluxDbEndpoint { get; set; }
        public string? OrganizationName { get; set; }
        public string? OrganizationKey { get; set; }
    }

    public class DeleteOrganizationRequestDto
    {
        public int OrganizationId { get; set; }
    }

    public class RemoveOrganizationUserRequestDto
    {
        public int OrganizationId { get; set; }
        /// <summary>
        /// A user is removed by numeric id, whereas adding a user takes a user name.
        /// </summary>
        public int UserId { get; set; }
    }

    public class RemoveOrganizationUserResponseDto
    {
    }
    public class UpdateOrganizationKeyRequestDto
    {
        public string OrganizationName { get; set; } = string.Empty;
        public string OrganizationKey { get; set; } = string.Empty;
    }
    public class UpdateOrganizationKeyResponseDto
    {
        public string OrganizationName { get; set; } = string.Empty;
        public string OrganizationKey { get; set; } = string.Empty;
    }

    /// <summary>
    /// Numbering starts at 1, so zero, the default for an unset enum field, matches no named
    /// region.
    /// </summary>
    public enum InfluxRegionEnum
    {
        EU = 1,
        US = 2,
        CHN = 3

    }
}
