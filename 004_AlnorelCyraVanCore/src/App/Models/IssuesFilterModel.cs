namespace Alnorel.CyraVan.Core.App.Models;

/// <summary>
/// Filters of the issue lists; a null or false member adds no condition.
/// </summary>
public class IssuesFilterModel
{
    public string? SqlInstanceName { get; set; }
    public string? FilterText { get; set; }
    public Guid? PredicateId { get; set; }
    public string? Severity { get; set; }
    public bool ShowOnlyFlagged { get; set; }
    public bool ShowOnlyOpen { get; set; }
}
