/*
 * Stores two byte-array graphs for one evaluation result; TimeZone defaults to the IANA id
 * "Europe/Rome".
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class PolicyEvaluationAttachment
{
    public Guid PolicyEvaluationAttachmentId { get; set; }
    public byte[] IssueGraph { get; set; }
    public byte[] AssessmentGraph { get; set; }
    public Guid EvaluationResultId { get; set; }
    public string TimeZone { get; set; } = "Europe/Rome";
}
