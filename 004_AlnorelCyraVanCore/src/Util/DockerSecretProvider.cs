/*
 * Resolves a named setting from configuration first and, inside a container, from a Docker secret
 * file second, throwing when neither yields a value. GetConnectionString checks the
 * connection-strings section, then passes the same key to Get, so both share the file lookup and
 * the failure.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.Util;

public sealed class DockerSecretProvider : IDockerSecretProvider
{
    private readonly IConfiguration _config;
    private readonly ILogger<DockerSecretProvider> _logger;
    private readonly string _basePath;   // default /run/secrets

    /// <summary>
    /// Passes null for configuration and logger; the null-conditional calls below then skip the
    /// config lookup and all logging, leaving only the secret file.
    /// </summary>
    public DockerSecretProvider():this(null!,null!)
    {}
    public DockerSecretProvider(IConfiguration cfg,ILogger<DockerSecretProvider> log,
                                string basePath = "/run/secrets")
    {
        _config = cfg;
        _logger = log;
        _basePath = basePath;
    }

    public string Get(string key, string? dockerSecretFile = null)
    {
        // 1. Normal configuration (appsettings.json / env-vars)
        var fromConfig = _config?[key];
        // Blank or whitespace-only values count as missing and fall through to the file lookup.
        if (!string.IsNullOrWhiteSpace(fromConfig))
            return fromConfig.Trim();

        // 2. Docker secret
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
        {
            // Without an explicit file name the key is mapped, e.g. "ConnectionStrings:Main"
            // becomes "connectionstrings_main".
            var fileName = dockerSecretFile ?? key.Replace(':', '_').ToLowerInvariant();
            var path = Path.Combine(_basePath, fileName);
            if (File.Exists(path))
            {
                _logger?.LogDebug("Secret '{Key}' resolved from '{Path}'", key, path);
                // Trimming drops surrounding whitespace such as a trailing newline in the secret
                // file.
                return File.ReadAllText(path).Trim();
            }
        }

        _logger?.LogError("Secret '{Key}' not found in config nor docker secret file", key);
        throw new Exception($"Secret '{key}' not found in config nor docker secret file");
    }

    public string GetConnectionString(string name, string? dockerSecretFile = null)
    {
        // normal configuration
        var fromConfig = _config?.GetConnectionString(name);
        if (!string.IsNullOrWhiteSpace(fromConfig))
            return fromConfig.Trim();

        // fall back to config key or docker secret
        return Get($"ConnectionStrings:{name}", dockerSecretFile);
    }
    
}
