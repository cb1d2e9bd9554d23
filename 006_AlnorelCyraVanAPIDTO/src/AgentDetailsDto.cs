/*
 * Describes one agent: organization, name, host, version, process id and service account, plus
 * data-collection and API-only flags.
 */
namespace Alnorel.CyraVan.API.DTO;

public class AgentDetailsDto
{
    public string? Organization { get; set; }
    public string Name { get; set; }
    public string HostName { get; set; }
    public string Version { get; set; }
    public int PID { get; set; }
    public string ServiceAccount { get; set; }
    public bool IsDataCollectionRunning { get; set; }
    public bool IsApiOnlyMode { get; set; }
}
