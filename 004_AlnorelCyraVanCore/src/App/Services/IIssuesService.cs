using Dapper;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Compliance;
using System.IO.Compression;
using System.Security.Claims;

namespace Alnorel.CyraVan.Core.App.Services;

/// <summary>
/// Issue lifecycle: flagging, exclusion, closing, reopening, listing and auto-fix jobs.
/// </summary>
public interface IIssuesService
{
    /// <summary>
    /// Sets or clears the flag on one issue.
    /// </summary>
    Task Flag(Guid Id, bool flag);
    /// <summary>
    /// The optional scope arguments narrow which issues are counted; null leaves that scope open.
    /// </summary>
    Task<long> GetNumber(Guid Id, string? serverTags, string? serverGroupName, string? sqlInstance, string? databaseName, string? objectName);
    /// <summary>
    /// Uses the same scope arguments as GetNumber, so a count taken first matches what gets
    /// excluded.
    /// </summary>
    Task ExcludeIssue(Guid Id, string? serverTags, string? serverGroupName, string? sqlInstance, string? databaseName, string? objectName);
    Task<IEnumerable<Issue>> GetOpenIssuesAsync();
    Task<IEnumerable<Issue>> GetAllIssuesAsync();
        
    Task<Issue> GetIssueAsync(Guid issueId);
    /// <summary>
    /// user may be null; notes are stored with the close.
    /// </summary>
    Task CloseIssueAsync(Guid issueId, string notes, ClaimsPrincipal? user);
    /// <summary>
    /// Closes every issue matching the filter, not only one page of it.
    /// </summary>
    Task CloseIssuesAsync(IssuesFilterModel filter, ClaimsPrincipal? user);
    Task CloseIssuesAsync(IEnumerable<Guid> ids, ClaimsPrincipal? user);

    /// <summary>
    /// Closes the matching issue(s) without going through the user-facing CloseIssueAsync path.
    /// Sets ProcessedBy to DISABLED_PREDICATES_USER and cascades Processed/Closed dates with Notes=null.
    /// Transitions the issue to ClosedWithDisabledPredicate terminal status.
    /// </summary>
    /// <remarks>
    /// The exclusion-linger filter (p.DateEnabled &lt; i.CreatedAt) means disabled-then-re-enabled
    /// predicates DO receive clean-bill-aged closes.
    /// </remarks>
    Task CloseIssueByExclusionEngineAsync(Guid Id, string? serverTags, string? serverGroupName, string? sqlInstance, string? databaseName, string? objectName, System.Security.Claims.ClaimsPrincipal user);

    /// <summary>
    /// Reopens one closed issue by id.
    /// </summary>
    Task ReopenIssueAsync(Guid issueId);

    Task InsertIssueAsync(Issue issue);
    Task UpdateIssueAsync(Issue issue);

    /// <summary>
    /// Paged query; startIndex and count pick the window out of the filtered set.
    /// </summary>
    Task<IEnumerable<Issue>> GetIssuesAsync(int startIndex, int count, IssuesFilterModel filter, CancellationToken cancellationToken);
    /// <summary>
    /// Overload without cancellation for callers that cannot pass a token.
    /// </summary>
    Task<long> CountAsync(IssuesFilterModel filter);
    Task<long> CountAsync(IssuesFilterModel filter, CancellationToken cancellationToken);
    Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithIssuesAsync(IssuesFilterModel filter);
    /// <summary>
    /// Returns null when the issue has no auto-fix job file.
    /// </summary>
    Task<string?> GetIssueAutoFixJobFile(Issue issue);
    Task<string?> GetPredicateAutoFixJobFile(
        string predicateName
    );

    /// <summary>
    /// Creates auto-fix jobs for all issues matching the filter.
    /// </summary>
    Task CreateAutoFixJobForIssues(IssuesFilterModel filter);

    /// <summary>
    /// Creates an auto-fix job for a specific issue without changing its status.
    /// Returns the created job ID, or null if no auto-fix is available.
    /// </summary>
    Task<Guid?> CreateAutoFixJobForIssue(Issue issue);

    /// <summary>
    /// Retrieves the policy evaluation results for a given evaluation ID.
    /// </summary>
    /// <param name="evalId"></param>
    /// <returns></returns>
    Task<PolicyEvaluationResult> GetPolicyEvaluationResultsAsync(Guid evalId);
    /// <summary>
    /// The timezone is used to format times inside the attachment; null comes back when the issue
    /// has none.
    /// </summary>
    Task<byte[]?> GetIssueAttachmentIfPresentAsync(Issue issue, string timezone);
        
    // Issue Notification
    Task SyncUnlicensedInstanceIssuesAsync();
    /// <summary>
    /// Issues selected to be notified.
    /// </summary>
    Task<IEnumerable<Issue>> GetIssuesToNotifyAsync();
}
