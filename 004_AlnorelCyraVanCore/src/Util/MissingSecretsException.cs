using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Exception thrown when required Docker secrets are not available.
/// </summary>
public sealed class MissingSecretsException : Exception
{
    /// <summary>
    /// Gets the list of missing secret names.
    /// </summary>
    public IReadOnlyList<string> MissingSecrets { get; }

    /// <summary>
    /// Gets the count of missing secrets.
    /// </summary>
    public int MissingSecretCount => MissingSecrets.Count;

    public MissingSecretsException(IEnumerable<string> missingSecrets)
        : base(BuildMessage(missingSecrets))
    {
        // Copied to a list once so later changes to the caller's sequence do not change the
        // exception.
        MissingSecrets = (missingSecrets ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
    }

    public MissingSecretsException(string message, IEnumerable<string> missingSecrets)
        : base(message)
    {
        MissingSecrets = (missingSecrets ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
    }

    public MissingSecretsException(string message, IEnumerable<string> missingSecrets, Exception innerException)
        : base(message, innerException)
    {
        MissingSecrets = (missingSecrets ?? Enumerable.Empty<string>()).ToList().AsReadOnly();
    }

    /// <summary>
    /// Builds a user-friendly error message listing all missing secrets.
    /// </summary>
    private static string BuildMessage(IEnumerable<string> missingSecrets)
    {
        var missing = (missingSecrets ?? Enumerable.Empty<string>()).ToList();

        // Null or empty input still yields a readable message.
        if (!missing.Any())
        {
            return "One or more required Docker secrets are missing.";
        }

        // Names are sorted and each goes on its own indented line, so the message does not depend
        // on the input order.
        var secretList = string.Join(Environment.NewLine + "  - ", missing.OrderBy(s => s));
        var message = $"The following required Docker secrets are missing (expected at /run/secrets/{{secret_name}}):" +
                     $"{Environment.NewLine}  - {secretList}" +
                     $"{Environment.NewLine}Application startup has been halted to prevent runtime failures.";

        return message;
    }

    /// <summary>
    /// Creates a MissingSecretsException from a collection of missing secret names.
    /// </summary>
    public static MissingSecretsException FromMissingSecrets(IEnumerable<string> missingSecrets)
    {
        return new MissingSecretsException(missingSecrets);
    }
}
