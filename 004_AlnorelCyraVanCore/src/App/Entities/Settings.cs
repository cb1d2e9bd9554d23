/*
 * Per-user preferences; a new instance defaults to the "dark" theme and the Windows zone id "W.
 * Europe Standard Time".
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class Settings : Entity<Guid>
{
    public const string THEME_DARK = "dark";
    public const string THEME_LIGHT = "light";

    public string UserId { get; set; }
    public string Theme { get; set; } = THEME_DARK;
    public string TimeZone { get; set; } = "W. Europe Standard Time";
}
