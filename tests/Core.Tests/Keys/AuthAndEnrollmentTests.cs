/*
 * Tests BasicAuthCredentialsService storing and verifying passwords, including the upgrade of a
 * legacy SHA-256 hash to PBKDF2 on a good login. It also tests EnrollmentService sessions through
 * initiation, approval, one-time key pickup and expiry. The credential repository is a Fake proxy
 * over a dictionary; enrollment and key repositories are the in-memory classes.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Services;
using Alnorel.CyraVan.Core.Util;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Keys;

public class AuthAndEnrollmentTests
{
    /// <summary>
    /// Backs the credential repository with a dictionary: GetAsync reads a row by username, and
    /// UpsertAsync replaces the row and stamps CreatedAt. The dictionary is returned so tests can
    /// read or edit rows directly.
    /// </summary>
    private static (BasicAuthCredentialsService Service, Dictionary<string, BasicAuthCredential> Rows) BasicAuth()
    {
        var rows = new Dictionary<string, BasicAuthCredential>();
        var repo = Fake<IBasicAuthCredentialsRepository>.Create();
        // Handlers receive arguments by position, so a[0] is the repository method's first
        // parameter.
        repo.Handlers["GetAsync"] = a => rows.GetValueOrDefault((string)a[0]!);
        repo.Handlers["UpsertAsync"] = a =>
        {
            var name = (string)a[0]!;
            rows[name] = new BasicAuthCredential { Username = name, PasswordHash = (string)a[1]!, HashFormat = (string)a[2]!, CreatedAt = DateTime.UtcNow };
            return Task.CompletedTask;
        };
        return (new BasicAuthCredentialsService(repo.Object, NullLogger<BasicAuthCredentialsService>.Instance), rows);
    }

    [Fact]
    public async Task BasicAuth_StoredPasswordVerifiesAndAWrongOneDoesNot()
    {
        var (service, rows) = BasicAuth();

        await service.CreateOrUpdateAsync("grafana", "s3cret!");

        Assert.Equal("pbkdf2", rows["grafana"].HashFormat);
        Assert.DoesNotContain("s3cret!", rows["grafana"].PasswordHash);
        Assert.True(await service.VerifyAsync("grafana", "s3cret!"));
        Assert.False(await service.VerifyAsync("grafana", "s3cret"));
        Assert.False(await service.VerifyAsync("nobody", "s3cret!"));

        // Setting DisabledAt on the stored row is enough for VerifyAsync to refuse the correct
        // password.
        rows["grafana"].DisabledAt = DateTime.UtcNow;
        Assert.False(await service.VerifyAsync("grafana", "s3cret!"));
    }

    [Fact]
    public async Task BasicAuth_LegacyHashIsUpgradedOnTheFirstGoodLogin()
    {
        var (service, rows) = BasicAuth();
        var legacy = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("old-pass"))).ToLowerInvariant();
        rows["svc"] = new BasicAuthCredential { Username = "svc", PasswordHash = legacy, HashFormat = "sha256" };

        Assert.False(await service.VerifyAsync("svc", "wrong"));
        // Assert.Same checks reference identity, so a wrong password must leave the legacy hash
        // object untouched.
        Assert.Same(legacy, rows["svc"].PasswordHash);

        Assert.True(await service.VerifyAsync("svc", "old-pass"));
        Assert.Equal("pbkdf2", rows["svc"].HashFormat);
        // The upgraded hash starts with "pbkdf2$", and the next verify shows the same password
        // still passes against the new form.
        Assert.StartsWith("pbkdf2$", rows["svc"].PasswordHash);
        Assert.True(await service.VerifyAsync("svc", "old-pass"));
    }

    private static (EnrollmentService Service, MemoryEnrollments Sessions, MemoryHubApiKeys HubKeys) Enrollment()
    {
        var sessions = new MemoryEnrollments();
        var hubKeys = new MemoryHubApiKeys();
        var service = new EnrollmentService(sessions, new AgentApiKeyService(new MemoryAgentApiKeys()), null!,
            new HubApiKeyService(hubKeys), new SqlConnectionInfo());
        return (service, sessions, hubKeys);
    }

    [Fact]
    public async Task Enrollment_KeysAreHandedOutOnceAfterApproval()
    {
        var (service, sessions, _) = Enrollment();

        var code = await service.InitiateEnrollmentAsync("client-1", "WS01", "fp");
        Assert.True((await service.GetSessionAsync(code))!.IsPending);
        // Before approval, polling gives null, not an empty list.
        Assert.Null(await service.PollForKeysAsync(code));

        // Approval goes straight through the repository with a serialized key list, so the test
        // decides which keys the poll should return.
        await sessions.ApproveAsync(code, "acme", "agent1", JsonSerializer.Serialize(new[] { "k1", "k2" }));
        Assert.Equal(new[] { "k1", "k2" }, await service.PollForKeysAsync(code));
        // The first successful poll consumes the session, and ConsumeAsync clears PendingKeysJson,
        // so the next poll gets null.
        Assert.True(sessions.Rows[code].IsConsumed);
        Assert.Null(await service.PollForKeysAsync(code));
    }

    [Fact]
    public async Task Enrollment_ExpiredSessionCanNeitherBeApprovedNorPolled()
    {
        var (service, sessions, _) = Enrollment();
        var code = await service.InitiateHubEnrollmentAsync("client-1", "WS01", "jdoe");
        // Backdating ExpiresAt on the stored session is enough: IsExpired reads it, and
        // MemoryEnrollments.ApproveAsync skips sessions whose ExpiresAt has passed.
        sessions.Rows[code].ExpiresAt = DateTime.UtcNow.AddMinutes(-1);

        Assert.True(sessions.Rows[code].IsExpired);
        Assert.Null(await service.ApproveHubEnrollmentAsync(code, "acme", "admin@acme.example"));
        // ExpireOldSessionsAsync moves pending, past-due sessions to "expired", and polling such a
        // session returns null.
        await service.ExpireOldSessionsAsync();
        Assert.Equal("expired", sessions.Rows[code].Status);
        Assert.Null(await service.PollForKeysAsync(code));
    }

    [Fact]
    public async Task HubEnrollment_ApprovalIssuesOneHubKeyThatThePollDelivers()
    {
        var (service, _, hubKeys) = Enrollment();
        var code = await service.InitiateHubEnrollmentAsync("client-1", "WS01", "jdoe");

        var approved = (await service.ApproveHubEnrollmentAsync(code, "acme", "admin@acme.example"))!.ToList();

        var key = Assert.Single(hubKeys.Rows);
        // The hub name joins the user name and machine name given at initiation with "@".
        Assert.Equal("jdoe@WS01", key.HubName);
        var polled = Assert.Single((await service.PollForKeysAsync(code))!);
        Assert.Equal(approved[0], polled);
        // The delivered raw key validates with a new service over the same repository.
        Assert.NotNull(await new HubApiKeyService(hubKeys).ValidateKeyAsync(polled));
    }
}
