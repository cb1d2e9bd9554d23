using System;

namespace Alnorel.CyraVan.API.DTO;

/// <summary>
/// Represents a Server update
/// </summary>
public class ServerUpdateDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// New engine edition
    /// </summary>
    public byte? EngineEdition { get; set; }
    
    /// <summary>
    /// New database edition
    /// </summary>
    public int? EditionID { get; set; }

    /// <inheritdoc cref="ServerDto.ProductVersion"/>
    public string ProductVersion { get; set; }

    /// <summary>
    /// Name of the server to update
    /// </summary>
    public string ServerName { get; set; }
    
    // New Azure Pool Name
    public string AzurePool { get; set; }
    
    /// <inheritdoc cref="ServerDto.IsVerified"/>
    public bool IsVerified { get; set; }
    
    /// <inheritdoc cref="ServerDto.IsSysAdmin"/>
    public bool IsSysAdmin { get; set; }
    
    /// <inheritdoc cref="ServerDto.AcknowledgedSysAdmin"/>
    public bool AcknowledgedSysAdmin { get; set; }
    
    /// <inheritdoc cref="ServerDto.ObfuscateConstants"/>
    public bool ObfuscateConstants { get; set; }

    /// <inheritdoc cref="ServerDto.UseQueryStore"/>
    public bool UseQueryStore { get; set; }

    /// <inheritdoc cref="ServerDto.IsContainerized"/>
    public bool IsContainerized { get; set; }
}
