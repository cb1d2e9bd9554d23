namespace Alnorel.CyraVan.Core.App.Models;

/// <summary>
/// A predicate with its issue count (issue lists) or its scope within a policy (policy view).
/// </summary>
public class PredicateIssueModel
{
    public Guid PredicateId { get; set; }
    public Guid ClientPredicateId { get; set; }
    public string? PredicateName { get; set; }
    public string? DisplayName { get; set; }
    public int IssueCount { get; set; }
    public string? IssueTitle { get; set; }
    public string? Severity { get; set; }
    public int Count { get; set; }
    public List<string> Tags { get; set; } = new();
    public bool Notify { get; set; }
    public string? ServerTag { get; set; }
    public string? ServerGroup { get; set; }
    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? Object { get; set; }
    public string? Source { get; set; }
    public bool Enabled { get; set; }
    public string? ClassName { get; set; }
}
