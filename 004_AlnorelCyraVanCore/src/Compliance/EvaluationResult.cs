using Newtonsoft.Json;

namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// Defines whether the result of an evaluation of a compliance object does or does not comply
    /// with a compliance rule.
    /// </summary>
    public class EvaluationResult
    {
        public ComplianceObject? Source { get; set; }

        public Predicate? Predicate { get; set; }

        public Outcome Outcome { get; set; }

        public object? Expected { get; set; }

        public object? Actual { get; set; }

        public string? Message { get; set; }

        public string? PropertyName { get; set; }

        public EvaluationResult()
        {

        }

        /// <summary>
        /// Null properties are left out of the JSON, so absent values and nulls read back the same
        /// way.
        /// </summary>
        internal string Serialize()
        {
            return JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
        }
    }
}
