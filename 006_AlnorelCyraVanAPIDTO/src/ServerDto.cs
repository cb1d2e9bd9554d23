using System;

namespace Alnorel.CyraVan.API.DTO;

public class ServerDto
{
    public Guid Id { get; set; }

    /// <summary>
    /// Name of the server
    /// </summary>
    public string Name { get; set; }

    /// <summary>
    /// Connection string
    /// </summary>
    public string ConnectionString { get; set; }
    
    /// <summary>
    /// Engine Edition from the connected SQL Server
    /// </summary>
    public byte? EngineEdition { get; set; } // SERVERPROPERTY('EngineEdition') can return NULL if connection fails / permission issue
    
    /// <summary>
    /// Database Edition ID from the connected SQL Server. Queried by engine edition.
    /// </summary>
    public int? EditionID { get; set; } // SERVERPROPERTY('EditionID') can also be NULL

    /// <summary>
    /// Product version from the connected SQL Server. Queried by engine edition.
    /// </summary>
    public string ProductVersion { get; set; }
    
    /// <summary>
    /// If the configrable server is azure SQL DB then managed instance will have azure pool, or it will be null for other sql server version.
    /// </summary>
    public string AzurePool { get; set; }
    
    /// <summary>
    /// Is the server verified or not
    /// </summary>
    public bool IsVerified { get; set; }

    /// <summary>
    /// Is the server have Sysadmin permission
    /// </summary>
    public bool IsSysAdmin { get; set; }  

    /// <summary>
    /// User Acknowledged sysadmin permission for monitoring
    /// </summary>
    public bool AcknowledgedSysAdmin { get; set; }

    /// <summary>
    /// Obfuscate constants in queries reported by CyraVan Agent
    /// </summary>
    public bool ObfuscateConstants { get; set; }

    /// <summary>
    /// Query Store can be disabled per instance, even when collection is enabled
    /// </summary>
    public bool UseQueryStore { get; set; }

    /// <summary>
    /// Is the server managed by Kubernetes
    /// </summary>
    public bool IsContainerized { get; set; }
    
    /// <summary>
    /// Have Valid License for configured servers 
    /// </summary>
    public bool HasValidLicense { get; set; }
}
