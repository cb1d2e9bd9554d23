using System;
using System.Collections.Generic;
using System.Linq;

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Configuration for validating required Docker secrets at application startup.
/// </summary>
public class SecretConfiguration
{
    /// <summary>
    /// Gets or sets the collection of required secret names.
    /// Secrets should be lowercase with underscores (e.g., "mssql_password").
    /// </summary>
    public ISet<string> RequiredSecrets { get; set; } = new HashSet<string>();

    /// <summary>
    /// Gets all required secrets as an ordered enumerable.
    /// </summary>
    public IEnumerable<string> AllRequiredSecrets => RequiredSecrets.OrderBy(s => s);

    /// <summary>
    /// Gets the total count of required secrets.
    /// </summary>
    public int TotalSecretCount => RequiredSecrets.Count;

    /// <summary>
    /// Adds secrets to the required secrets collection.
    /// </summary>
    public SecretConfiguration AddSecrets(params string[] secrets)
    {
        if (secrets == null)
        {
            throw new ArgumentNullException(nameof(secrets));
        }

        // Blank names are skipped and the rest are lowercased, so "MSSQL_Password" and
        // "mssql_password" count as one entry in the set.
        foreach (var secret in secrets.Where(s => !String.IsNullOrWhiteSpace(s)))
        {
            RequiredSecrets.Add(secret.ToLowerInvariant());
        }

        return this;
    }

    /// <summary>
    /// Adds secrets from an enumerable collection.
    /// </summary>
    public SecretConfiguration AddSecrets(IEnumerable<string> secrets)
    {
        if (secrets == null)
        {
            throw new ArgumentNullException(nameof(secrets));
        }

        // Delegates to the params overload so the same filtering and lowercasing apply.
        return AddSecrets(secrets.ToArray());
    }

    /// <summary>
    /// Creates a new SecretConfiguration with the specified secrets.
    /// </summary>
    public static SecretConfiguration Create(params string[] secrets)
    {
        var config = new SecretConfiguration();
        return config.AddSecrets(secrets);
    }
}
