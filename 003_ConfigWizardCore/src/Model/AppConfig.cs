/*
 * Persists per-organization configuration as a JSON list in a file next to the executable.
 * ReadConfig returns every stored entry, while WriteConfig replaces or removes one entry keyed by
 * OrganizationName and rewrites the whole file. Each instance also describes an auto-updater
 * service that runs a kick-starter executable as the network service account on Windows, or as
 * root elsewhere.
 */
using ConfigWizard.Core.Services;
using Newtonsoft.Json;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace ConfigWizard.Core.Model
{
    public class AppConfig
    {
        public static readonly string CONFIG_FILE = Path.Combine(AppContext.BaseDirectory, "AppConfig.json");
        /// <summary>
        /// On Windows the NetworkService SID is translated to its account name, so the name follows
        /// the system language.
        /// </summary>
        public static readonly string LOCALIZED_NETWORK_SERVICE =
   RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null).Translate(typeof(NTAccount)).Value : "root";
        public string OrganizationName { get; set; }

        [JsonIgnore]
        public string OrganizationKey { get; set; }
        public List<AgentConfig> Agents { get; set; }

        [JsonIgnore]
        public WindowsService AutoUpdaterService { get; set; }

        [JsonIgnore]
        public string BaseAddress = "https://api.service.example";
        [JsonIgnore]
        public string XMLAddress = SharedUpdateChannel.VersionXmlUrl;
        /// <summary>
        /// Field initializers run before this body, so XMLAddress is already set when it is put
        /// into the --Url argument.
        /// </summary>
        public AppConfig()
        {
            AutoUpdaterService = new WindowsService()
            {
                Name = "cyravanAutoUpdater",
                Description = "CyraVan Auto Updater",
                Path = Path.Combine(Directory.GetParent(AppContext.BaseDirectory).FullName, "AutoUpdaterKickStarter.exe"),
                Arguments = new string[] { $"--Url {XMLAddress}" },
                Credential = new Credential(LOCALIZED_NETWORK_SERVICE, string.Empty)
            };
        }

        public static List<AppConfig> ReadConfig()
        {
            List<AppConfig> configs = new();
            if (File.Exists(CONFIG_FILE))
            {
                configs = JsonConvert.DeserializeObject<List<AppConfig>>(File.ReadAllText(CONFIG_FILE));
            }

            return configs ?? new List<AppConfig>();
        }

        public static void WriteConfig(AppConfig config, bool delete = false)
        {
            List<AppConfig> configs = new();
            if (File.Exists(CONFIG_FILE))
            {
                try
                {
                    // A file that cannot be parsed is deleted and replaced by an empty list, so
                    // its other entries are lost; ReadConfig lets the same error propagate
                    // instead.
                    configs = JsonConvert.DeserializeObject<List<AppConfig>>(File.ReadAllText(CONFIG_FILE)) ?? new List<AppConfig>();
                }
                catch (Exception)
                {
                    File.Delete(CONFIG_FILE);
                    configs = new List<AppConfig>();
                }
            }
            // Example: stored [A, B] with config A gives [B, A], as A is removed and re-appended;
            // with delete set or an empty name the result is [B].
            configs.RemoveAll(c => c.OrganizationName == config.OrganizationName);
            if (!delete && !string.IsNullOrEmpty(config.OrganizationName))
            {
                configs.Add(config);
            }

            string JsonCont = JsonConvert.SerializeObject(configs, Formatting.Indented);
            File.WriteAllText(CONFIG_FILE, JsonCont);
        }
    }
}
