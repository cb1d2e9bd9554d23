namespace Alnorel.CyraVan.Core.LogAnalysis;

/// <summary>
/// Represents a single log entry parsed from the CyraVan log tables.
/// </summary>
public record LogEntry(
    string Database,
    DateTime Timestamp,
    string Level,
    string? Component,
    string? Logger,
    string Message,
    string? Exception);

/// <summary>
/// Represents a grouped aggregate of a specific log error across multiple occurrences.
/// Useful for reducing context window size when passing logs to an LLM.
/// </summary>
public record LogSummary(
    string Database,
    string Level,
    string? Component,
    string? Logger,
    string Message,
    string? Exception,
    int OccurrenceCount,
    DateTime FirstSeen,
    DateTime LastSeen);
/// <summary>
/// Contains the LLM suggestion for how to resolve a specific log issue.
/// </summary>
public record CodeFix(
    string Repository,
    string FilePath,
    string OriginalCodeSnippet,
    string? NewCodeSnippet,
    string Title,
    string? Explanation);

/// <summary>
/// Describes what happened while parsing model suggestions into actionable code fixes.
/// </summary>
public sealed class FixParseDiagnostics
{
    /// <summary>
    /// Setters are internal, so only code inside this assembly fills these values; callers
    /// elsewhere can only read the diagnostics.
    /// </summary>
    public string Outcome { get; internal set; }
    /// <summary>
    /// The counts are independent totals with no enforced relation between them; nothing here
    /// checks that accepted plus rejected candidates equals this number.
    /// </summary>
    public int CandidateCount { get; internal set; }
    public int AcceptedCount { get; internal set; }
    /// <summary>
    /// All counts start at zero and stay zero unless the parser increments them.
    /// </summary>
    public int MissingFileKeyCount { get; internal set; }
    public int UnknownFileKeyCount { get; internal set; }
    public int InvalidSnippetCount { get; internal set; }
    public int MalformedCandidateCount { get; internal set; }
}
