/*
 * One int-keyed log entry for a job run, linking a status and message to a job id and an execution
 * id.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class JobLog : Entity<int>
{
    public JobLog()
    {
    }

    public Guid JobId { get; set; }

    public Guid ExecutionId { get; set; }

    public string? JobName { get; set; }

    public string JobStatus { get; set; }

    public DateTime Date { get; set; }
    public string Message { get; set; }
    public string? AgentName { get; set; }
    public string? ServerName { get; set; }
}
