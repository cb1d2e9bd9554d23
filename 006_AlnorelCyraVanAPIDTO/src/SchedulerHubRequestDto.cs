namespace Alnorel.CyraVan.API.DTO;

public class SchedulerHubRequestDto : AgentHubRequestDto
{
    public string? ReportFileName { get; set; }  // for GetLogAnalysisReportFile
    public string? RecurringJobId  { get; set; }  // for Pause/Resume/Trigger by id
    /// <summary>
    /// Only meaningful with SchedulerSetPaused; false means resume.
    /// </summary>
    public bool SchedulePaused { get; set; }      // for AgentHubCommand.SchedulerSetPaused
}

/// <summary>
/// Adds no members; the separate type only distinguishes the request kind.
/// </summary>
public class SchedulerHubTriggerRequestDto : SchedulerHubRequestDto
{
}
