using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Implementation of <see cref="IDockerSecretValidator"/> that validates Docker secrets.
/// </summary>
public sealed class DockerSecretValidator : IDockerSecretValidator
{
    private readonly ILogger<DockerSecretValidator> _logger;
    private readonly string _basePath;

    /// <summary>
    /// Initializes a new instance of the <see cref="DockerSecretValidator"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    /// <param name="basePath">The base path for Docker secrets. Defaults to /run/secrets.</param>
    public DockerSecretValidator(ILogger<DockerSecretValidator> logger, string basePath = "/run/secrets")
    {
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        // An empty basePath is accepted; Path.Combine then returns just the normalized name, a
        // relative path.
        _basePath = basePath ?? throw new ArgumentNullException(nameof(basePath));
    }

    /// <inheritdoc />
    public void ValidateSecrets(SecretConfiguration secretConfiguration)
    {
        if (secretConfiguration is null)
        {
            throw new ArgumentNullException(nameof(secretConfiguration));
        }

        _logger.LogInformation("Starting Docker secret validation. Total secrets to validate: {Count}",
            secretConfiguration.TotalSecretCount);

        var missingSecrets = new List<string>();

        // Every secret is checked before failing, so one exception reports all missing names at
        // once.
        foreach (var secretName in secretConfiguration.AllRequiredSecrets)
        {
            if (!SecretExists(secretName))
            {
                missingSecrets.Add(secretName);
                // Logs the normalized path, which can differ from the configured name in case and
                // colons.
                _logger.LogError("Required secret is missing: {Secret} (path: {Path})",
                    secretName, GetSecretPath(secretName));
            }
            else
            {
                _logger.LogDebug("Secret validation passed: {Secret}", secretName);
            }
        }

        if (missingSecrets.Any())
        {
            _logger.LogCritical("Docker secret validation failed! {Count} secret(s) are missing.",
                missingSecrets.Count);
            throw MissingSecretsException.FromMissingSecrets(missingSecrets);
        }

        _logger.LogInformation("Docker secret validation successful. All {Count} required secrets are present.",
            secretConfiguration.TotalSecretCount);
    }

    /// <inheritdoc />
    public bool SecretExists(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            return false;
        }

        var secretPath = GetSecretPath(secretName);
        // Only existence is checked; an empty or unreadable file still passes.
        return File.Exists(secretPath);
    }

    /// <inheritdoc />
    public string GetSecretPath(string secretName)
    {
        if (string.IsNullOrWhiteSpace(secretName))
        {
            // SecretExists screens blank names first and returns false, so only direct callers
            // reach this throw.
            throw new ArgumentException("Secret name cannot be null or whitespace.", nameof(secretName));
        }

        // Docker secrets are mounted at /run/secrets/ with the secret name.
        // Docker stores the secret name in lowercase and replaces colons with underscores.
        // We normalize the secret name to match Docker's behavior.
        var normalizedSecretName = secretName
            .Replace(':', '_')  // Replace colons with underscores (Docker standard)
            .ToLowerInvariant();

        // A name containing path separators is not rejected, so it can resolve outside basePath.
        return Path.Combine(_basePath, normalizedSecretName);
    }
}
