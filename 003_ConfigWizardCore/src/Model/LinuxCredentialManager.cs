/*
 * Stores user and password pairs for Linux in one JSON file, as a list of entries keyed by target
 * and matched ignoring case. Writes load the whole list through LoadCredentialItemsToRewrite,
 * change it, and rewrite the file through SaveCredentialItems. Reads go through
 * LoadCredentialItems, which turns any error into an empty list, and build a case-insensitive
 * dictionary. The file is created with read and write rights for its owner only.
 */
using System.Text.Json;

namespace ConfigWizard.Core.Model
{
    public static class LinuxCredentialManager
    {
        /// <summary>
        /// Fixed location; SaveCredentialItems requires this directory to exist already.
        /// </summary>
        private static readonly string CredentialsDirectory = "/var/XECredentials";
        private static readonly string CredentialsFilePath = Path.Combine(CredentialsDirectory, "cred.json");

        private class CredentialItem
        {
            public string? Target { get; set; }
            public string? UserName { get; set; }
            public string? Password { get; set; }
        }

        public static void SaveCredentials(string target, string username, string password)
        {
            var items = LoadCredentialItemsToRewrite();
            // Case is ignored, so saving target "Agent" after "agent" updates the existing entry
            // and keeps the spelling "agent".
            var existing = items.FirstOrDefault(x => x.Target!.Equals(target, StringComparison.OrdinalIgnoreCase));
            if (existing == null)
            {
                existing = new CredentialItem { Target = target, UserName = username, Password = password };
                items.Add(existing);
            }
            else
            {
                existing.UserName = username;
                existing.Password = password;
            }
            SaveCredentialItems(items);
        }

        /// <summary>Removes the target's entry, matched ignoring case, from the file.</summary>
        public static void DeleteCredentials(string target)
        {
            var items = LoadCredentialItemsToRewrite();
            // An unknown target leaves the list unchanged, but the file is still rewritten, and
            // created if it was absent.
            items.RemoveAll(x => x.Target!.Equals(target, StringComparison.OrdinalIgnoreCase));
            SaveCredentialItems(items);
        }

        /// <summary>
        /// Unlike LoadCredentialItems, an existing file that cannot be read throws, so a save fails
        /// instead of replacing contents it could not read.
        /// </summary>
        private static List<CredentialItem> LoadCredentialItemsToRewrite()
        {
            if (!File.Exists(CredentialsFilePath))
                return new List<CredentialItem>();
            return JsonSerializer.Deserialize<List<CredentialItem>>(File.ReadAllText(CredentialsFilePath)) ?? new List<CredentialItem>();
        }

        /// <summary>
        /// A missing, unreadable or malformed file gives an empty list.
        /// </summary>
        private static List<CredentialItem> LoadCredentialItems()
        {
            try
            {
                if (!File.Exists(CredentialsFilePath))
                    return new List<CredentialItem>();
                string json = File.ReadAllText(CredentialsFilePath);
                var items = JsonSerializer.Deserialize<List<CredentialItem>>(json);
                return items ?? new List<CredentialItem>();
            }
            catch (Exception)
            {
                return new List<CredentialItem>();
            }
        }

        /// <summary>
        /// Always rewrites the whole file with indented JSON; errors from creating or writing reach
        /// the caller.
        /// </summary>
        private static void SaveCredentialItems(List<CredentialItem> items)
        {
            try
            {
                // The file is created readable and writable by its owner only. CredentialsDirectory
                // is not created here, so that directory must already exist.
                if (!File.Exists(CredentialsFilePath))
                    new FileStream(CredentialsFilePath, new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }).Dispose();
                string json = JsonSerializer.Serialize(items, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CredentialsFilePath, json);
            }
            catch (Exception)
            {
                throw;
            }
        }

        private static Dictionary<string, (string userName, string password)> LoadCredentialsDict()
        {
            var items = LoadCredentialItems();
            var dict = new Dictionary<string, (string userName, string password)>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items)
            {
                // If two entries differ only in the case of their target, the later one wins;
                // missing names or passwords become empty strings.
                dict[item.Target!] = (item.UserName ?? "", item.Password ?? "");
            }
            return dict;
        }

        /// <summary>
        /// Returns ("", "") for an unknown target and also when the file is missing or unreadable,
        /// so callers cannot tell these cases apart.
        /// </summary>
        public static (string userName, string password) GetCredentials(string target)
        {
            var map = LoadCredentialsDict();
            if (map.TryGetValue(target, out var creds))
                return creds;
            return ("", "");
        }
    }
}
