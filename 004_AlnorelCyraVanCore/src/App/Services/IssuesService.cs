/*
 * Wraps the issue repository and adds its own rules for reading issues and building autofix jobs.
 * Every method that returns issues passes them through IssueDescriptionResolver, which replaces $
 * tokens in each Description in memory, so callers see resolved text while the stored text stays
 * unchanged. Close operations take the acting user's id from the NameIdentifier claim. For
 * autofix, the predicate name is read from the issue's EvaluationResultData JSON and used to load
 * a .sql file from the PredicatesAutoFixFolder setting. Its tokens are filled in, and the script
 * is wrapped in a one-time ExecuteQuery job.
 */
using System.Security.Claims;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Enums;
using Alnorel.CyraVan.Core.App.Models;
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Services;

public class IssuesService : IIssuesService
{
    private readonly IConfiguration _configuration;
    private readonly IPolicyRepository _policyRepository;
    private readonly IIssuesRepository _issuesRepository;
    private readonly IServersRepository _serversRepository;
    private readonly IJobsService _jobsService;

    public IssuesService(IConfiguration configuration, IPolicyRepository policyRepository, IIssuesRepository issuesRepository, IServersRepository serversRepository, IJobsService jobsService)
    {
        _configuration = configuration;
        _policyRepository = policyRepository;
        _issuesRepository = issuesRepository;
        _serversRepository = serversRepository;
        _jobsService = jobsService;
    }
    public Task CloseIssueAsync(Guid issueId, string notes, ClaimsPrincipal user)
    {
        // FindFirstValue returns null when the user has no NameIdentifier claim, and that null is
        // passed on as the closing user.
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return _issuesRepository.CloseIssueAsync(issueId, notes, userId);
    }

    public Task CloseIssuesAsync(IssuesFilterModel filter, ClaimsPrincipal user)
    {
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return _issuesRepository.CloseIssuesAsync(filter, userId);
    }

    public Task CloseIssuesAsync(IEnumerable<Guid> ids, ClaimsPrincipal user)
    {
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return _issuesRepository.CloseIssuesAsync(ids, userId);
    }

    public async Task<IEnumerable<Issue>> GetAllIssuesAsync()
    {
        // Resolve $ tokens from the stored EvaluationResultData. Read-only; nothing is persisted.
        var issues = await _issuesRepository.GetAllAsync();
        ResolveDescriptions(issues);
        return issues;
    }

    public async Task<Issue?> GetIssueAsync(Guid issueId)
    {
        // Resolve $ tokens from the stored EvaluationResultData. Read-only; nothing is persisted.
        var issue = await _issuesRepository.GetAsync(issueId);
        // A null issue passes straight through, because the resolver returns at once for null.
        ResolveDescriptions(issue);
        return issue;
    }

    public async Task<IEnumerable<Issue>> GetOpenIssuesAsync()
    {
        var issues = await _issuesRepository.GetAllOpenAsync();

        ResolveDescriptions(issues);

        return issues;
    }

    public Task ReopenIssueAsync(Guid issueId)
    {
        return _issuesRepository.ReopenIssueAsync(issueId);
    }

    public Task<IEnumerable<PredicateIssueModel>> GetPredicatesWithIssuesAsync(IssuesFilterModel filter)
    {
        return _issuesRepository.GetPredicatesWithIssuesAsync(filter);
    }

    public async Task<IEnumerable<Issue>> GetIssuesAsync(int startIndex, int count, IssuesFilterModel filter,CancellationToken cancellationToken)
    {
        // startIndex and count page through the filtered issues; CreateAutoFixJobForIssues passes
        // 0 and int.MaxValue to get all of them.
        var issues = await _issuesRepository.GetAllAsync(startIndex, count, filter,cancellationToken);
        ResolveDescriptions(issues);
        return issues;
    }

    public Task<long> CountAsync(IssuesFilterModel filter)
    {
        // For callers that have no token; this count cannot be cancelled.
        return _issuesRepository.CountAsync(filter, CancellationToken.None);
    }

    public Task<long> CountAsync(IssuesFilterModel filter, CancellationToken cancellationToken)
    {
        return _issuesRepository.CountAsync(filter, cancellationToken);
    }

    public Task InsertIssueAsync(Issue issue)
    {
        return _issuesRepository.InsertAsync(issue);
    }

