/*
 * Response carrying the agent list alongside the inherited Result flag.
 */
using System.Collections.Generic;

namespace Alnorel.CyraVan.API.DTO;

public class GetAgentsResponseDto : ResponseBase
{
    public IEnumerable<AgentDto> Agents { get; set; }
}
