/*
 * Stores, serves and clears the organization's logo for a light and a dark theme, and reads or
 * sets a global sysadmin acknowledgement flag, all through the profile customizer repository.
 * Upload and reset accept only the exact theme strings "light" and "dark". They report failure by
 * logging and returning false instead of throwing. Logo retrieval returns either a data URL built
 * from the stored bytes or a path to the bundled default image for the theme.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Http;
using Alnorel.CyraVan.Core.App.Data;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Options;
using Dapper;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class ProfileCustomizerService : IProfileCustomizerService
    {
        private readonly ILogger<ProfileCustomizerService> _logger;
        private readonly IProfileCustomizerRepository _repository;

        public ProfileCustomizerService(
            ILogger<ProfileCustomizerService> logger,
            IProfileCustomizerRepository repository)
        {
            _logger = logger;
            _repository = repository;
        }

        /// <summary>
        /// Reads the whole stream into memory first, then stores the bytes under the theme's flag,
        /// where dark is true. Any exception, including an unrecognised theme, is logged and turned
        /// into false.
        /// </summary>
        public async Task<bool> UploadOrganizationLogo(Stream logoStream, string theme = "light")
        {
            try
            {
                using var memoryStream = new MemoryStream();
                await logoStream.CopyToAsync(memoryStream);
                var logoBytes = memoryStream.ToArray();

                switch (theme)
                {
                    case "light":
                    if (!await _repository.SaveOrganizationLogo(logoBytes, false)) return false;
                    break;
                    case "dark":
                    if (!await _repository.SaveOrganizationLogo(logoBytes, true)) return false;
                    break;
                    default:
                    throw new System.Exception("Theme " + theme + " not recognized");
                }
            }
            catch(System.Exception ex)
            {
                _logger.LogError(ex, "Error uploading logo");
                return false;
            }
            return true;
        }

        public async Task<string> GetOrganizationLogoUrl(string theme = "light")
        {
            try
            {
                // Unlike upload and reset, matching here ignores case, and any theme other than
                // "dark" reads the light logo. The theme string is still placed verbatim in the
                // fallback path; for example, "Dark" yields /img/cyravan_Dark.svg.
                var logoBytes = await _repository.GetOrganizationLogo(theme.Equals("dark", StringComparison.OrdinalIgnoreCase));

                if (logoBytes == null || logoBytes.Length == 0)
                {
                    return $"/img/cyravan_{theme}.svg";
                }

                var base64Image = Convert.ToBase64String(logoBytes);
                // Compares the first eight bytes with the PNG file signature. Anything else,
                // including data shorter than eight bytes, is labelled SVG; for example, a 5-byte
                // blob gets image/svg+xml.
                var isPng = logoBytes.Length >= 8 &&
                    logoBytes[0] == 0x89 && logoBytes[1] == 0x50 && logoBytes[2] == 0x4E && logoBytes[3] == 0x47 &&
                    logoBytes[4] == 0x0D && logoBytes[5] == 0x0A && logoBytes[6] == 0x1A && logoBytes[7] == 0x0A;
                var mimeType = isPng ? "image/png" : "image/svg+xml";

                return $"data:{mimeType};base64,{base64Image}";
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error retrieving logo URL");
                return $"/img/cyravan_{theme}.svg";
            }
        }

        /// <summary>
        /// Saves null as the theme's logo. Unlike upload, the repository's boolean result is not
        /// checked here, so only an exception or an unrecognised theme yields false.
        /// </summary>
        public async Task<bool> ResetOrganizationLogo(string theme = "light")
        {
            try
            {
                switch (theme)
                {
                    case "light":
                    await _repository.SaveOrganizationLogo(null, false);
                    break;
                    case "dark":
                    await _repository.SaveOrganizationLogo(null, true);
                    break;
                    default:
                    throw new System.Exception("Theme " + theme + " not recognized");
                }
            }
            catch (System.Exception ex)
            {
                _logger.LogError(ex, "Error on logo reset");
                return false;
            }
            return true;
        }

        public async Task<bool> GetGlobalAcknowledgeSysAdmin()
        {
            return await _repository.GetGlobalAcknowledgeSysAdmin();
        }

        public Task<bool> SetGlobalAcknowledgeSysAdmin(bool value)
        {
            return _repository.SetGlobalAcknowledgeSysAdmin(value);
        }
    }
}
