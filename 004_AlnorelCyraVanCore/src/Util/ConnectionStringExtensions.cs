using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;

namespace Alnorel.CyraVan.Core.Util;

public static class ConnectionStringExtensions
{
    /// <summary>
    /// Stores the application name and applies it as the connection "Application Name" to the configured connection strings.
    /// </summary>
    public static void UseAppIdentity(this IConfiguration configuration, string appName)
    {
        // Set before rewriting, because WithAppName reads this static value.
        AppIdentity.Name = appName;

        // appsettings connection string
        var defaultConnection = configuration.GetConnectionString("DefaultConnection");
        if (!string.IsNullOrWhiteSpace(defaultConnection))
        {
            // Writes back into configuration so later GetConnectionString calls see the tagged
            // string.
            configuration["ConnectionStrings:DefaultConnection"] = WithAppName(defaultConnection);
        }

        // docker secret connection string
        var dockerSecretConnection = configuration["mssql_cyravanapp_connection_string"];
        if (!string.IsNullOrWhiteSpace(dockerSecretConnection))
        {
            configuration["mssql_cyravanapp_connection_string"] = WithAppName(dockerSecretConnection);
        }
    }

    /// <summary>
    /// Adds the (friendly) "Application Name" to the connection string, unless one is already present.
    /// </summary>
    public static string? WithAppName(string? connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(AppIdentity.Name))
        {
            return connectionString;
        }
        try
        {
            var builder = new SqlConnectionStringBuilder(connectionString);
            // An Application Name already in the string is kept, so explicit settings win over the
            // identity.
            if (!builder.ShouldSerialize("Application Name"))
            {
                builder.ApplicationName = AppIdentity.Name;
            }
            // The builder re-serializes the string, so key order and spelling may differ from the
            // input.
            return builder.ConnectionString;
        }
        catch
        {
            // never break connectivity because of the cosmetic app name
            return connectionString;
        }
    }
}
