using Microsoft.AspNetCore.Identity;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using System.Security.Claims;

namespace Alnorel.CyraVan.Core.App.Services;


/// <summary>
/// Settings service.
/// </summary>
public class SettingsService : ISettingsService
{

    private readonly ISettingsRepository _settingsRepository;

    private readonly UserManager<IdentityUser> _userManager;

    /// <summary>
    /// Initializes a new instance of the <see cref="SettingsService"/> class.
    /// </summary>
    /// <param name="settingsRepository">Settings repository.</param>
    /// <param name="userManager">User manager.</param>
    public SettingsService(ISettingsRepository settingsRepository, UserManager<IdentityUser> userManager)
    {
        _settingsRepository = settingsRepository;
        _userManager = userManager;
    }

    /// <summary>
    /// Gets the settings for a specific user.
    /// </summary>
    /// <param name="user">User.</param>
    /// <returns>Task with settings.</returns>
    public Task<Settings> GetByUserAsync(ClaimsPrincipal user)
    {
        // A principal with no user id claim gives null, which the string overload turns into
        // ArgumentNullException.
        string userId = _userManager.GetUserId(user);
        return GetByUserAsync(userId);
    }

    /// <summary>
    /// Gets the settings for a specific user.
    /// </summary>
    /// <param name="userId">User id.</param>
    /// <returns>Task with settings.</returns>
    public Task<Settings> GetByUserAsync(string userId)
    {
        // Whitespace ids are rejected as well as null, so the repository always receives a
        // non-blank id.
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentNullException(nameof(userId), "UserId cannot be null or empty");
        }

        return _settingsRepository.GetByUserAsync(userId);
    }

    /// <summary>
    /// Updates the settings for a specific user.
    /// </summary>
    /// <param name="user">User with ClaimsPrincipal type.</param>
    /// <param name="settings">Settings.</param>
    /// <returns>Task.</returns>
    public Task UpdateAsync(ClaimsPrincipal user, Settings settings)
    {
        // The user id is taken from the principal and overwrites settings.UserId, so the id on the
        // incoming settings object is always ignored and a caller can only update their own row.
        string userId = _userManager.GetUserId(user);
        if (string.IsNullOrWhiteSpace(userId))
        {
            throw new ArgumentNullException(nameof(userId), "UserId cannot be null or empty");
        }

        settings.UserId = userId;

        return _settingsRepository.UpdateAsync(settings);
    }
}
