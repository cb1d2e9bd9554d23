using System.Collections.Generic;

namespace Alnorel.CyraVan.Core.Util;

/// <summary>
/// Predefined secret configurations for common microservices.
/// </summary>
public static class PredefinedSecretConfigurations
{
    /// <summary>
    /// Secrets required for the WebApp service.
    /// </summary>
    public static SecretConfiguration WebApp(bool skipTurnstile = false)
    {
        // A new configuration is built on each call, so callers may add to it freely.
        var config = new List<string> {
            "cryptokey",
            "identityserver_signing_key",
            "mail_grid_key",
            "mssql_cyravanapp_connection_string",
            "mssql_support_connection_string",
            "stripe_key",
            "webapp_api_password",
            "webapp_api_key",
            "qpilot_internal_key",
            "managerapi_password",
            "data_protection_certificate"
        };

        // The Turnstile key is required unless skipTurnstile is true.
        if (!skipTurnstile)
        {
            config.Add("turnstile_key");
        }

        return SecretConfiguration.Create(config.ToArray());
    }

    /// <summary>
    /// Secrets required for the Api service.
    /// </summary>
    public static SecretConfiguration Api => SecretConfiguration.Create(
        "cryptokey",
        "mail_grid_key",
        "mssql_cyravanapi_connection_string",
        "mssql_cyravanapp_connection_string",
        "grafana_api_token",
        "data_protection_certificate"
    );

    /// <summary>
    /// Secrets required for the AgentHub service.
    /// </summary>
    public static SecretConfiguration AgentHub => SecretConfiguration.Create(
        "cryptokey",
        "mssql_cyravanapi_connection_string",
        "mssql_cyravanapp_connection_string"
    );

    /// <summary>
    /// Secrets required for the ManagerApi service.
    /// </summary>
    public static SecretConfiguration ManagerApi => SecretConfiguration.Create(
        "grafana_managerapi_password",
        "influxdb_admin_password",
        "influxdb_writer_password",
        "influxdb_reader_password",
        "mssql_managerapi_password",
        "mssql_cyravanapp_password",
        "mssql_cyravanapp_connection_string",
        "managerapi_password",
        "grafana_api_token",
        "data_protection_certificate",
        "gitsync_private_key"
    );

    /// <summary>
    /// Secrets required for the Scheduler service.
    /// </summary>
    public static SecretConfiguration Scheduler(bool useProxy = false)
    {
        var config = new List<string> {
            "cryptokey",
            "influxdb_reader_password",
            "mail_grid_key",
            "mssql_cyravanapp_connection_string",
            "mssql_scheduler_connection_string",
            "mssql_scheduler_password",
            "scheduler_api_password",
            "scheduler_api_key",
            "qpilot_internal_key",
            "webapp_api_password",
            "webapp_api_key",
            "data_protection_certificate"
        };

        if (useProxy)
        {
            // Unlike the other names, this one uses hyphens rather than underscores.
            config.Add("ferlan-proxy-password");
        }

        return SecretConfiguration.Create(config.ToArray());
    }

    /// <summary>
    /// Secrets required for the MCP Server service.
    /// </summary>
    public static SecretConfiguration MCPServer => SecretConfiguration.Create(
        "mssql_mcpserver_connection_string",
        "qpilot_internal_key"
    );

    /// <summary>
    /// Secrets required for the QPilot API service.
    /// </summary>
    public static SecretConfiguration QPilotAPI => SecretConfiguration.Create(
        "qpilot_azure_openai_apikey",
        "qpilot_internal_key"
    );

    /// <summary>
    /// Secrets required for the Reporting API service.
    /// </summary>
    public static SecretConfiguration ReportingAPI => SecretConfiguration.Create(
        "cryptokey",
        "mssql_cyravanapp_connection_string",
        "grafana_api_token",
        "webapp_api_key",
        "data_protection_certificate"
    );

    /// <summary>
    /// Secrets required for the Metrics API service.
    /// </summary>
    public static SecretConfiguration MetricsAPI => SecretConfiguration.Create(
        "cryptokey",
        "mssql_cyravanapp_connection_string",
        "grafana_api_token",
        "data_protection_certificate"
    );
}
