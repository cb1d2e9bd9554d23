namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Resolve configuration value <b>or</b> Docker secret value.
/// </summary>
public interface IDockerSecretProvider
{
    /// <summary>
    /// Throws when neither configuration nor a secret file yields a non-blank value.
    /// </summary>
    string Get(string key, string? dockerSecretFile = null);      // generic
    string GetConnectionString(string name, string? dockerSecretFile = null);
}
