/*
 * Issue storage on top of the generic Guid-keyed repository. It covers the issue lifecycle:
 * flagging, closing one issue, closing by filter or by id list, closing through the exclusion
 * engine, and reopening. Paged listing takes a start index, a count and an IssuesFilterModel, and
 * CountAsync takes the same filter model; both also take a CancellationToken. Other calls track
 * notification, record exclusions, and read policy evaluation results, attachments and compliance
 * tables.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IIssuesRepository : IRepository<Issue, Guid>
    {
        Task Flag(Guid Id, bool flag);
        Task<IEnumerable<Issue>> GetAllOpenAsync();
        Task<IEnumerable<Issue>> GetAllToNotifyAsync();
        Task CloseIssueAsync(Guid id, string note, string userId);
        /// <summary>
        /// The two bulk overloads differ only in how issues are chosen, by filter model or by
        /// explicit id list, and both record the closing user id.
        /// </summary>
        Task CloseIssuesAsync(IssuesFilterModel filter, string userId);
        Task CloseIssuesAsync(IEnumerable<Guid> ids, string userId);
        /// <summary>
        /// Takes the same five scope values as AddExclusion and GetIssueNumber (server tag, group
        /// name, instance, database, object), plus the closing user id.
        /// </summary>
        Task CloseIssueByExclusionEngineAsync(Guid id, string serverTag, string serverGroupName, 
            string sqlInstance, string databaseName, string objectName, string userId);
        Task ReopenIssueAsync(Guid id);

        Task<IEnumerable<Issue>> GetAllAsync(int startIndex, int count, IssuesFilterModel filter,
            CancellationToken cancellationToken);
        Task<long> CountAsync(IssuesFilterModel filter, CancellationToken cancellationToken);
        Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithIssuesAsync(IssuesFilterModel filter);
        Task SetNotifiedAsync(IEnumerable<Guid> ids);
        Task AddExclusion(Guid Id, string serverTags, string serverGroupName, string sqlInstance, 
            string databaseName, string objectName);

        Task<long> GetIssueNumber(Guid Id, string serverTags, string serverGroupName, string sqlInstance,
            string databaseName, string objectName);
        /// <summary>
        /// The evaluation id is nullable.
        /// </summary>
        Task<PolicyEvaluationResult> GetPolicyEvaluationResultsAsync(Guid? evalId);

        /// <summary>
        /// Gets the policy evaluation results stored in compliance history.
        /// </summary>
        Task<IEnumerable<PolicyEvaluationResult>> GetAllPolicyEvaluationResultsAsync();
        Task<IEnumerable<PolicyEvaluationResult>> GetPolicyEvaluationResultsForPredicatesAsync(List<string> predicateNames);

        Task<List<Dictionary<string, object>>> RetrieveComplianceTableAsync(string tableName);
 
        Task<Issue> GetIssueFromEvaluationAsync(Guid evaluationResultId);

        Task UpdateEvaluationAttachmentAsync(PolicyEvaluationAttachment attachment);

        /// <summary>
        /// Reading an attachment takes a timezone string as well as the evaluation result id, while
        /// UpdateEvaluationAttachmentAsync takes only the attachment.
        /// </summary>
        Task<PolicyEvaluationAttachment> GetEvaluationAttachmentAsync(Guid evaluationResultId, string timezone);

        /// <summary>
        /// Takes no arguments, so its scope comes from the repository instance itself, such as the
        /// connection that IIssuesRepositoryFactory creates it with.
        /// </summary>
        Task SyncUnlicensedInstanceIssuesAsync();
    }
}
