/*
 * Empty response for a server update, holding just the inherited Result flag.
 */
namespace Alnorel.CyraVan.API.DTO;

public class UpdateServersResponseDto : ResponseBase
{
}