    public async Task InsertIssueIfNotExistsAsync(Issue issue)
    {
        // Duplicates are checked in memory against open issues only. An open issue with the same
        // Title, SqlInstance and ServerId blocks the insert, but a closed one does not.
        var existingIssues = await GetOpenIssuesAsync();

        var foundIssue = existingIssues
            .FirstOrDefault(i => i.Title == issue.Title && i.SqlInstance == issue.SqlInstance && i.ServerId == issue.ServerId);

        if (foundIssue == null)
        {
            await _issuesRepository.InsertAsync(issue);
        }
    }

    public Task ExcludeIssue(Guid Id, string serverTags, string serverGroupName, string sqlInstance, 
        string databaseName, string objectName)
    {
        return _issuesRepository.AddExclusion(Id, serverTags, serverGroupName, sqlInstance, databaseName, objectName);
    }

    public Task<long> GetNumber(Guid Id, string serverTags, string serverGroupName, string sqlInstance, 
        string databaseName, string objectName)
    {
        return _issuesRepository.GetIssueNumber(Id, serverTags, serverGroupName, sqlInstance, databaseName, objectName);
    }

    public async Task Flag(Guid Id, bool flag)
    {
        await _issuesRepository.Flag(Id, flag);
    }

    public async Task UpdateIssueAsync(Issue issue)
    {
        await _issuesRepository.UpdateAsync(issue);
    }

    public Task CloseIssueByExclusionEngineAsync(Guid id, string serverTags, string serverGroupName, string sqlInstance, string databaseName, string objectName, ClaimsPrincipal user)
    {
        var userId = user.FindFirstValue(ClaimTypes.NameIdentifier);
        return _issuesRepository.CloseIssueByExclusionEngineAsync(id, serverTags, serverGroupName, sqlInstance, databaseName, objectName, userId);
    }

    public async Task<string?> GetIssueAutoFixJobFile(Issue issue)
    {
        string? fixFileContents = null;

        // A null issue, or one without evaluation data, returns null without any parsing.
        if (issue != null && !string.IsNullOrWhiteSpace(issue.EvaluationResultData))
        {
            // get predicate from issue
            using JsonDocument document = JsonDocument.Parse(issue.EvaluationResultData);
            JsonElement root = document.RootElement;

            // Access elements directly
            JsonElement source = root.GetProperty("Source");
            JsonElement values = source.GetProperty("Values");

            // GetProperty throws KeyNotFoundException if Source, Values, Predicate or Name is
            // missing, and Parse throws on malformed JSON, so such payloads make the call fail
            // instead of returning null.
            JsonElement predicate = root.GetProperty("Predicate");
            JsonElement nameValue = predicate.GetProperty("Name");
            string predicateName = nameValue.GetString();

            fixFileContents = await GetPredicateAutoFixJobFile(predicateName);

            if (fixFileContents != null)
            {
                var converted = JsonHelper.DeserializeAndFlatten(issue.EvaluationResultData);

                // Tokens in the script are filled from the flattened evaluation data through
                // ReplaceSqlTokens; this step is skipped when no script exists.
                fixFileContents = StringHelper.ReplaceSqlTokens(fixFileContents, converted);
            }
        }

        return fixFileContents;
    }

    public async Task<string?> GetPredicateAutoFixJobFile(string predicateName)
    {
        string? fixFileContents = null;

        string? predicatesAutoFixFolder = _configuration["PredicatesAutoFixFolder"];

        if (!string.IsNullOrWhiteSpace(predicatesAutoFixFolder))
        {
            // For a predicate named "MyCheck" this looks for MyCheck.sql directly inside the
            // configured folder; with no folder set or no such file, the result is null.
            var fixFilePath = Path.Combine(predicatesAutoFixFolder, $"{predicateName}.sql");

            if (File.Exists(fixFilePath))
            {
                fixFileContents = await File.ReadAllTextAsync(fixFilePath);
            }
        }

        return fixFileContents;
    }

    public async Task CreateAutoFixJobForIssues(IssuesFilterModel filter)
    {
        List<Job> jobs = new List<Job>();

        // Issues that already have a JobId are skipped. An issue without a script makes
        // InternalCreateJobForAutofix throw, which stops the loop, so no job from the batch is
        // inserted.
        foreach (var issue in await GetIssuesAsync(0, int.MaxValue, filter,CancellationToken.None))
        {
            if (issue.JobId == null)
            {
                var fixJob = await InternalCreateJobForAutofix(issue);

                // Jobs built for issues with an empty ServerId are dropped.
                if (fixJob.ServerId != Guid.Empty)
                {
                    jobs.Add(fixJob);
                }
            }
        }

        await _jobsService.InsertJobsAsync(jobs);
    }

