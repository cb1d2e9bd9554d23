/*
 * Request shapes for the agent hub. The base names the target agent, an optional organization and
 * instance, and a command. Subclasses add the fields one command needs, such as plan lookup
 * details, a server, a log filter or a job id.
 */
using System;

namespace Alnorel.CyraVan.API.DTO;

public class AgentHubRequestDto
{
    public string AgentName { get; set; }
    public string? Organization { get; set; }
    public string? Instance { get; set; }
    /// <summary>
    /// Stays "DefaultCommand" unless the sender sets another name.
    /// </summary>
    public string Command { get; set; } = "DefaultCommand";
}

public class AgentHubQueryPlanRequestDto : AgentHubRequestDto
{
    public string ServerName { get; set; }
    public string QueryHash { get; set; }
    public string DatabaseName { get; set; }
    public string QueryText { get; set; }
    public bool MinimizeXml { get; set; }
}

public class AgentHubCheckInstanceRequestDto : AgentHubRequestDto
{
    public ServerDto serverDto { get; set; }
}

public class AgentLogsRequestDto : AgentHubRequestDto
{
    public string? Filter { get; set; }
}

public class AgentHubTriggerJobRequestDto : AgentHubRequestDto
{
    public Guid JobId { get; set; }
}
