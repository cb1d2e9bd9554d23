/*
 * Base connection settings for a database server. Only ServerName is marked required, and the
 * other fields may be null.
 */
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.Util;

public abstract class ConnectionInfo
{
    [Required]
    public string ServerName { get; set; }

    public string? DatabaseName { get; set; }

    public string? UserName { get; set; }

    public string? Password { get; set; }

    public int? Port { get; set; }
}
