using System.Collections.Generic;
using System.Diagnostics;

namespace Alnorel.CyraVan.API.DTO;

/// <summary>
/// Represents a job
/// </summary>
[DebuggerDisplay("{Name} {JobType}")]
public class JobDto
{
    /// <summary>
    /// Id of the job
    /// </summary>
    public System.Guid Id { get; set; }

    /// <summary>
    /// Name of the job
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Type of job
    /// </summary>
    public JobTypeEnum JobType { get; set; }

    /// <summary>
    /// Current status of the job
    /// </summary>
    public JobStatusEnum Status { get; set; }

    /// <summary>
    /// Schedule of the job
    /// </summary>
    public ScheduleDto Schedule { get; set; }

    /// <summary>
    /// Is the job enabled
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Parameters of the job
    /// </summary>
    public string Parameters { get; set; }

    /// <summary>
    /// Servers of job
    /// </summary>
    public IEnumerable<JobServerDto> Servers { get; set; }

    /// <summary>
    /// Number of retries
    /// </summary>
    public int RetriesNumber { get; set; }

    /// <summary>
    /// Max 1000 concurrent instances by default
    /// </summary>
    public int MaxConcurrentInstances { get; set; } = 1000;
    
    /// <summary>
    /// Retry Delay
    /// </summary>
    public int RetryDelaySeconds { get; set; } = 10;
}
