namespace Alnorel.CyraVan.Core.App.Models;

/// <summary>
/// One execution of a job, summarised from its log rows.
/// </summary>
public class JobLogModel
{
    public Guid JobId { get; set; }
    public string? JobName { get; set; }
    public string? AgentName { get; set; }
    public string? ServerName { get; set; }
    public Guid ExecutionId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public bool HasError { get; set; }
    public bool HasInfo { get; set; }
    public bool IsCompleted { get; set; }
}
