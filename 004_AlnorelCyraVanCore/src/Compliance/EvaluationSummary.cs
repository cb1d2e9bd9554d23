using Newtonsoft.Json;

namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// This object contains the summary of the results of evaluation in application.
    /// </summary>
    public class EvaluationSummary
    {
        public EvaluationSummary()
        {

        }

        //This fields will be serialized
        ///<summary>
        /// Gets the unique identifier for the evaluation.
        /// <para>The ID is automatically generated when a new evaluation instance is created.</para>
        ///</summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public DateTime EvaluationDate { get; set; } = DateTime.UtcNow;
        /// <summary>
        /// Readonly field: the list instance is fixed, but entries are still added through Add.
        /// </summary>
        public readonly List<EvaluationPolicyResult> EvaluationResults = new List<EvaluationPolicyResult>();

        public virtual void Add(Policy p, List<EvaluationResult> results)
        {
            this.EvaluationResults.Add(new EvaluationPolicyResult() { Policy = p, Results = results });
        }

        internal string Serialize()
        {

            // The custom converters are needed to write polymorphic DataSet and Predicate members;
            // Deserialize uses the same ones so the JSON can be read back.
            var settings = new JsonSerializerSettings
            {
                NullValueHandling = NullValueHandling.Ignore,
                Converters = new List<JsonConverter>() { new DataSetJsonConverter(), new PredicateJsonConverter() }
            };

            return JsonConvert.SerializeObject(this, Formatting.None, settings);
        }

        internal EvaluationSummary Deserialize(string element)
        {
            if (!String.IsNullOrEmpty(element))
            {
                var settings = new JsonSerializerSettings
                {
                    Converters = new List<JsonConverter>() { new DataSetJsonConverter(), new PredicateJsonConverter() }
                };

                return JsonConvert.DeserializeObject<EvaluationSummary>(element, settings);
            }

            // Null or empty input gives null rather than an exception.
            return null;
        }
    }
}
