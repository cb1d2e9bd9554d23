using System;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

/// <summary>
/// The shared Online/Offline grading for the platform reporting views. A snapshot that landed within
/// <see cref="OnlineWithinSec"/> means Online; this file is the single place that grade is computed.
/// </summary>
public static class InstanceStatus
{
    /// <summary>Snapshot age (seconds) within which a workload is Online. A longer quiet spell means
    /// Offline.</summary>
    public const long OnlineWithinSec = 180;

    /// <summary>The grade for an instance/workload: Disabled when the instance is not enabled, Online when
    /// <paramref name="ageSeconds"/> is within <see cref="OnlineWithinSec"/>, otherwise Offline.</summary>
    public static string Grade(bool enabled, long? ageSeconds)
    {
        if (!enabled)
        {
            return "Disabled";
        }

        // A null age (no snapshot) grades Offline. The bound is inclusive: 180 is Online and 181
        // is Offline. Negative ages also grade Online.
        return ageSeconds.HasValue && ageSeconds.Value <= OnlineWithinSec ? "Online" : "Offline";
    }

    /// <summary>Human-readable age of the quiet spell — "12m" — only when the grade is Offline (empty for any
    /// other grade). An Offline row with no snapshot at all reads as the window going unanswered
    /// (e.g. "> 24h").</summary>
    public static string SinceLabel(string status, long? ageSeconds, TimeSpan window)
    {
        // This is an exact, case-sensitive match against the strings Grade returns.
        if (status != "Offline")
        {
            return string.Empty;
        }

        return ageSeconds.HasValue ? HumanizeAge(ageSeconds.Value) : OverWindowLabel(window);
    }

    /// <summary>Sort order for an instance inventory: Offline first, then Online, then everything
    /// else.</summary>
    public static int SortOrder(string status) => status switch
    {
        "Offline"  => 0,
        "Online"   => 1,
        _          => 2,
    };

    /// <summary>"47s" / "12m" / "3h" / "5d".</summary>
    public static string HumanizeAge(long seconds)
    {
        // Integer division truncates, so 119 gives "1m", 7199 gives "1h" and 172799 gives "1d".
        if (seconds < 60) return $"{seconds}s";
        if (seconds < 3600) return $"{seconds / 60}m";
        if (seconds < 86400) return $"{seconds / 3600}h";
        return $"{seconds / 86400}d";
    }

    /// <summary>
    /// Ceiling rounds partial units up: 90 minutes gives "&gt; 2h", exactly 24h gives "&gt; 1d" and
    /// 36h gives "&gt; 2d".
    /// </summary>
    public static string OverWindowLabel(TimeSpan window)
        => window.TotalHours < 24 ? $"> {Math.Ceiling(window.TotalHours):0}h" : $"> {Math.Ceiling(window.TotalDays):0}d";
}
