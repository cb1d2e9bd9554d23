namespace Alnorel.CyraVan.Core.Compliance;

/// <summary>
/// Groups the evaluation results produced for a policy.
/// </summary>
public class EvaluationPolicyResult
{
    /// <summary>
    /// Parameterless constructor used for JSON deserialization.
    /// </summary>
    public EvaluationPolicyResult()
    {
    }

    public Policy? Policy { get; set; }

    /// <summary>
    /// Persistence adapters read Results.Count, so a null list makes their emptiness check throw.
    /// </summary>
    public List<EvaluationResult>? Results { get; set; }
}
