using ConfigWizard.Core.Model;

namespace Alnorel.CyraVan.Agent.Services
{
    /// <summary>
    /// Credential Manager store, shared with the config wizard. A deleted target is written back
    /// empty, which reads the same as a target that was never stored.
    /// </summary>
    public class WindowsCredentialService : ICredentialService
    {
        public bool DeleteCredential(string target)
        {
            WindowsCredentialManager.SaveCredentials(target, "", "");
            return true;
        }

        public (string userName, string note, string key) ReadCredential(string target)
        {
            var (userName, password) = WindowsCredentialManager.GetCredentials(target);
            return (userName, password, CredentialScheme.Of(password));
        }

        public void WriteCredential(string target, string username, string password)
        {
            WindowsCredentialManager.SaveCredentials(target, username, password);
        }
    }

    /// <summary>
    /// /var/XECredentials/cred.json store, shared with the config wizard. A deleted target's entry
    /// is removed from the file.
    /// </summary>
    public class LinuxCredentialService : ICredentialService
    {
        public bool DeleteCredential(string target)
        {
            LinuxCredentialManager.DeleteCredentials(target);
            return true;
        }

        public (string userName, string note, string key) ReadCredential(string target)
        {
            var (userName, password) = LinuxCredentialManager.GetCredentials(target);
            return (userName, password, CredentialScheme.Of(password));
        }

        public void WriteCredential(string target, string username, string password)
        {
            LinuxCredentialManager.SaveCredentials(target, username, password);
        }
    }

    internal static class CredentialScheme
    {
        /// <summary>
        /// The stores keep no scheme: API keys are told apart by their "qmk_" prefix, as the XE
        /// credential check in Program does.
        /// </summary>
        public static string Of(string secret) =>
            string.IsNullOrEmpty(secret) ? "" : secret.StartsWith("qmk_", StringComparison.OrdinalIgnoreCase) ? "ApiKey" : "Basic";
    }
}
