using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Alnorel.CyraVan.Core.App.Entities;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Planned API-key rotation. Finds keys that have been active longer than the configured threshold
/// (KeyRotation:ThresholdDays), generates a spare key, has the agent rotate to that spare,
/// and revokes the old primary only once the agent confirms the rotation.
/// </summary>
public class KeyRotationJob
{
    /// <summary>
    /// Config keys: KeyRotation:DebugThresholdMinutes overrides ThresholdDays (default 7).
    /// RevokedRetentionDays defaults to 30 and RetryDelaySeconds to 30. The ack timeout is fixed at
    /// 60 seconds.
    /// </summary>
    private readonly IAgentApiKeyService _keyService;
    private readonly IAgentRotationDispatcher _dispatcher;
    private readonly ILogger<KeyRotationJob> _logger;

    private readonly TimeSpan _threshold;
    private readonly TimeSpan _ackTimeout;
    private readonly TimeSpan _retention;
    private readonly TimeSpan _retryDelay;

    // Total rotation attempts per key (the initial send plus retries) when the agent sends no reply.
    private const int MaxAttempts = 3;

    // Outcomes where the OLD key is known to still be the (sole) working credential on the agent,
    // so the spare we created is guaranteed never to have been stored – safe to revoke and retry.
    private static readonly HashSet<string> SpareNotStoredReasons = new(StringComparer.Ordinal)
    {
        "agent_not_connected",          // rejected before the spare ever leaves the server
        "rotation_already_pending",     // an earlier attempt is still pending; nothing of ours was sent
        "prefix_mismatch",              // agent confirmed: its connection still authenticates with it, not the spare
        "no_backup",                    // agent confirmed: its connection still authenticates with it, not the spare
    };

    /// <summary>
    /// Reasons that count as "no answer yet", so another attempt may help. Any other reason stops
    /// retrying. A null reason is treated like a timeout.
    /// </summary>
    private static bool IsNoReply(string? reason) =>
        reason is null or "timeout" or "send_failed" or "http_error" or "agent_not_connected"
            or "rotation_already_pending" || reason.StartsWith("api_error_", StringComparison.Ordinal);

    public KeyRotationJob(
        IAgentApiKeyService keyService,
        IAgentRotationDispatcher dispatcher,
        IConfiguration configuration,
        ILogger<KeyRotationJob> logger)
    {
        _keyService = keyService;
        _dispatcher = dispatcher;
        _logger = logger;

        // When present, the minutes value wins over ThresholdDays and is logged as a warning on
        // startup.
        int? minutes = configuration.GetValue<int?>("KeyRotation:DebugThresholdMinutes");
        if (minutes.HasValue)
        {
            _threshold = TimeSpan.FromMinutes(minutes.Value);
            _logger.LogWarning("KeyRotationJob: using DEBUG threshold of {Minutes} minute(s).", minutes.Value);
        }
        else
        {
            _threshold = TimeSpan.FromDays(configuration.GetValue("KeyRotation:ThresholdDays", 7));
        }

        _ackTimeout = TimeSpan.FromSeconds(60);
        _retention = TimeSpan.FromDays(configuration.GetValue("KeyRotation:RevokedRetentionDays", 30));
        _retryDelay = TimeSpan.FromSeconds(configuration.GetValue("KeyRotation:RetryDelaySeconds", 30));
    }

    /// <summary>One rotation cycle: rotate every key active past the threshold, then purge old revoked keys.</summary>
    public async Task ExecuteAsync()
    {
        _logger.LogInformation("KeyRotationJob: starting rotation cycle (threshold={Threshold}).", _threshold);

        var eligible = (await _keyService.GetKeysEligibleForRotationAsync(_threshold)).ToList();

        // The purge of old revoked keys also runs only when at least one key was eligible.
        if (!eligible.Any())
        {
            _logger.LogInformation("KeyRotationJob: no keys eligible for rotation.");
            return;
        }

        foreach (var key in eligible)
        {
            // Keys rotate one after another. Each may wait through up to MaxAttempts acks plus
            // retry delays, roughly 3×60s + 2×30s = 4 minutes with the defaults.
            await RotateKeyAsync(key);
        }

        var purged = await _keyService.DeleteRevokedKeysOlderThanAsync(_retention);
        if (purged > 0)
        {
            _logger.LogInformation(
                "KeyRotationJob: removed {Count} revoked keys older than {Days} days.",
                purged, _retention.TotalDays);
        }
    }

