/*
 * An agent host record with raw and text configuration, status, version, and Docker detection
 * derived from the version.
 */
using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Entities;

public class ServerAgent : Entity<Guid>, ICloneable
{
    public const string DefaultName = "Default";
    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;
    public string HostName { get; set; } = null!;
    public byte[]? Configuration { get; set; }
    public string? ConfigurationText { get; set; }
    public bool IsDataCollectionRunning { get; set; }
    public string? Version { get; set; }
    public string? Status { get; set; }
    public bool IsDocker
    {
        get
        {
            // Case-insensitive prefix test, so "linux/Docker..." counts; a null Version gives
            // false.
            return this.Version != null && this.Version.StartsWith("Linux/docker", StringComparison.OrdinalIgnoreCase);
        }
    }

    public object Clone()
    {
        // Copies only identity and configuration: Version, Status and IsDataCollectionRunning stay
        // at defaults, and the Configuration array is shared with the source.
        return new ServerAgent()
        {
            Id = Id,
            Name = Name,
            HostName = HostName,
            Configuration = Configuration,
            ConfigurationText = ConfigurationText,
        };
    }
}
