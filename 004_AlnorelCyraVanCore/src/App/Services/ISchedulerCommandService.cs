/*
 * Declares scheduler commands: status, triggering or pausing a recurring job by id, listing
 * connected agents, fetching a Telegraf configuration, and listing or fetching log analysis
 * reports.
 */
using Alnorel.CyraVan.API.DTO;

namespace Alnorel.CyraVan.Core.App.Services;

public interface ISchedulerCommandService
{
    Task<SchedulerHubResponseDto> GetSchedulerStatusAsync();

    Task<SchedulerHubResponseDto> TriggerRecurringJobAsync(string recurringJobId);

    Task<SchedulerHubResponseDto> SetRecurringJobPausedAsync(string recurringJobId, bool paused);

    Task<SchedulerConnectedAgentsResponseDto> GetConnectedAgentsAsync();

    /// <summary>
    /// Takes credentials, the agent name and a version string, and returns a nullable string that
    /// callers must check.
    /// </summary>
    Task<string?> GetTelegrafConfigAsync(string username, string password, string agentName, string version);

    Task<SchedulerHubResponseDto> GetLogAnalysisReportsAsync();

    /// <summary>
    /// Fetches one report by fileName, while GetLogAnalysisReportsAsync lists them; both return
    /// SchedulerHubResponseDto.
    /// </summary>
    Task<SchedulerHubResponseDto> GetLogAnalysisReportAsync(string fileName);
}
