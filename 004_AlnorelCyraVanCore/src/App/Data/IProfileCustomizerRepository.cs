/*
 * Saves and reads the organization logo bytes per theme (dark or not), and gets or sets a global
 * boolean flag.
 */
namespace Alnorel.CyraVan.Core.App.Data;

public interface IProfileCustomizerRepository
{
    Task<bool> SaveOrganizationLogo(byte[] logoBytes, bool isDarkTheme);
    Task<byte[]> GetOrganizationLogo(bool isDarkTheme);
    Task<bool> GetGlobalAcknowledgeSysAdmin();
    Task<bool> SetGlobalAcknowledgeSysAdmin(bool value);
}