    private async Task RotateKeyAsync(AgentApiKey key)
    {
        var label = $"{key.OrgName}/{key.AgentName}";
        _logger.LogInformation(
            "KeyRotationJob: processing key {Prefix} for agent {Label}.",
            key.KeyPrefix, label);

        try
        {
            // Rotation requires another active key for the agent: refusing here is what prevents the
            // "both revoked" dead end.
            var activeKeys = (await _keyService.GetKeysByOrgAndAgentAsync(key.OrgName, key.AgentName))
                .Where(k => k.IsActive && k.Id != key.Id).ToList();

            if (!activeKeys.Any())
            {
                _logger.LogWarning(
                    "KeyRotationJob: no backup key found for agent {Label} (primary prefix={Prefix}) – skipping rotation.",
                    label, key.KeyPrefix);
                return;
            }

            // Generate the spare key and persist it immediately. It stays ACTIVE unless the agent reports
            // that it was never stored: if the agent already stored it but the response was lost, revoking it
            // here would lock the agent out.
            var newSpareKey = await _keyService.CreateKeyAsync(
                key.OrgName, key.AgentName, label: "Spare – auto-rotation");

            // Only a prefix of at most 8 characters is logged, never the full spare key.
            var sparePrefix = newSpareKey[..Math.Min(8, newSpareKey.Length)];
            _logger.LogInformation(
                "KeyRotationJob: generated new spare key (prefix={Prefix}) for agent {Label}.",
                sparePrefix, label);

            // Up to MaxAttempts: the initial send plus retries, all reusing the SAME spare so a retry
            // the agent answers with "already_applied" is recognized as a success.
            var inconclusive = false;
            string? reason = null;
            // Each attempt ends one of three ways: confirmed (revoke the old key), spare never
            // stored (revoke the spare), or unknown. An unknown result retries only while the
            // reason is a no-reply one.
            for (int attempt = 1; attempt <= MaxAttempts; attempt++)
            {
                if (attempt > 1)
                {
                    // No delay before the first attempt. With the default 3 attempts there are 2
                    // delays.
                    await Task.Delay(_retryDelay);
                }

                var (confirmed, outcomeReason) = await _dispatcher.SendRotateKeyAndWaitAsync(
                    key.OrgName, key.AgentName, key.KeyPrefix, newSpareKey, _ackTimeout);
                reason = outcomeReason;

                if (confirmed)
                {
                    // Verified: the spare now authenticates the configuration. Safe to retire the old primary.
                    await _keyService.RevokeKeyAsync(key.Id);
                    _logger.LogInformation(
                        "KeyRotationJob: rotation complete for agent {Label}{AlreadyApplied}. Old key {Prefix} revoked.",
                        label, reason == "already_applied" ? " (confirmed on retry)" : "", key.KeyPrefix);
                    return;
                }

                // The spare was never stored: the configuration still uses the old key, so the spare is
                // unusable by definition. Revoke it and retry next cycle.
                if (!inconclusive && reason != null && SpareNotStoredReasons.Contains(reason))
                {
                    // The spare is looked up through its plaintext value because CreateKeyAsync
                    // returns only the key string, not its Id.
                    var sparePendingRevocation = await _keyService.ValidateKeyAsync(newSpareKey);
                    if (sparePendingRevocation != null)
                        await _keyService.RevokeKeyAsync(sparePendingRevocation.Id);

                    _logger.LogWarning(
                        "KeyRotationJob: rotation failed for agent {Label} – reason={Reason}. Spare {SparePrefix} revoked; will retry next cycle.",
                        label, reason, sparePrefix);
                    return;
                }

                inconclusive = true;
                if (!IsNoReply(reason))
                    break; // a definitive non-timeout reply – further retries cannot produce a new answer

                _logger.LogWarning(
                    "KeyRotationJob: no reply to rotation attempt {Attempt}/{Max} for agent {Label} – reason={Reason}.",
                    attempt, MaxAttempts, label, reason ?? "timeout");
            }

            // The outcome is unknown: the agent may be holding EITHER the old key or the spare we just
            // created. Revoking either one risks locking it out, so BOTH stay active.
            _logger.LogError(
                "KeyRotationJob: rotation outcome unknown for agent {Label} (last reason={Reason}). Keys {OldPrefix} (old primary) and {SparePrefix} (spare) both left active because the agent may hold either; revoke the one the agent does not use once confirmed.",
                label, reason ?? "timeout", key.KeyPrefix, sparePrefix);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed so one agent's failure does not stop rotation of the
            // remaining keys.
            _logger.LogError(ex, "KeyRotationJob: unexpected error rotating key for agent {Label}.", label);
        }
    }
}
