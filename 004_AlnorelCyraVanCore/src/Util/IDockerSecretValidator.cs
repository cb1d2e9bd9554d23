/*
 * Declares Docker secret checks: validating a SecretConfiguration, testing that a named secret
 * exists, and resolving its path.
 */
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.Util
    {
    public interface IDockerSecretValidator
        {
        void ValidateSecrets(SecretConfiguration secretConfiguration);
        bool SecretExists(string secretName);
        string GetSecretPath(string secretName);
        }
    }
