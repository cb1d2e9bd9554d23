/*
 * Tests the agent and hub API key services over in-memory repositories. Keys are kept only as
 * SHA-256 hashes, validation reports why a key is refused, and hub keys rotate only within a grace
 * period after expiry. It also tests KeyRotationJob, which hands a spare key to an agent through a
 * scripted dispatcher and then revokes either the old key or the spare, depending on the agent's
 * answers.
 */
using System.Security.Cryptography;
using System.Text;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Services;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Core.Tests.Keys;

public class ApiKeyTests
{
    /// <summary>
    /// Lowercase hex SHA-256 of the UTF-8 text, the form the tests expect in KeyHash, so a stored
    /// row can be matched to the raw key.
    /// </summary>
    private static string Sha256Hex(string s) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();

    [Fact]
    public async Task AgentKey_IsStoredOnlyAsItsHashAndValidates()
    {
        var repo = new MemoryAgentApiKeys();
        var service = new AgentApiKeyService(repo);

        var raw = await service.CreateKeyAsync("acme", "agent1", "Primary key");

        Assert.StartsWith("qmk_", raw);
        // The raw key is 36 characters including the four-character "qmk_" prefix. Only its hash
        // and its first eight characters are stored.
        Assert.Equal(36, raw.Length);
        var stored = Assert.Single(repo.Rows);
        Assert.Equal(Sha256Hex(raw), stored.KeyHash);
        Assert.Equal(raw[..8], stored.KeyPrefix);
        Assert.Equal("Primary key", stored.Label);

        var result = await service.CheckKeyAsync(raw);
        Assert.Equal(ApiKeyValidationStatus.Valid, result.Status);
        Assert.Equal(stored.Id, result.Key!.Id);
    }

    [Fact]
    public async Task AgentKey_EmptyUnknownRevokedAndExpiredKeysAreRefused()
    {
        var repo = new MemoryAgentApiKeys();
        var service = new AgentApiKeyService(repo);
        // Both keys are created already expired, and the first is then revoked as well, so the
        // test expects Revoked to take precedence over Expired when both apply.
        var revokedAndExpired = await service.CreateKeyAsync("acme", "agent1", expiresAt: DateTime.UtcNow.AddDays(-1));
        var expired = await service.CreateKeyAsync("acme", "agent1", expiresAt: DateTime.UtcNow.AddDays(-1));
        // Rows keeps insertion order, so Rows[0] is the first key created, revokedAndExpired.
        await service.RevokeKeyAsync(repo.Rows[0].Id);

        Assert.Equal(ApiKeyValidationStatus.Empty, (await service.CheckKeyAsync(" ")).Status);
        // One extra character changes the hash, so the lookup by hash finds no row.
        Assert.Equal(ApiKeyValidationStatus.NotFound, (await service.CheckKeyAsync(revokedAndExpired + "x")).Status);
        Assert.Equal(ApiKeyValidationStatus.Revoked, (await service.CheckKeyAsync(revokedAndExpired)).Status);
        Assert.Equal(ApiKeyValidationStatus.Expired, (await service.CheckKeyAsync(expired)).Status);
        // ValidateKeyAsync just gives null for a refused key, while CheckKeyAsync reports the
        // reason.
        Assert.Null(await service.ValidateKeyAsync(expired));
    }

    [Fact]
    public async Task HubKey_ValidUntilExpiryAndRotatableOnlyWithinGrace()
    {
        var repo = new MemoryHubApiKeys();
        var service = new HubApiKeyService(repo);

        var (raw, key) = await service.CreateKeyAsync("acme", "client-1", "jdoe@WS01", "admin@acme.example");
        Assert.StartsWith(HubApiKeyService.Prefix, raw);
        Assert.Equal(Sha256Hex(raw), key.KeyHash);
        Assert.NotNull(await service.ValidateKeyAsync(raw));
        // Same tail under the agent prefix: the hash differs, so the hub service finds no key.
        Assert.Null(await service.ValidateKeyAsync("qmk_" + raw[4..]));

        // Expired a day ago: refused, but still inside the rotation grace.
        key.ExpiresAt = DateTime.UtcNow.AddDays(-1);
        // key is the same object held in repo.Rows, so the ExpiresAt changed above is what the
        // service sees on its next lookup.
        Assert.Null(await service.ValidateKeyAsync(raw));
        var rotated = await service.RotateKeyAsync(raw);
        Assert.NotNull(rotated);
        // The rotated key links back to the old one through PreviousKeyId.
        Assert.Equal(key.Id, rotated.Value.apiKey.PreviousKeyId);
        Assert.NotNull(await service.ValidateKeyAsync(rotated.Value.rawKey));

        // Past the grace, or revoked, it can no longer rotate.
        key.ExpiresAt = DateTime.UtcNow - HubApiKeyService.Grace - TimeSpan.FromHours(1);
        // Expiry set to Grace plus one hour ago lies outside the rotation window, so rotation
        // returns null.
        Assert.Null(await service.RotateKeyAsync(raw));
        await service.RevokeHubAsync("acme", "client-1");
        // After the client's hub keys are revoked, the rotated key is refused for rotation as
        // well.
        Assert.Null(await service.RotateKeyAsync(rotated.Value.rawKey));
    }

