/*
 * Response carrying the server list alongside the inherited Result flag.
 */
using System.Collections.Generic;

namespace Alnorel.CyraVan.API.DTO;

public class GetServersResponseDto : ResponseBase
{
    public IEnumerable<ServerDto> Servers { get; set; }
}
