/*
 * Provides in-memory versions of the agent key, hub key and enrollment repositories over plain
 * lists and dictionaries. It also provides Fake<T>, a DispatchProxy that answers any interface
 * method from a table of handlers. Tests keep the repository to read or edit Rows directly,
 * because the services get references to the very entity objects stored there.
 */
using System.Reflection;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;

namespace Core.Tests.Keys;

/// <summary>
/// A stand-in for a repository interface: each called method answers from Handlers by name
/// (a plain value is wrapped in a Task when the method returns one), or with an empty result.
/// </summary>
public class Fake<T> : DispatchProxy where T : class
{
    /// <summary>
    /// Handlers are keyed by method name only, so overloads sharing a name share one handler, which
    /// receives the raw argument array.
    /// </summary>
    public Dictionary<string, Func<object?[], object?>> Handlers { get; } = new();
    /// <summary>
    /// Each call is logged with its name and arguments, whether or not a handler exists.
    /// </summary>
    public List<(string Name, object?[] Args)> Calls { get; } = new();

    /// <summary>
    /// DispatchProxy.Create returns the proxy typed as T; the cast through object reaches the
    /// Fake&lt;T&gt; class it also is.
    /// </summary>
    public static Fake<T> Create() => (Fake<T>)(object)DispatchProxy.Create<T, Fake<T>>();

    public T Object => (T)(object)this;

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // args may arrive as null, so this gives handlers and Calls an empty array instead.
        args ??= Array.Empty<object?>();
        Calls.Add((method!.Name, args));
        var type = method.ReturnType;
        object? value = Handlers.TryGetValue(method.Name, out var handler) ? handler(args) : null;
        // A Task from a handler is returned as is, so it must already match the method's return
        // type.
        if (value is Task) return value;
        // A plain Task method gets a completed task, and any non-Task handler value is discarded.
        if (type == typeof(Task)) return Task.CompletedTask;
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>))
        {
            var inner = type.GetGenericArguments()[0];
            // With no handler, or one returning null, Task<T> resolves to default for a value type
            // (0, false, Guid.Empty) and to null for a reference type.
            value ??= inner.IsValueType ? Activator.CreateInstance(inner) : null;
            // Task.FromResult is closed over the result type by reflection; for example, Task<int>
            // with a handler returning 5 becomes Task.FromResult<int>(5).
            return typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(inner).Invoke(null, new[] { value });
        }
        // Other methods return the handler's value, or default for a value type; void and
        // reference-type methods get null.
        return value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
    }
}

/// <summary>dbo.AgentApiKeys in memory, with the filters its SQL applies.</summary>
public class MemoryAgentApiKeys : IAgentApiKeysRepository
{
    public List<AgentApiKey> Rows { get; } = new();

    /// <summary>
    /// FirstOrDefault yields null when nothing matches; the ! only silences the nullable warning.
    /// </summary>
    public Task<AgentApiKey> GetByHashAsync(string keyHash) => Task.FromResult(Rows.FirstOrDefault(k => k.KeyHash == keyHash)!);
    /// <summary>
    /// Returns a lazy Where over Rows, evaluated when enumerated; GetByOrgAndAgentAsync takes a
    /// ToList snapshot instead.
    /// </summary>
    public Task<IEnumerable<AgentApiKey>> GetByOrgAsync(string orgName) => Task.FromResult(Rows.Where(k => k.OrgName == orgName));
    public Task<IEnumerable<AgentApiKey>> GetByOrgAndAgentAsync(string orgName, string agentName)
        => Task.FromResult<IEnumerable<AgentApiKey>>(Rows.Where(k => k.OrgName == orgName && k.AgentName == agentName).ToList());
    public Task<AgentApiKey> GetAsync(Guid keyId) => Task.FromResult(Rows.FirstOrDefault(k => k.Id == keyId)!);
    public Task InsertAsync(AgentApiKey key) { Rows.Add(key); return Task.CompletedTask; }
    public Task RevokeAsync(Guid keyId)
    {
        // Only unrevoked keys are stamped, so a second revoke keeps the first RevokedAt.
        foreach (var k in Rows.Where(k => k.Id == keyId && k.RevokedAt == null)) k.RevokedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }
    public Task RevokeByAgentAsync(string orgName, string agentName)
    {
        foreach (var k in Rows.Where(k => k.OrgName == orgName && k.AgentName == agentName && k.RevokedAt == null)) k.RevokedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }
    public Task TouchAsync(Guid keyId)
    {
        foreach (var k in Rows.Where(k => k.Id == keyId)) k.LastUsedAt = DateTime.UtcNow;
        return Task.CompletedTask;
    }
    /// <summary>
    /// Eligible keys are unrevoked, unexpired and older than threshold. For example, with a 7-day
    /// threshold a key made ten days ago qualifies and one made today does not.
    /// </summary>
    public Task<IEnumerable<AgentApiKey>> GetEligibleForRotationAsync(TimeSpan threshold)
        => Task.FromResult<IEnumerable<AgentApiKey>>(Rows.Where(k => k.RevokedAt == null
            && (k.ExpiresAt == null || k.ExpiresAt > DateTime.UtcNow) && k.CreatedAt < DateTime.UtcNow - threshold).ToList());
    /// <summary>
    /// RemoveAll returns how many rows it deleted, which becomes the result.
    /// </summary>
    public Task<int> DeleteRevokedOlderThanAsync(DateTime cutoffUtc)
        => Task.FromResult(Rows.RemoveAll(k => k.RevokedAt != null && k.RevokedAt < cutoffUtc));
}

