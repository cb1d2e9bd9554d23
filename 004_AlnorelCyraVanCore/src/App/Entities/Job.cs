using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using Alnorel.CyraVan.Core.App.Enums;

namespace Alnorel.CyraVan.Core.App.Entities;

[DebuggerDisplay("{Name} {JobType}")]
public class Job : Entity<Guid>
{
    /// <summary>
    /// Each new job gets a fresh Id and its own Schedule, so Schedule is not null after
    /// construction.
    /// </summary>
    public Job()
    {
        Id = Guid.NewGuid();
        this.Schedule = new Schedule();
    }

    [Required]
    [StringLength(255)]
    public string Name { get; set; } = null!;
    public JobTypeEnum JobType { get; set; } = JobTypeEnum.Unknown;

    /// <summary>
    /// The nested Schedule is validated along with the job, so its CronValidator rule applies too.
    /// </summary>
    [ValidateComplexType]
    public Schedule Schedule { get; set; } = null!;

    /// <summary>
    /// At least 1 is required. The default of 1000 is well inside that range.
    /// </summary>
    [Range(1, int.MaxValue, ErrorMessage = "Value must be a positive number")]
    public int MaxConcurrentInstances { get; set; } = 1000;

    public int RetryDelaySeconds { get; set; } = 10;
    // Indica se l'attività sarà in esecuzione
    public bool Enabled { get; set; }
    public string Parameters { get; set; }
    public Guid? ServerId { get; set; }
    public Guid? ServerGroupId { get; set; }

    [StringLength(50)]
    public string? ServerTag { get; set; }
    /// <summary>
    /// Unlike ServerId and AgentId, this is not nullable, so a job with no issue holds Guid.Empty.
    /// </summary>
    public Guid IssueId { get; set; }

    public bool HasError { get; set; }

    /// <summary>
    /// If true, some actions in this job are completed with an error (or has been skipped). The job is closed any way.
    /// </summary>
    public bool HasPartialError { get; set; }
    public bool IsCompleted { get; set; }
    public bool NoStatus { get; set; }
    public int RetriesNumber { get; set; } = 0;
    public Guid? AgentId { get; set; }
}
