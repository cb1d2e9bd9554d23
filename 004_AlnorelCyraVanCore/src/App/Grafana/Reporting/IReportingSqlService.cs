/*
 * Declares a SQL query made for a user email that returns a string; currentOrgOnly defaults to
 * false.
 */
namespace Alnorel.CyraVan.Core.App.Grafana.Reporting;

public interface IReportingSqlService
{
    Task<string> QueryAsync(
        string userEmail,
        string sql,
        CancellationToken cancellationToken = default,
        bool currentOrgOnly = false);
}
