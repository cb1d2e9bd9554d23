/*
 * Base for stores that persist the EvaluationSummary given at construction, report save failures
 * through an out list, and load summaries by id.
 */
namespace Alnorel.CyraVan.Core.Compliance
{
    public abstract class EvaluationResultDataAdapter
    {
        protected EvaluationSummary Summary { get; set; }
        public EvaluationResultDataAdapter(EvaluationSummary summary)
        {
            Summary = summary;
        }
        public abstract void Save(out List<Exception> persistenceErrors);
        public abstract EvaluationSummary LoadById(Guid summaryId);
    }
}