    /// <summary>
    /// A scripted dispatcher: each send records the spare key and dequeues the next queued answer.
    /// A test must enqueue at least as many answers as the sends it expects, because Dequeue on an
    /// empty queue throws.
    /// </summary>
    private sealed class Dispatcher : IAgentRotationDispatcher
    {
        public Queue<(bool, string)> Answers { get; } = new();
        public List<string> SentSpares { get; } = new();

        public Task<(bool Success, string Error)> SendRotateKeyAndWaitAsync(string orgName, string agentName,
            string currentKeyPrefix, string newSpareKey, TimeSpan timeout, CancellationToken ct = default)
        {
            SentSpares.Add(newSpareKey);
            return Task.FromResult(Answers.Dequeue());
        }
    }

    /// <summary>
    /// Builds a job over one agent key created ten days ago and, if withBackup is set, a second
    /// fresh key for the same agent. RetryDelaySeconds of 0 keeps retries from waiting.
    /// </summary>
    private static (KeyRotationJob Job, MemoryAgentApiKeys Repo, Dispatcher Dispatcher, AgentApiKey Old) RotationSetup(bool withBackup)
    {
        var repo = new MemoryAgentApiKeys();
        var old = new AgentApiKey { Id = Guid.NewGuid(), KeyHash = "old", KeyPrefix = "qmk_old_", OrgName = "acme", AgentName = "agent1", CreatedAt = DateTime.UtcNow.AddDays(-10) };
        repo.Rows.Add(old);
        if (withBackup)
            repo.Rows.Add(new AgentApiKey { Id = Guid.NewGuid(), KeyHash = "backup", KeyPrefix = "qmk_bak_", OrgName = "acme", AgentName = "agent1", CreatedAt = DateTime.UtcNow });
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["KeyRotation:RetryDelaySeconds"] = "0" }).Build();
        var dispatcher = new Dispatcher();
        var job = new KeyRotationJob(new AgentApiKeyService(repo), dispatcher, config, NullLogger<KeyRotationJob>.Instance);
        return (job, repo, dispatcher, old);
    }

    [Fact]
    public async Task Rotation_ConfirmedAfterARetry_RevokesTheOldKeyAndKeepsTheSpare()
    {
        var (job, repo, dispatcher, old) = RotationSetup(withBackup: true);
        // The first answer fails, so the job retries, and the second answer succeeds.
        dispatcher.Answers.Enqueue((false, "timeout"));
        dispatcher.Answers.Enqueue((true, "already_applied"));

        await job.ExecuteAsync();

        Assert.NotNull(old.RevokedAt);
        // Two sends but only one distinct key: the retry resends the same spare instead of
        // creating another.
        Assert.Equal(2, dispatcher.SentSpares.Count);
        Assert.Single(dispatcher.SentSpares.Distinct());
        var spare = Assert.Single(repo.Rows, k => k.Label == "Spare – auto-rotation");
        Assert.True(spare.IsActive);
        // The stored spare's hash matches the key that was sent to the agent.
        Assert.Equal(Sha256Hex(dispatcher.SentSpares[0]), spare.KeyHash);
    }

    [Fact]
    public async Task Rotation_SpareNeverStored_RevokesTheSpareAndKeepsTheOldKey()
    {
        var (job, repo, dispatcher, old) = RotationSetup(withBackup: true);
        // A single failing answer. The test expects the spare to be revoked and the old key to
        // stay active.
        dispatcher.Answers.Enqueue((false, "prefix_mismatch"));

        await job.ExecuteAsync();

        Assert.Null(old.RevokedAt);
        Assert.NotNull(Assert.Single(repo.Rows, k => k.Label == "Spare – auto-rotation").RevokedAt);
    }

    [Fact]
    public async Task Rotation_WithoutABackupKey_SendsNothing()
    {
        // Without a second active key the job sends nothing, adds no spare and leaves the old key
        // unrevoked.
        var (job, repo, dispatcher, old) = RotationSetup(withBackup: false);

        await job.ExecuteAsync();

        Assert.Empty(dispatcher.SentSpares);
        Assert.Single(repo.Rows);
        Assert.Null(old.RevokedAt);
    }
}
