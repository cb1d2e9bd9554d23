/*
 * Registers the core with a dependency-injection container in one call, AddCyraVanCore. It first
 * installs Dapper's DateTimeHandler, once per process, under a lock. It then binds a scoped
 * SqlConnectionInfo that scoped repositories and services resolve, falling back to the central
 * string from CentralConnectionString. Mail settings decide between SendGrid and SMTP; factories
 * are singletons, while repositories and nearly all services are scoped. Named HttpClients get
 * their base addresses through SetBaseAddress, and the mail section is read only once, at
 * registration.
 */
using Dapper;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Alnorel.CyraVan.Core.App.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Data.Handlers;
using Alnorel.CyraVan.Core.App.Grafana.Reporting;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Util;
using Alnorel.CyraVan.Core.Util.Security;
using SendGrid;

namespace Alnorel.CyraVan.Core.App;

/// <summary>
/// The one registration entry point of the core: every service, repository, factory and named
/// HttpClient that the core's constructors ask for, plus Dapper's DateTimeHandler.
/// The host still brings what is its own: ASP.NET Identity (UserManager&lt;IdentityUser&gt;) and,
/// for KeyRotationJob, its IAgentRotationDispatcher.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Guards _typeHandlerAdded so that containers built on several threads at once cannot both add
    /// the handler.
    /// </summary>
    private static readonly object TypeHandlerLock = new();
    /// <summary>
    /// Static, so it spans every container built in the process; nothing resets it.
    /// </summary>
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
        // The lock makes the check and the set one step; without it, two threads could both read
        // false and register the handler twice.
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

        // TryAdd keeps an IConfiguration the host has already registered; this one is added only
        // when none exists.
        services.TryAddSingleton(configuration);
        services.AddLogging();
        // Scoped, so the factory runs once per scope and every scoped repository and service in
        // that scope gets the same SqlConnectionInfo. The default factory rereads the central
        // string for each new scope, and a missing setting passes an empty string, not null.
        services.AddScoped(organizationConnection ?? (_ => new SqlConnectionInfo(CentralConnectionString(configuration))));

        services.AddSingleton<IDockerSecretProvider, DockerSecretProvider>();
        services.AddSingleton<IDockerSecretValidator, DockerSecretValidator>();
        // Stored connection strings and agent configurations are encrypted with the cryptokey secret.
        services.AddSingleton(_ => new Crypto(configuration["cryptokey"]!));

        // Mail: SendGrid unless MailSender:UseSendGrid is false, then SMTP.
        MailSenderConfiguration mail = configuration.GetSection("MailSender").Get<MailSenderConfiguration>() ?? new MailSenderConfiguration();
        // Inside a container, a non-empty mail_grid_key setting replaces the SendGrid key from the
        // MailSender section. Outside a container, or when that setting is empty, the section's
        // key stays. The container check is an exact match on "true".
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true" && !string.IsNullOrEmpty(configuration["mail_grid_key"]))
        {
            mail.SendGridKey = configuration["mail_grid_key"];
        }
        // The SendGrid client below reads SendGridKey from this same object when it is first
        // resolved, so the override above takes effect because it runs first.
        services.AddSingleton(mail);
        // Registered whichever sender is chosen; as a singleton it is built once, on first
        // resolve.
        services.AddSingleton<ISendGridClient>(_ => new SendGridClient(mail.SendGridKey));
        // The choice is made once, here; changing UseSendGrid afterwards has no effect on a
        // container already built.
        if (mail.UseSendGrid)
        {
            services.AddScoped<IMailService, SendGridMailService>();
        }
        else
        {
            services.AddScoped<IMailService, SmtpMailService>();
        }

        // Factories for repositories bound to a connection given per call
        services.AddSingleton<IIssuesRepositoryFactory, IssuesRepositoryFactory>();
        services.AddSingleton<IPredicateRepositoryFactory, PredicateRepositoryFactory>();
        // Registered only as its concrete class, so constructors must ask for
        // DatabasesRepositoryFactory itself rather than an interface.
        services.AddSingleton<DatabasesRepositoryFactory>();

        // Repositories
        services.AddScoped<IAgentApiKeysRepository, AgentApiKeysRepository>();
        // Repositories are scoped so each one works on its scope's SqlConnectionInfo; registering
        // one as a singleton would fix it to a single connection for the whole process.
        services.AddScoped<IAgentConnectionStatusRepository, AgentConnectionStatusRepository>();
        services.AddScoped<IAgentQueriesRepository, AgentQueriesRepository>();
        services.AddScoped<IAnnouncementReadsRepository, AnnouncementReadsRepository>();
        services.AddScoped<IAnnouncementsRepository, AnnouncementsRepository>();
        services.AddScoped<IAssessmentDataRepository, AssessmentDataRepository>();
        services.AddScoped<IBasicAuthCredentialsRepository, BasicAuthCredentialsRepository>();
        services.AddScoped<IComplianceHistoryRepository, ComplianceHistoryRepository>();
        services.AddScoped<IDatabasesRepository, DatabasesRepository>();
        services.AddScoped<IDiscountCodesRepository, DiscountCodesRepository>();
        services.AddScoped<IEnrollmentRepository, EnrollmentRepository>();
        services.AddScoped<IHubApiKeysRepository, HubApiKeysRepository>();
        // The category repository is a nested class of InventoryRepository, registered under its
        // own interface.
        services.AddScoped<IInventoryCategoryRepository, InventoryRepository.InventoryCategoryRepository>();
        services.AddScoped<IInventoryRepository, InventoryRepository>();
        services.AddScoped<IIssuesRepository, IssuesRepository>();
        services.AddScoped<IJobLogsRepository, JobLogsRepository>();
        services.AddScoped<IJobsRepository, JobsRepository>();
        services.AddScoped<ILicenseRepository, LicenseRepository>();
        services.AddScoped<INotificationTargetsRepository, NotificationTargetsRepository>();
        services.AddScoped<IOrganizationsRepository, OrganizationsRepository>();
        services.AddScoped<IPaymentsRepository, PaymentsRepository>();
        services.AddScoped<IPolicyRepository, PolicyRepository>();
        services.AddScoped<IPredicateRepository, PredicateRepository>();
        services.AddScoped<IProfileCustomizerRepository, ProfileCustomizerRepository>();
        services.AddScoped<IQPilotUsageRepository, QPilotUsageRepository>();
        services.AddScoped<IReportingInstancesRepository, ReportingInstancesRepository>();
        services.AddScoped<IReportingIssuesRepository, ReportingIssuesRepository>();
        services.AddScoped<IReportingSqlRepository, ReportingSqlRepository>();
        services.AddScoped<ISchedulesRepository, SchedulesRepository>();
        services.AddScoped<IServerAgentsRepository, ServerAgentsRepository>();
        services.AddScoped<IServerGroupsRepository, ServerGroupsRepository>();
        services.AddScoped<IServersRepository, ServersRepository>();
        services.AddScoped<ISettingsRepository, SettingsRepository>();
        services.AddScoped<ISupportRequestImageRepository, SupportRequestImageRepository>();
        services.AddScoped<ISupportRequestInteractionRepository, SupportRequestInteractionRepository>();
        services.AddScoped<ISupportRequestRepository, SupportRequestRepository>();
        services.AddScoped<IUsersRepository, UsersRepository>();

        // Services
        services.AddScoped<IAgentApiKeyService, AgentApiKeyService>();
        services.AddScoped<IAgentCommandService, AgentCommandService>();
        // The only singleton among the services, so its state outlives every scope; it must not
        // take scoped registrations such as SqlConnectionInfo or the repositories.
        services.AddSingleton<IAgentConnectionCacheService, AgentConnectionCacheService>();
        services.AddScoped<IAnnouncementsService, AnnouncementsService>();
        services.AddScoped<IAssessmentGeneratorService, AssessmentGeneratorService>();
        services.AddScoped<IAssessmentMarkdownService, AssessmentMarkdownService>();
        services.AddScoped<IBasicAuthCredentialsService, BasicAuthCredentialsService>();
        services.AddScoped<IComplianceHistoryService, ComplianceHistoryService>();
        services.AddScoped<IDiscountCodesService, DiscountCodesService>();
        services.AddScoped<IEnrollmentService, EnrollmentService>();
        services.AddScoped<IExcelGeneratorService, ExcelGeneratorService>();
        services.AddScoped<IHubApiKeyService, HubApiKeyService>();
        services.AddScoped<IInfluxQueryService, InfluxQueryService>();
        services.AddScoped<IInventoryService, InventoryService>();
        services.AddScoped<IIssuesService, IssuesService>();
        services.AddScoped<IJobsService, JobsService>();
        services.AddScoped<ILicenseService, LicenseService>();
        services.AddScoped<INotificationService, NotificationService>();
        services.AddScoped<IPolicyService, PolicyService>();
        services.AddScoped<IPredicateService, PredicateService>();
        services.AddScoped<IProfileCustomizerService, ProfileCustomizerService>();
        services.AddScoped<IQPilotService, QPilotService>();
        services.AddScoped<IReportingInstancesService, ReportingInstancesService>();
        services.AddScoped<ISchedulerCommandService, SchedulerCommandService>();
        services.AddScoped<IServersService, ServersService>();
        services.AddScoped<ISettingsService, SettingsService>();
        services.AddScoped<ISupportRequestService, SupportRequestService>();
        services.AddScoped<IUsersService, UsersService>();
        // Runs on the host's schedule, with the host's IAgentRotationDispatcher.
        services.AddTransient<KeyRotationJob>();

        // Named HttpClients: "api" gets its address per call from Api:HubUrl / Api:Url; the
        // unnamed client is the Manager API's (ResourceManagerAPI).
        services.AddHttpClient();
        // Has no configuration action, so this client carries no base address or default headers
        // of its own.
        services.AddHttpClient("api");
        // QPilot's LLM endpoint (QPilotAPI:Url); internal calls carry the internal key header.
        services.AddHttpClient("qpilot-api", c => SetBaseAddress(c, configuration["QPilotAPI:Url"]));
        // Shares the base address of the client above; the two differ only in the internal key
        // header.
        services.AddHttpClient("qpilot-api-internal", c =>
        {
            SetBaseAddress(c, configuration["QPilotAPI:Url"]);
            // The configure action runs whenever a client of this name is created, so the key is
            // resolved at that point, using the same container check as elsewhere in this method.
            string? key = InternalKeyAuth.ResolveExpectedKey(configuration, Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true");
            // A missing or empty key leaves the header off instead of sending it with an empty
            // value.
            if (!string.IsNullOrEmpty(key))
            {
                c.DefaultRequestHeaders.Add(InternalKeyAuth.HeaderName, key);
            }
        });

        return services;
    }

    private static void SetBaseAddress(HttpClient client, string? url)
    {
        if (!string.IsNullOrEmpty(url))
        {
            client.BaseAddress = new Uri(url.EndsWith('/') ? url : url + "/");
        }
    }

    private static string CentralConnectionString(IConfiguration configuration)
    {
        // Inside a container the flat mssql_cyravanapp_connection_string key is read instead of
        // ConnectionStrings; a missing value in either place yields an empty string.
        if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
        {
            return configuration["mssql_cyravanapp_connection_string"] ?? string.Empty;
        }
        return configuration.GetConnectionString("DefaultConnection") ?? string.Empty;
    }
}
