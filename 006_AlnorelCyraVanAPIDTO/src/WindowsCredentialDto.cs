/*
 * Holds a credential entry's target, user name and key as plain strings.
 */
namespace Alnorel.CyraVan.API.DTO;

public class WindowsCredentialDTO
{
    public string Target { get; set; } 

    public string UserName { get; set; }

    public string Key { get; set; }        
}
