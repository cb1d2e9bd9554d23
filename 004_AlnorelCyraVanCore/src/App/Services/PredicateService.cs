/*
 * Manages stored predicates through the predicate repository and builds previews that evaluate one
 * edited predicate against live data without saving it. For a preview, the organization is loaded
 * and the policy is assembled from the service's own connection and the organization's connection.
 * The target predicate group is then located, the edits are applied to the loaded copy, and the
 * policy is cut down to that group and its data sets before evaluation. Preview results can be
 * narrowed by a free-text term matched against the result fields. Updates copy editable fields
 * onto the stored record before writing it back.
 */
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.Util;
using Alnorel.CyraVan.Core.Compliance;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class PredicateService : IPredicateService
    {
        /// <summary>
        /// Thrown by the preview when the matched predicate is not a DefaultPredicate, the only
        /// type whose fields ApplyPreviewEdits can set.
        /// </summary>
        private const string BasicPredicatePreviewNotSupportedMessage = "Preview is only available for basic predicates.";
        private readonly IPredicateRepository _predicateRepository;
        private readonly IOrganizationsRepository _organizationsRepository;
        /// <summary>
        /// Connection for the standard policy store, resolved once in the constructor;
        /// organization-specific policies come from the organization's own connection in
        /// LoadPreviewPolicy.
        /// </summary>
        private readonly SqlConnectionInfo _connectionInfo;
        private readonly IConfiguration _configuration;
        private readonly ILogger<PredicateService> _logger;

        public PredicateService(IPredicateRepository predicateRepository, IOrganizationsRepository organizationsRepository, ILogger<PredicateService> logger, IConfiguration configuration)
        {
            _predicateRepository = predicateRepository;
            _organizationsRepository = organizationsRepository;
            _configuration = configuration;
            // The local connection string is the default; inside a container it is replaced by the
            // value of the mssql_cyravanapp_connection_string configuration key.
            _connectionInfo = new SqlConnectionInfo(configuration.GetConnectionString("DefaultConnection"));

            // Only the exact string "true" switches to the container key; any other value or an
            // unset variable keeps DefaultConnection.
            if (Environment.GetEnvironmentVariable("DOTNET_RUNNING_IN_CONTAINER") == "true")
            {
                _connectionInfo = new SqlConnectionInfo(_configuration["mssql_cyravanapp_connection_string"]);
            }
            _logger = logger;
        }

        public Task<Entities.BasicPredicate> GetPredicate(Guid Id)
        {
            return _predicateRepository.GetPredicate(Id);
        }

        public Task<Entities.BasicPredicate> GetPredicateByPredicateId(Guid? predicateId)
        {
            return _predicateRepository.GetPredicateByPredicateId(predicateId);
        }

        public Task PredicateChange(Guid Id, bool enabled)
        {
            return _predicateRepository.PredicateChange(Id, enabled);
        }

        public Task PredicateNotify(Guid Id, bool notify)
        {
            return _predicateRepository.PredicateNotify(Id, notify);
        }

        /// <summary>
        /// Evaluates predicateInfo as edited, without writing it anywhere. It throws on an empty
        /// policy id, a null predicate, a missing organization or policy, or an unmatched
        /// predicate, and throws NotSupportedException for a non-default predicate type.
        /// maxResults, the filter and cancellation are passed on to the policy's preview
        /// evaluation.
        /// </summary>
        public async Task<IReadOnlyList<EvaluationResult>> PreviewPredicateAsync(
            Guid policyId,
            int organizationId,
            Entities.BasicPredicate predicateInfo,
            int maxResults = 25,
            string? filterText = null,
            CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (policyId == Guid.Empty)
            {
                throw new ArgumentException("Policy id is required.", nameof(policyId));
            }

            if (predicateInfo == null)
            {
                throw new ArgumentNullException(nameof(predicateInfo));
            }

            var organization = await _organizationsRepository.GetAsync(organizationId);
            cancellationToken.ThrowIfCancellationRequested();

            if (organization == null)
            {
                throw new InvalidOperationException("The current organization could not be loaded.");
            }

            var policy = LoadPreviewPolicy(policyId, organization);
            cancellationToken.ThrowIfCancellationRequested();

            if (policy == null)
            {
                throw new InvalidOperationException("The policy preview data could not be loaded.");
            }

            // The first pass looks for the group holding a predicate whose ClientId equals
            // predicateInfo.Id, or whose Id equals its PredicateId. With no match, FirstOrDefault
            // yields a default pair whose Key is null, which the blank-key checks below catch.
            var predicateGroup = policy.Predicates.FirstOrDefault(group => group.Value.Any(predicate => MatchesPredicate(predicate, predicateInfo)));

            if (string.IsNullOrWhiteSpace(predicateGroup.Key))
            {
                // Falls back to an exact, case-sensitive name match when neither id matches
                // anything in the loaded policy.
                predicateGroup = policy.Predicates.FirstOrDefault(group => group.Value.Any(predicate =>
                    string.Equals(predicate.Name, predicateInfo.Name, StringComparison.Ordinal)));
            }

            if (string.IsNullOrWhiteSpace(predicateGroup.Key))
            {
                throw new InvalidOperationException("The predicate could not be found in the specified policy.");
            }

            // Only same-name predicates in the group are kept, so the others in the group are not
            // evaluated. A group found by id whose predicate carries a different name yields an
            // empty list, and the null source then reaches the NotSupportedException below.
            var predicates = predicateGroup.Value
                .Where(predicate => string.Equals(predicate.Name, predicateInfo.Name, StringComparison.Ordinal))
                .ToList();

            // Prefers the id-matched predicate among the same-name ones and otherwise takes the
            // first of them.
            var sourcePredicate = predicates.FirstOrDefault(predicate => MatchesPredicate(predicate, predicateInfo))
                ?? predicates.FirstOrDefault();

            // This also rejects a null source, since null never matches a type pattern.
            if (sourcePredicate is not DefaultPredicate predicate)
            {
                throw new NotSupportedException(BasicPredicatePreviewNotSupportedMessage);
            }

            // The edits go onto the predicate object inside the freshly loaded policy, so the
            // evaluation below sees the unsaved values.
            ApplyPreviewEdits(predicate, predicateInfo);

            policy.Organization = organization;
            // Replaces all groups with the single matched group holding only the same-name
            // predicates, so evaluation covers just this predicate.
            policy.Predicates = new Dictionary<string, List<Predicate>>
            {
                [predicateGroup.Key] = predicates
            };

            // Keeps data sets with a blank QueryName plus those named after the group key. For
            // example, with key "Logins", sets named "" and "Logins" stay and "Jobs" is dropped.
            policy.DataSets = policy.DataSets
                .Where(dataSet => string.IsNullOrWhiteSpace(dataSet.QueryName) || string.Equals(dataSet.QueryName, predicateGroup.Key, StringComparison.Ordinal))
                .ToList();

            // With no data set left there is nothing to evaluate, so an empty result is returned
            // without calling the evaluator.
            if (!policy.DataSets.Any())
            {
                return Array.Empty<EvaluationResult>();
            }

            // Each candidate result is tested with MatchesPreviewFilter as it is produced.
            return await policy.EvaluatePreviewAsync(
                preview => MatchesPreviewFilter(preview, filterText),
                maxResults,
                cancellationToken);
        }

        /// <summary>
        /// A null or blank filter lets every result through. Otherwise the trimmed term is searched
        /// case-insensitively in the outcome, the source server, database and object, the expected
        /// and actual values, the property name and the message, and then in each source value's
        /// key and value. For example, the term " sql01 " matches a Server of "SQL01-PROD".
        /// </summary>
        private static bool MatchesPreviewFilter(EvaluationResult preview, string? filterText)
        {
            if (string.IsNullOrWhiteSpace(filterText))
            {
                return true;
            }

            var term = filterText.Trim();

            if (ContainsTerm(preview.Outcome.ToString(), term) ||
                ContainsTerm(preview.Source?.Server, term) ||
                ContainsTerm(preview.Source?.Database, term) ||
                ContainsTerm(preview.Source?.Object, term) ||
                ContainsTerm(FormatPreviewValue(preview.Expected), term) ||
                ContainsTerm(FormatPreviewValue(preview.Actual), term) ||
                ContainsTerm(preview.PropertyName, term) ||
                ContainsTerm(preview.Message, term))
            {
                return true;
            }

            // Comparing with true makes a null Source or Values count as no match rather than
            // null.
            return preview.Source?.Values?.Any(value =>
                ContainsTerm(value.Key, term) ||
                ContainsTerm(FormatPreviewValue(value.Value), term)) == true;
        }

        private static bool ContainsTerm(string? value, string term)
        {
            // Null or empty fields never match, whatever the term.
            return !string.IsNullOrEmpty(value) && value.Contains(term, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null becomes the literal "(null)", so searching for that text finds results with missing
        /// values.
        /// </summary>
        private static string FormatPreviewValue(object? value)
        {
            return value?.ToString() ?? "(null)";
        }

        /// <summary>
        /// Loads the stored record by Id, overwrites the class name, name, location fields, query
        /// and all nine parameters, then saves it. Fields not copied here, such as DisplayName,
        /// Enabled, Notify, Severity and Tags, keep their stored values.
        /// </summary>
        public async Task UpdatePredicate(Entities.BasicPredicate predicateInfo)
        {
            var dbPredicate = await _predicateRepository.GetPredicate(predicateInfo.Id);

            dbPredicate.ClassName = predicateInfo.ClassName;
            dbPredicate.Name = predicateInfo.Name;
            dbPredicate.ServerTag = predicateInfo.ServerTag;
            dbPredicate.ServerGroup = predicateInfo.ServerGroup;
            dbPredicate.Server = predicateInfo.Server;
            dbPredicate.Database = predicateInfo.Database;
            dbPredicate.Object = predicateInfo.Object;
            dbPredicate.Query = predicateInfo.Query;
            dbPredicate.Parameter1 = predicateInfo.Parameter1;
            dbPredicate.Parameter2 = predicateInfo.Parameter2;
            dbPredicate.Parameter3 = predicateInfo.Parameter3;
            dbPredicate.Parameter4 = predicateInfo.Parameter4;
            dbPredicate.Parameter5 = predicateInfo.Parameter5;
            dbPredicate.Parameter6 = predicateInfo.Parameter6;
            dbPredicate.Parameter7 = predicateInfo.Parameter7;
            dbPredicate.Parameter8 = predicateInfo.Parameter8;
            dbPredicate.Parameter9 = predicateInfo.Parameter9;

            await _predicateRepository.UpdatePredicate(dbPredicate);
        }

        public async Task DeletePredicate(Guid Id)
        {
            await _predicateRepository.DeletePredicate(Id);
        }

        /// <summary>
        /// Loads every policy for the organization from both the standard connection and the
        /// organization's connection, and takes the one with policyId from each. When both exist,
        /// the standard one is merged with the client one; otherwise whichever was found is
        /// returned, or null when neither was.
        /// </summary>
        private Policy? LoadPreviewPolicy(Guid policyId, Organization organization)
        {
            var standardPolicyProvider = new DatabasePolicyDataAdapter
            {
                ConnectionInfo = _connectionInfo
            };

            var organizationConnection = organization.SqlConnectionInfo;

            var clientPolicyProvider = new DatabasePolicyDataAdapter
            {
                ConnectionInfo = organizationConnection
            };

            var standardPolicy = standardPolicyProvider.LoadAll(organization).FirstOrDefault(policy => policy.Id == policyId);
            var clientPolicy = clientPolicyProvider.LoadAll(organization).FirstOrDefault(policy => policy.Id == policyId);

            // A group count is logged as -1 when that side has no matching policy, which tells
            // absence apart from a policy with zero groups.
            _logger.LogInformation(
                "standardPolicy found={StdFound} groups={StdGroups} | clientPolicy found={ClientFound} groups={ClientGroups}",
                standardPolicy != null, standardPolicy?.Predicates.Count ?? -1,
                clientPolicy != null, clientPolicy?.Predicates.Count ?? -1);

            if (standardPolicy == null)
            {
                return clientPolicy;
            }

            if (clientPolicy != null)
            {
                return standardPolicy.Merge(clientPolicy);
            }

            return standardPolicy;
        }

        /// <summary>
        /// Matches ClientId against the edited record's Id, or the predicate's own Id against
        /// PredicateId. An empty PredicateId is skipped, so it cannot match a predicate whose Id is
        /// also empty.
        /// </summary>
        private static bool MatchesPredicate(Predicate predicate, Entities.BasicPredicate predicateInfo)
        {
            return predicate != null && predicateInfo != null &&
                (predicate.ClientId == predicateInfo.Id || (predicateInfo.PredicateId != Guid.Empty && predicate.Id == predicateInfo.PredicateId));
        }

        /// <summary>
        /// Copies the editable fields onto the loaded predicate. The lists are copied into new
        /// lists, so later changes to predicateInfo do not reach the predicate, and null lists
        /// become empty.
        /// </summary>
        private static void ApplyPreviewEdits(DefaultPredicate predicate, Entities.BasicPredicate predicateInfo)
        {
            predicate.Name = predicateInfo.Name;
            predicate.DisplayName = predicateInfo.DisplayName;
            predicate.ServerTag = predicateInfo.ServerTag;
            predicate.ServerGroup = predicateInfo.ServerGroup;
            predicate.Server = predicateInfo.Server;
            predicate.Database = predicateInfo.Database;
            predicate.Object = predicateInfo.Object;
            predicate.Enabled = predicateInfo.Enabled;
            predicate.Notify = predicateInfo.Notify;
            predicate.Severity = predicateInfo.Severity;
            predicate.DisplayProperties = predicateInfo.DisplayProperties?.ToList() ?? new List<string>();
            predicate.Tags = predicateInfo.Tags?.ToList() ?? new List<string>();

            // Parameter1 to Parameter5 map by position to the evaluation, expected, actual,
            // property-name and filter expressions; Parameter6 to Parameter9 are not used by the
            // preview.
            predicate.EvaluationExpression = predicateInfo.Parameter1;
            predicate.ExpectedExpression = predicateInfo.Parameter2;
            predicate.ActualExpression = predicateInfo.Parameter3;
            predicate.PropertyName = predicateInfo.Parameter4;
            predicate.FilterExpression = predicateInfo.Parameter5;
        }
    }
}
