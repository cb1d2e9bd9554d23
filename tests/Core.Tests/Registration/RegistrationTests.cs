/*
 * Builds the service collection as a host does, with Identity and a rotation dispatcher added
 * first, then calls AddCyraVanCore with in-memory configuration. It checks that every core
 * service, repository or factory interface with a concrete implementation is registered, and that
 * each registered service resolves in a scope. The Configuration helper is shared with the
 * reporting tests.
 */
using Alnorel.CyraVan.Core.App;
using Alnorel.CyraVan.Core.App.Services;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Core.Tests.Registration;

public class RegistrationTests
{
    /// <summary>
    /// Settings handed to the core registrations. ComplianceHistorySavePath falls back to the
    /// system temp folder when historyPath is null.
    /// </summary>
    internal static IConfiguration Configuration(string? historyPath = null) => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:DefaultConnection"] = "Server=127.0.0.1;Database=CyraVan;User ID=sa;Password=x;Encrypt=False",
            ["ConnectionStrings:SupportConnection"] = "Server=127.0.0.1;Database=Support;User ID=sa;Password=x;Encrypt=False",
            ["ComplianceHistorySavePath"] = historyPath ?? Path.GetTempPath(),
            ["cryptokey"] = "registration-test-key",
            ["MailSender:SendGridKey"] = "SG.registration-test",
            ["Api:Url"] = "http://127.0.0.1:5180/",
            ["QPilotAPI:Url"] = "http://127.0.0.1:5190/",
            ["QPilotAPI:QPilotInternalKey"] = "internal-test-key",
        })
        .Build();

    /// <summary>
    /// Every service the entry point registers resolves in a scope, so a missing registration or
    /// an unresolvable constructor argument fails here. The host's own parts (Identity and the
    /// key-rotation dispatcher) are added the way a host adds them.
    /// </summary>
    [Fact]
    public void EveryRegisteredServiceResolves()
    {
        ServiceCollection services = new ServiceCollection();
        services.AddIdentityCore<IdentityUser>();
        services.AddScoped<IUserStore<IdentityUser>, HostUserStore>();
        services.AddSingleton<IAgentRotationDispatcher, HostRotationDispatcher>();
        // Counting descriptors before the call lets the test examine only what AddCyraVanCore
        // added, not Identity's or the test's own registrations.
        int before = services.Count;

        services.AddCyraVanCore(Configuration());

        // Open generic definitions cannot be resolved directly, so they are skipped, and Distinct
        // folds services registered more than once.
        List<Type> registered = services.Skip(before)
            .Select(d => d.ServiceType)
            .Where(t => !t.IsGenericTypeDefinition)
            .Distinct()
            .ToList();
        // Every service, repository and factory interface that a core class implements is registered.
        Type[] coreTypes = typeof(ServiceCollectionExtensions).Assembly.GetTypes();
        // The match is by name suffix, so an interface not ending in Service, Repository or
        // Factory, or one with no non-abstract implementing class in the core assembly, is not
        // checked.
        List<string> unregistered = coreTypes
            .Where(t => t.IsInterface && !t.IsGenericTypeDefinition
                && (t.Name.EndsWith("Service") || t.Name.EndsWith("Repository") || t.Name.EndsWith("Factory"))
                && coreTypes.Any(c => c.IsClass && !c.IsAbstract && t.IsAssignableFrom(c))
                && !registered.Contains(t))
            .Select(t => t.FullName!)
            .ToList();
        Assert.True(unregistered.Count == 0, "Not registered: " + string.Join(", ", unregistered));

        using ServiceProvider provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        using IServiceScope scope = provider.CreateScope();
        // ValidateOnBuild and ValidateScopes make building the provider throw on unresolvable
        // constructors or scope misuse. Failures below are collected rather than thrown, so one
        // run lists every service that cannot be built.
        List<string> failures = new List<string>();
        foreach (Type type in registered)
        {
            try
            {
                // Resolving from the scope, not the root provider, matters because ValidateScopes
                // refuses scoped services taken from the root.
                Assert.NotNull(scope.ServiceProvider.GetRequiredService(type));
            }
            catch (Exception ex)
            {
                // Each failure keeps the service's full name with the exception message.
                failures.Add($"{type.FullName}: {ex.Message}");
            }
        }
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    /// <summary>Stands in for the host's Identity store; no test signs anyone in.</summary>
    private sealed class HostUserStore : IUserStore<IdentityUser>
    {
        /// <summary>
        /// Only the read members answer: both finds return no user, and the write members throw
        /// NotSupportedException.
        /// </summary>
        public void Dispose() { }
        public Task<string> GetUserIdAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.Id);
        public Task<string?> GetUserNameAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.UserName);
        public Task SetUserNameAsync(IdentityUser user, string? userName, CancellationToken ct) => throw new NotSupportedException();
        public Task<string?> GetNormalizedUserNameAsync(IdentityUser user, CancellationToken ct) => Task.FromResult(user.NormalizedUserName);
        public Task SetNormalizedUserNameAsync(IdentityUser user, string? normalizedName, CancellationToken ct) => throw new NotSupportedException();
        public Task<IdentityResult> CreateAsync(IdentityUser user, CancellationToken ct) => throw new NotSupportedException();
        public Task<IdentityResult> UpdateAsync(IdentityUser user, CancellationToken ct) => throw new NotSupportedException();
        public Task<IdentityResult> DeleteAsync(IdentityUser user, CancellationToken ct) => throw new NotSupportedException();
        public Task<IdentityUser?> FindByIdAsync(string userId, CancellationToken ct) => Task.FromResult<IdentityUser?>(null);
        public Task<IdentityUser?> FindByNameAsync(string normalizedUserName, CancellationToken ct) => Task.FromResult<IdentityUser?>(null);
    }

    private sealed class HostRotationDispatcher : IAgentRotationDispatcher
    {
        /// <summary>
        /// Always reports failure as if no agent were connected; resolution only needs an instance
        /// to exist.
        /// </summary>
        public Task<(bool Success, string Error)> SendRotateKeyAndWaitAsync(string orgName, string agentName, string currentKeyPrefix,
            string newSpareKey, TimeSpan timeout, CancellationToken ct = default) => Task.FromResult((false, "no agent connected"));
    }
}
