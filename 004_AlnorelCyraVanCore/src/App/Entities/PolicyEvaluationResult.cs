/*
 * One outcome row of a policy evaluation, keyed by EvaluationResultId and grouped under a summary
 * id. It locates the checked object by instance, database, object and query name, and records
 * expected against actual values with a message. Apart from the ids and date, every field is
 * nullable, so a row may carry only some of them.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class PolicyEvaluationResult
{
    public Guid EvaluationResultId { get; set; }
    public Guid PolicyEvaluationSummaryId { get; set; }
    public DateTime EvaluationDateUtc { get; set; }
    public string? InstanceTag { get; set; }
    public string? InstanceGroup { get; set; }
    public string? SqlInstance { get; set; }
    public string? DatabaseName { get; set; }
    public string? ObjectName { get; set; }
    public string? QueryName { get; set; }
    public string? ComplianceObject { get; set; }
    public Guid? PolicyId { get; set; }
    public Guid? PredicateId { get; set; }
    public short? Outcome { get; set; }
    public string? Expected { get; set; }
    public string? Actual { get; set; }
    public string? Message { get; set; }
    public string? PropertyName { get; set; }
    public Guid? ClientPredicateId { get; set; }
}
