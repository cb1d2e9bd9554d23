namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Service for managing hub API keys. Under v10 architecture, this is the ONLY key type for ALL entities — hub, standalone agent, and future entities.
/// </summary>
public interface IHubApiKeyService
{
    /// <summary>
    /// Creates a new hub key in the format "hub_&lt;44 chars&gt;".
    /// </summary>
    /// <param name="orgName">Organization name scoping.</param>
    /// <param name="clientId">Machine identifier for the entity (hub or standalone agent).</param>
    /// <param name="hubName">Display name for the entity.</param>
    /// <param name="approvedBy">Admin email who approved.</param>
    /// <param name="previousKeyId">Optional: revoke this key as part of atomic rotation.</param>
    /// <returns>Tuple of (raw key string, hub API key entity).</returns>
    /// <exception cref="InvalidOperationException">Thrown if organization not found.</exception>
    Task<(string rawKey, Entities.HubApiKey apiKey)> CreateKeyAsync(
        string orgName,
        string clientId,
        string hubName,
        string approvedBy,
        Guid? previousKeyId = null);

    /// <summary>
    /// Validates a hub key. Called on EVERY hub request.
    /// </summary>
    /// <param name="rawKey">Raw key string, e.g., "hub_abc...".</param>
    /// <returns>HubApiKey entity if valid and not revoked; null if invalid or revoked.</returns>
    Task<Entities.HubApiKey?> ValidateKeyAsync(string rawKey);

    /// <summary>
    /// Rotates a hub key. Validates existing key, verifies agent membership, creates new key, and revokes old key.
    /// </summary>
    /// <param name="rawKey">Raw key string (current hub key).</param>
    /// <returns>Tuple of (new raw key string, new hub API key entity), or null if validation fails.</returns>
    /// <exception cref="InvalidOperationException">Thrown if no agents found in hub context.</exception>
    Task<(string rawKey, Entities.HubApiKey apiKey)?> RotateKeyAsync(string rawKey);

    /// <summary>
    /// Gets all hub keys that are currently active (not revoked, not expired) for an organization.
    /// </summary>
    /// <param name="orgName">Organization name.</param>
    /// <returns>Collection of active hub API keys.</returns>
    Task<IEnumerable<Entities.HubApiKey>> GetActiveKeysAsync(string orgName);

    /// <summary>
    /// Revokes all active hub keys for the specified client and organization.
    /// </summary>
    /// <param name="orgName">Organization name.</param>
    /// <param name="clientId">Hub client ID.</param>
    Task RevokeHubAsync(string orgName, string clientId);
}
