/*
 * Carries one stored predicate as a flat property bag, with no logic of its own. It holds server
 * tag, group, server, database, object and query fields, nine positional parameters, notification
 * settings and severity.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// A predicate row as stored (All_Predicates): Id is the client predicate id, PredicateId the
/// standard predicate it comes from.
/// </summary>
public class BasicPredicate
{
    public Guid Id { get; set; }
    public Guid PredicateId { get; set; }
    public string? ClassName { get; set; }
    public string? Name { get; set; }
    public string? DisplayName { get; set; }
    public string? ServerTag { get; set; }
    public string? ServerGroup { get; set; }
    public string? Server { get; set; }
    public string? Database { get; set; }
    public string? Object { get; set; }
    public string? Query { get; set; }
    public string? Parameter1 { get; set; }
    public string? Parameter2 { get; set; }
    public string? Parameter3 { get; set; }
    public string? Parameter4 { get; set; }
    public string? Parameter5 { get; set; }
    public string? Parameter6 { get; set; }
    public string? Parameter7 { get; set; }
    public string? Parameter8 { get; set; }
    public string? Parameter9 { get; set; }
    /// <summary>
    /// Notify is nullable and can stay unset, whereas Enabled defaults to false.
    /// </summary>
    public bool? Notify { get; set; }
    public bool Enabled { get; set; }
    /// <summary>
    /// DisplayProperties and Tags start as empty lists, so a fresh instance has empty lists rather
    /// than null.
    /// </summary>
    public List<string> DisplayProperties { get; set; } = new();
    public int? NotificationDelay { get; set; }
    public List<string> Tags { get; set; } = new();
    public string? Severity { get; set; }
    public string? IssueDescriptionTemplate { get; set; }
}