    public async Task<Guid?> CreateAutoFixJobForIssue(Issue issue)
    {
        try
        {
            // The job is built before the server check, so a missing script throws even when the
            // server no longer exists.
            Job fixJob = await InternalCreateJobForAutofix(issue);

            // The job is inserted only when the issue's server is found; otherwise null is
            // returned and nothing is saved.
            if (await _serversRepository.GetAsync(issue.ServerId) != null)
            {
                await _jobsService.InsertJobAsync(fixJob);

                return fixJob.Id;
            }

            return null;
        }
        catch (Exception)
        {
            // Rethrows the same exception with its original stack trace.
            throw;
        }
        



    }

    private async Task<Job> InternalCreateJobForAutofix(Issue issue)
    {
        var jobParameter = await GetIssueAutoFixJobFile(issue);

        if (string.IsNullOrWhiteSpace(jobParameter))
        {
            throw new InvalidOperationException("No autofix script is available for this issue.");
        }

        // The script is sent as JSON under the property "sc", e.g. {"sc":"SELECT 1"}.
        var fixParameters = new
        {
            sc = jobParameter
        };

        var serialized = JsonSerializer.Serialize(fixParameters);

        // Title "T", instance "S" and database "D" give "Fix job T for server S and database D";
        // with no database the name ends in a trailing space.
        var name = $"Fix job {issue.Title} for server {issue.SqlInstance} ";
        if (!String.IsNullOrEmpty(issue.DatabaseName))
            name += $"and database {issue.DatabaseName}";

        // Schedule is set without new, so the values go onto the Schedule object the Job already
        // holds; the job runs once, five minutes after creation, in UTC.
        var fixJob = new Job
        {
            Parameters = serialized,
            ServerId = issue.ServerId,
            JobType = JobTypeEnum.ExecuteQuery,
            IssueId = issue.Id,
            Name = name,
            Enabled = true,
            Schedule =
            {
                ScheduleType = ScheduleTypeEnum.OneTime,
                StartDate = DateTime.UtcNow.AddMinutes(5),
                Name = ""
            }
        };

        return fixJob;
    }
    public async Task<PolicyEvaluationResult?> GetPolicyEvaluationResultsAsync(Guid evalId)
    {

        return await _issuesRepository.GetPolicyEvaluationResultsAsync(evalId);
    }

    public async Task<byte[]?> GetIssueAttachmentIfPresentAsync(Issue issue, string timezone)
    {
        if (issue.EvaluationResultId != null)
        {
            var evaluationAttachment = await _issuesRepository.GetEvaluationAttachmentAsync((Guid)issue.EvaluationResultId, timezone);

            // A stored graph is returned as it is. An attachment without a graph gets the
            // placeholder image, read from a path relative to the current directory. No
            // attachment, or no evaluation result id, gives null.
            if (evaluationAttachment?.IssueGraph != null)
            {
                return evaluationAttachment.IssueGraph;
            }
            else if (evaluationAttachment != null)
            {
                return await File.ReadAllBytesAsync(Path.Combine("wwwroot", "img", "graph_placeholder.png"));
            }
        }

        return null;
    }

    public async Task SyncUnlicensedInstanceIssuesAsync()
    {
        await _issuesRepository.SyncUnlicensedInstanceIssuesAsync();
    }

    public async Task<IEnumerable<Issue>> GetIssuesToNotifyAsync()
    {
        var issues = await _issuesRepository.GetAllToNotifyAsync();
        ResolveDescriptions(issues);
        return issues;
    }

    /// <summary>Resolve $ tokens in many descriptions in one pass (used by the list read paths).</summary>
    private static void ResolveDescriptions(IEnumerable<Issue> issues)
    {
        // Each issue is changed in place, so the collection returned to the caller carries the
        // resolved descriptions.
        foreach (var issue in issues)
        {
            IssueDescriptionResolver.Resolve(issue);
        }
    }

    /// <summary>Resolve $ tokens in a single description (used by the single-issue read paths).</summary>
    private static void ResolveDescriptions(Issue issue)
    {
        IssueDescriptionResolver.Resolve(issue);
    }
}
