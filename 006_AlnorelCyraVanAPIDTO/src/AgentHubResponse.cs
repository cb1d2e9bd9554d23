/*
 * Reply shapes for the agent hub. Replies derive from AgentHubResponseDto, so each carries Success
 * and ErrorMessage beside its own payload, such as agent details, a plan, a connection test, log
 * bytes, running queries, job or ping results, scheduler state or connected agents.
 * RunningQueryDto and the nested classes are plain rows inside those payloads.
 */
using System;
using System.Collections.Generic;

namespace Alnorel.CyraVan.API.DTO;

public class AgentHubResponseDto
{
    public bool Success { get; set; }
    /// <summary>
    /// Starts as an empty string, so a reply that never sets it still reads as non-null.
    /// </summary>
    public string ErrorMessage { get; set; } = string.Empty;
}

public class AgentDataCollectionStatusResponseDto : AgentHubResponseDto
{
    public AgentDetailsDto AgentDetails { get; set; }
}

public class AgentQueryPlanResponseDto : AgentHubResponseDto
{
    public string QueryPlanXML { get; set; }
}

public class AgentCheckInstanceResponseDto : AgentHubResponseDto
{
    public TestServerConnectionDto InstanceConnection { get; set; }
}

public class AgentLogsResponseDto : AgentHubResponseDto
{
    /// <summary>
    /// Log content travels as raw bytes, with no text encoding fixed by this type.
    /// </summary>
    public byte[] Logs { get; set; }
}

/// <summary>
/// One row of a running-query listing. The property names are lowercase with underscores, so a
/// name-based serializer or mapper uses these exact spellings, and renaming one changes the name it
/// reads or writes.
/// </summary>
public class RunningQueryDto
{
    public string sql_instance { get; set; }
    public int session_id { get; set; }
    public int blocking_session_id { get; set; }
    public string status { get; set; }
    public string command { get; set; }
    public string session_db_name { get; set; }
    public string login_name { get; set; }
    public string host_name { get; set; }
    public string program_name { get; set; }
    public long cpu_time_ms { get; set; }
    public long total_elapsed_time_ms { get; set; }
    public long logical_reads { get; set; }
    public long writes { get; set; }
    public int open_transaction { get; set; }
    public string wait_type { get; set; }
    public string wait_resource { get; set; }
    public string query_hash { get; set; }
    public string plan_hash { get; set; }
    public string statement_text_preview { get; set; }
    public string outer_command { get; set; }
}

public class AgentRunningQueriesResponseDto : AgentHubResponseDto
{
    /// <summary>
    /// Starts as an empty list, so a reply with no queries still holds a non-null list.
    /// </summary>
    public List<RunningQueryDto> Queries { get; set; } = new List<RunningQueryDto>();
}

public class AgentTriggerJobResponseDto : AgentHubResponseDto
{
    /// <summary>
    /// A job result kept apart from the inherited Success flag.
    /// </summary>
    public bool Result { get; set; }
}

public class AgentPingResponseDto : AgentHubResponseDto
{
    public bool Ping { get; set; }
}

/// <summary>
/// RecurringJobs has no initializer and stays null until set, while LogAnalysisReportFiles starts
/// empty.
/// </summary>
public class SchedulerHubResponseDto : AgentHubResponseDto
{
    /// <summary>Recurring-job snapshots from the low-frequency scheduler agent.</summary>
    public List<RecurringJobSnapshot> RecurringJobs { get; set; }

    /// <summary>Log analysis report file names (oldest first).</summary>
    public List<string> LogAnalysisReportFiles { get; set; } = new();

    /// <summary>Markdown for a single log analysis report file.</summary>
    public string? LogAnalysisReportMarkdown { get; set; }

    public bool SchedulePaused { get; set; }

    /// <summary>Snapshot of a Hangfire recurring job used by the QmSchedule page.</summary>
    public class RecurringJobSnapshot
    {
        public string? Id { get; set; }
        public bool IsSchedulePaused { get; set; }
        public string? LastJobState { get; set; }
        public DateTimeOffset? LastExecution { get; set; }
        public DateTimeOffset? NextExecution { get; set; }
        public string? Error { get; set; }
    }
}

/// <summary>Response for the agent-hub scheduler device describing agents that have open SignalR connections.</summary>
public class SchedulerConnectedAgentsResponseDto : AgentHubResponseDto
{
    /// <summary>
    /// Starts empty, so a reply with no connected agents holds an empty list rather than null.
    /// </summary>
    public List<ConnectedAgentDto> Agents { get; set; } = new();

    public class ConnectedAgentDto
    {
        public string? Name { get; set; }
        public string? Organization { get; set; }
        public DateTime? LastSeenUtc { get; set; }
        public string? Status { get; set; }
    }
}
