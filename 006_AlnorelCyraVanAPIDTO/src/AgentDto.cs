/*
 * Identifies an agent by id, name and host name, with its servers.
 */
using System;
using System.Collections.Generic;

namespace Alnorel.CyraVan.API.DTO;

public class AgentDto
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public List<ServerDto> Servers { get; set; }

    public string HostName { get; set; }
}
