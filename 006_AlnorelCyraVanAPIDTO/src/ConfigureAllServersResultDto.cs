/*
 * Per-server outcome of configuring servers: name, success flag and error message.
 */
namespace Alnorel.CyraVan.API.DTO;

public class ConfigureAllServersResultDto
{
    public string ServerName { get; set; }
    public bool IsSuccess { get; set; }
    public string ErrorMessage { get; set; }
}
