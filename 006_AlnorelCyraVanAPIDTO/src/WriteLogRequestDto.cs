using System;

namespace Alnorel.CyraVan.API.DTO;

/// <summary>
/// Write Log to database
/// </summary>
public class WriteLogRequestDto : RequestBase
{
    /// <summary>
    /// Log belongs to what job
    /// </summary>
    public Guid JobId { get; set; }

    /// <summary>
    /// This log is part of which execution
    /// </summary>
    public Guid ExecutionId { get; set; }

    /// <summary>
    /// Name of the log
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Date of the log
    /// </summary>
    public DateTime Date { get; set; }

    /// <summary>
    /// Current status of the job when log is made
    /// </summary>
    public JobStatusEnum Status { get; set; }

    /// <summary>
    /// Message of the log
    /// </summary>
    public string Message { get; set; }

    /// <summary>
    /// Agent Name
    /// </summary>
    public string AgentName { get; set; }

    /// <summary>
    /// What server is the log writing about
    /// </summary>
    public string ServerName { get; set; }
}
