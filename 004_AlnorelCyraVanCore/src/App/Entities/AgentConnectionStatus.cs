namespace Alnorel.CyraVan.Core.App.Entities;

/// <summary>
/// Last known connection of one agent to the hub (dbo.AgentConnectionStatus).
/// </summary>
public class AgentConnectionStatus
{
    public string Name { get; set; } = null!;
    public string Organization { get; set; } = null!;
    public DateTime? LastSeenUtc { get; set; }
    public bool IsConnected { get; set; }
    public string? Version { get; set; }
}
