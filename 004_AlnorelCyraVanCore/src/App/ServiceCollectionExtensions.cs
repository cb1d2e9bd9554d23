using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Data.Handlers;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App;

/// <summary>
/// The one registration entry point of the core: every service, repository, factory and named
/// HttpClient that the core's constructors ask for, plus Dapper's DateTimeHandler.
/// The host still brings what is its own: ASP.NET Identity (UserManager&lt;IdentityUser&gt;) and,
/// for KeyRotationJob, its IAgentRotationDispatcher.
/// </summary>
public static class ServiceCollectionExtensions
{
    private static readonly object TypeHandlerLock = new();
    private static bool _typeHandlerAdded;

    /// <param name="organizationConnection">
    /// The SqlConnectionInfo that scoped repositories and services work on: the database of the
    /// organization the scope serves (e.g. the signed-in user's current organization). Without it,
    /// the central database (ConnectionStrings:DefaultConnection, or
    /// mssql_cyravanapp_connection_string in a container) is used.
    /// </param>
    public static IServiceCollection AddCyraVanCore(this IServiceCollection services, IConfiguration configuration,
        Func<IServiceProvider, SqlConnectionInfo>? organizationConnection = null)
    {
        lock (TypeHandlerLock)
        {
            // Dapper's handlers are process-wide, so the handler is added once however many
            // containers are built.
            if (!_typeHandlerAdded)
            {
                SqlMapper.AddTypeHandler(new DateTimeHandler());
                _typeHandlerAdded = true;
            }
        }

        services.TryAddSingleton(configuration);
        services.AddLogging();
        services.AddScoped(organizationConnection ?? (_ => new SqlConnectionInfo(CentralConnectionString(configuration))));

        services.AddSingleton<IDockerSecretProvider, DockerSecretProvider>();
        services.AddSingleton<IDockerSecretValidator, DockerSecretValidator>();

        // Repositories
        services.AddScoped<IAnnouncementReadsRepository, AnnouncementReadsRepository>();
        services.AddScoped<IProfileCustomizerRepository, ProfileCustomizerRepository>();
        services.AddScoped<IServerGroupsRepository, ServerGroupsRepository>();
        services.AddScoped<IUsersRepository, UsersRepository>();

        // Services
        services.AddSingleton<IAgentConnectionCacheService, AgentConnectionCacheService>();
        services.AddScoped<IProfileCustomizerService, ProfileCustomizerService>();
        services.AddScoped<ISchedulerCommandService, SchedulerCommandService>();

        // Named HttpClients: "api" gets its address per call from Api:HubUrl / Api:Url.
        services.AddHttpClient();
        services.AddHttpClient("api");

        return services;
    }

    private static string CentralConnectionString(IConfiguration configuration)
    {
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
        {
            return configuration["mssql_cyravanapp_connection_string"] ?? string.Empty;
        }
        return configuration.GetConnectionString("DefaultConnection") ?? string.Empty;
    }
}
