namespace Alnorel.CyraVan.API.DTO;

public class RotateKeyRequestDto
{
    /// <summary>Org name (tenant folder). Empty string for self-hosted single-org.</summary>
    public string OrgName { get; set; }

    /// <summary>Agent display name (used for the /ws/agent?key=&lt;key&gt;&amp;name=&lt;name&gt; registration).</summary>
    public string AgentName { get; set; }

    /// <summary>Expected current connection key (validated server-side; second line of defense).</summary>
    public string CurrentKeyPrefix { get; set; }

    /// <summary>Freshly-generated key to store as the next active connection key.</summary>
    public string NewSpareKey { get; set; }
}
