using Newtonsoft.Json;

namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// A set of rules: data sets that produce compliance objects, and predicates grouped under the
    /// query name of the data set whose objects they check.
    /// </summary>
    public class Policy
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public bool Enabled { get; set; }
        public bool Custom { get; set; }
        public List<DataSet> DataSets { get; set; } = new List<DataSet>();
        public Dictionary<string, List<Predicate>> Predicates { get; set; } = new Dictionary<string, List<Predicate>>();

        /// <summary>
        /// Not written with the policy: it carries the organization's connection keys.
        /// </summary>
        [JsonIgnore]
        public Organization? Organization { get; set; }

        /// <summary>
        /// Adds the predicate to the group of its query name and makes this policy its owner.
        /// </summary>
        public void AddPredicate(string queryName, Predicate p)
        {
            p.Policy = this;
            if (!Predicates.TryGetValue(queryName ?? string.Empty, out var group))
            {
                Predicates[queryName ?? string.Empty] = group = new List<Predicate>();
            }
            group.Add(p);
        }

        /// <summary>
        /// Lays p, the same policy defined at a lower level, over this one: a predicate of p is
        /// merged into the same-named predicate of its group, or added when there is none, and
        /// p's data sets are added unless one with the same id is already here. Every predicate
        /// of the result belongs to the result.
        /// </summary>
        public Policy Merge(Policy p)
        {
            var merged = (Policy)MemberwiseClone();
            merged.Enabled = p.Enabled;
            merged.DisplayName = p.DisplayName ?? DisplayName;
            merged.Description = p.Description ?? Description;
            merged.Organization = p.Organization ?? Organization;
            merged.DataSets = DataSets.Concat(p.DataSets.Where(ds => DataSets.All(d => d.Id != ds.Id))).ToList();
            merged.Predicates = new Dictionary<string, List<Predicate>>();

            foreach (var group in Predicates)
            {
                foreach (var predicate in group.Value)
                {
                    merged.AddPredicate(group.Key, predicate);
                }
            }

            foreach (var group in p.Predicates)
            {
                foreach (var predicate in group.Value)
                {
                    var existing = merged.Predicates.TryGetValue(group.Key, out var list) ? list.FindIndex(x => x.Name == predicate.Name) : -1;
                    if (existing < 0)
                    {
                        merged.AddPredicate(group.Key, predicate);
                        continue;
                    }
                    list![existing] = list[existing].Merge(predicate);
                    list[existing].Policy = merged;
                }
            }

            return merged;
        }

        /// <summary>
        /// Reads every data set and evaluates each object against the predicates of its query
        /// group, saving nothing. Results for which filter returns false are dropped, and reading
        /// stops once maxResults results are kept.
        /// </summary>
        public async Task<IReadOnlyList<EvaluationResult>> EvaluatePreviewAsync(Func<EvaluationResult, bool> filter, int maxResults, CancellationToken cancellationToken)
        {
            var results = new List<EvaluationResult>();
            foreach (var dataSet in DataSets)
            {
                if (results.Count >= maxResults)
                {
                    break;
                }
                await dataSet.ReadDataAsync(obj =>
                {
                    foreach (var result in Evaluate(obj).Where(filter))
                    {
                        results.Add(result);
                        if (results.Count >= maxResults)
                        {
                            return false;
                        }
                    }
                    return true;
                }, cancellationToken);
            }
            return results;
        }

        /// <summary>
        /// A disabled predicate gives Skipped, one that throws gives Error with the exception's
        /// message, and one whose filter leaves the object out gives nothing. Predicates scoped to
        /// another server, database, object, group or tag than the object's are not applied.
        /// </summary>
        private IEnumerable<EvaluationResult> Evaluate(ComplianceObject obj)
        {
            if (!Predicates.TryGetValue(obj.QueryName ?? string.Empty, out var predicates))
            {
                yield break;
            }

            foreach (var predicate in predicates.Where(p => AppliesTo(p, obj)))
            {
                EvaluationResult? result;
                if (!predicate.Enabled)
                {
                    result = new EvaluationResult { Predicate = predicate, Source = obj, Outcome = Outcome.Skipped };
                }
                else
                {
                    try
                    {
                        result = predicate.Evaluate(obj);
                    }
                    catch (Exception ex)
                    {
                        result = new EvaluationResult { Predicate = predicate, Source = obj, Outcome = Outcome.Error, Message = ex.Message };
                    }
                }

                if (result != null)
                {
                    yield return result;
                }
            }
        }

        private static bool AppliesTo(Predicate p, ComplianceObject obj) =>
            InScope(p.Server, obj.Server) && InScope(p.Database, obj.Database) && InScope(p.Object, obj.Object) &&
            InScope(p.ServerGroup, obj.ServerGroup) &&
            (string.IsNullOrEmpty(p.ServerTag) || (obj.ServerTags?.Contains(p.ServerTag, StringComparer.OrdinalIgnoreCase) ?? false));

        private static bool InScope(string? scope, string? value) =>
            string.IsNullOrEmpty(scope) || string.Equals(scope, value, StringComparison.OrdinalIgnoreCase);
    }
}
