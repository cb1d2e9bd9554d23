using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Core's mechanism for tightly coordinating an agent key rotation with the agent over SignalR.
/// </summary>
/// <remarks>
/// The rotation HOOKS are decoupled (the <see cref="ApiKeyRotationBackgroundService"/> fires
/// <c>OnRotated</c> after the DB commit; ManagerMain's handler does the actual work), so that logic
/// can grow without touching the mechanism. ONLY the mechanism lives here: resolving the always-on
/// connection and driving the begin → rotate → {ack, watchdog} run. The concrete impl
/// (<c>AgentRotationDispatcher</c>) lives in Core but is a Transient registered in the API host — the
/// same pattern as agent key generation (<c>ReferenceKeyLookup</c> in Core, keyring in Main), so the
/// mechanism implementation co-locates with the host infrastructure it depends on (<c>IAgentRpcClient</c>).
/// </remarks>
public interface IAgentRotationDispatcher
{
    /// <summary>
    /// Sends the prefix + new spare keys over the agent's always-on connection and waits for the ack
    /// (or a watchdog timeout). Retries are internal to the send port; recovery (exec-server restart)
    /// is handled agent-side.
    /// </summary>
    Task<(bool Success, string Error)> SendRotateKeyAndWaitAsync(
        string orgName,
        string agentName,
        string currentKeyPrefix,
        string newSpareKey,
        TimeSpan timeout,
        CancellationToken ct = default);
}
