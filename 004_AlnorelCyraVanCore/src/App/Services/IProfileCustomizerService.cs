/*
 * Declares organization logo upload, URL lookup and reset, each for a theme string, plus reading
 * and writing the GlobalAcknowledgeSysAdmin boolean.
 */
using System.IO;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IProfileCustomizerService
    {
        Task<bool> UploadOrganizationLogo(Stream logoStream, string theme);

        Task<string> GetOrganizationLogoUrl(string theme);

        Task<bool> ResetOrganizationLogo(string theme);

        Task<bool> GetGlobalAcknowledgeSysAdmin();

        Task<bool> SetGlobalAcknowledgeSysAdmin(bool value);
    }

}