/// <summary>dbo.HubApiKeys in memory.</summary>
public class MemoryHubApiKeys : IHubApiKeysRepository
{
    public List<HubApiKey> Rows { get; } = new();

    public Task<HubApiKey?> GetByHashAsync(string keyHash) => Task.FromResult(Rows.FirstOrDefault(k => k.KeyHash == keyHash));
    public Task<IEnumerable<HubApiKey>> GetActiveByOrgAsync(string orgName) => Task.FromResult(Rows.Where(k => k.OrgName == orgName && k.IsActive));
    public Task InsertAsync(HubApiKey key) { Rows.Add(key); return Task.CompletedTask; }
    public Task TouchAsync(HubApiKey key) { key.LastUsedAt = DateTime.UtcNow; return Task.CompletedTask; }
    public Task RevokeAsync(Guid keyId)
    {
        // ??= keeps an existing RevokedAt, so repeat revokes do not move the timestamp.
        foreach (var k in Rows.Where(k => k.Id == keyId)) k.RevokedAt ??= DateTime.UtcNow;
        return Task.CompletedTask;
    }
    public Task RevokeByClientAsync(string orgName, string clientId)
    {
        foreach (var k in Rows.Where(k => k.OrgName == orgName && k.ClientId == clientId)) k.RevokedAt ??= DateTime.UtcNow;
        return Task.CompletedTask;
    }
}

/// <summary>dbo.EnrollmentSessions in memory, with the status rules of its SQL.</summary>
public class MemoryEnrollments : IEnrollmentRepository
{
    /// <summary>
    /// Sessions are keyed by Id, which is the enrollment code the service hands out.
    /// </summary>
    public Dictionary<Guid, EnrollmentSession> Rows { get; } = new();

    public Task<EnrollmentSession> GetAsync(Guid enrollmentCode) => Task.FromResult(Rows.GetValueOrDefault(enrollmentCode)!);
    public Task InsertAsync(EnrollmentSession session) { Rows[session.Id] = session; return Task.CompletedTask; }
    public Task ApproveAsync(Guid enrollmentCode, string orgName, string agentName, string pendingKeysJson)
    {
        // Approval only changes a pending session whose ExpiresAt is still ahead; otherwise it
        // does nothing silently.
        if (Rows.TryGetValue(enrollmentCode, out var s) && s.Status == "pending" && s.ExpiresAt > DateTime.UtcNow)
        {
            s.Status = "approved"; s.ApprovedAt = DateTime.UtcNow;
            s.OrgName = orgName; s.AgentName = agentName; s.PendingKeysJson = pendingKeysJson;
        }
        return Task.CompletedTask;
    }
    public Task ConsumeAsync(Guid enrollmentCode)
    {
        // Only an approved session can be consumed, and clearing PendingKeysJson means the keys
        // cannot be read from the row again.
        if (Rows.TryGetValue(enrollmentCode, out var s) && s.Status == "approved")
        {
            s.Status = "consumed"; s.ConsumedAt = DateTime.UtcNow; s.PendingKeysJson = null;
        }
        return Task.CompletedTask;
    }
    public Task ExpireOldAsync()
    {
        // Expiry is inclusive here: ExpiresAt equal to now counts as expired, whereas ApproveAsync
        // needs ExpiresAt strictly later than now.
        foreach (var s in Rows.Values.Where(s => s.Status == "pending" && s.ExpiresAt <= DateTime.UtcNow)) s.Status = "expired";
        return Task.CompletedTask;
    }
}
