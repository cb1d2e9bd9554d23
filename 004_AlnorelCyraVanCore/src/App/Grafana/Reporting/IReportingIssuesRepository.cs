using Alnorel.CyraVan.Core.Compliance;

namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

/// <summary>
/// Reporting queries over issues that run per organization and merge the rows into one string
/// result.
/// </summary>
public interface IReportingIssuesRepository
{
    /// <summary>
    /// Issues broken down by predicate, severity, and status.
    /// Each row: [PredicateId, PredicateName, Critical, High, Medium, Low, Open, Processed, Closed]
    /// Results are merged per predicate across orgs.
    /// </summary>
    Task<string> ByPredicateAsync(
        IReadOnlyList<Organization> organizations,
        string instance,
        CancellationToken ct = default);

    /// <summary>
    /// Issues broken down by tag and severity.
    /// Each row: [Tag, Critical, High, Medium, Low]
    /// Results are merged per tag across orgs.
    /// </summary>
    Task<string> ByTagAsync(
        IReadOnlyList<Organization> organizations,
        string instance,
        CancellationToken ct = default);

    /// <summary>
    /// Daily issue counts bucketed by CreatedAt date.
    /// Series: Critical, High, Medium, Low, Total.
    /// Each row: [Date, Critical, High, Medium, Low, Total]
    /// New issues table rows summed per date across orgs.
    /// </summary>
    Task<string> DailyTrendAsync(
        IReadOnlyList<Organization> organizations,
        DateTime from,
        DateTime to,
        string instance,
        CancellationToken ct = default);
}
