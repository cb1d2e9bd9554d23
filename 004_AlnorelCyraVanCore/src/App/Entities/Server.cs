/*
 * A SQL Server instance record with identity, agent, group, tag, edition and option fields.
 * Derived properties read the stored fields: MajorProductVersion parses ProductVersion, IsAzure
 * and IsRDS test EngineEdition, and UsesIntegratedSecurity inspects the string from
 * ConnectionStringTextOrDefault, which falls back to one built from Name. Connection data is left
 * out of Newtonsoft.Json serialization. Clone makes a field-by-field copy that shares
 * reference-type values with the source.
 */
using System.Data.Common;
using System.Diagnostics;
using System.ComponentModel.DataAnnotations;
using Microsoft.Data.SqlClient;

namespace Alnorel.CyraVan.Core.App.Entities;

[DebuggerDisplay("{Name} {Enabled}")]
public class Server : Entity<Guid>, ICloneable
{
    public Server()
    {
        // Tags, Description and ProductVersion start non-null, so a new instance can be read
        // without null checks.
        this.Tags = new List<string>();
        Description = string.Empty;
        ProductVersion = string.Empty;
        IsVerified = false;
    }

    [Required]
    [StringLength(128)]
    public string Name { get; set; } = null!;

    /// <summary>
    /// JsonIgnore keeps both connection-string forms out of Newtonsoft.Json output.
    /// </summary>
    [Newtonsoft.Json.JsonIgnore]
    public byte[]? ConnectionString { get; set; }

    [Newtonsoft.Json.JsonIgnore]
    public string? ConnectionStringText { get; set; }

    public string Description { get; set; }
    public byte? EngineEdition { get; set; }

    public int? EditionID { get; set; }

    [StringLength(128)]
    public string? ProductVersion { get; set; }

    /// <summary>
    /// Enabled and UseQueryStore default to true, unlike the other flags.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public string? AzurePool { get; set; }
    public Guid IssueId { get; set; }
    public int? MajorProductVersion
    {
        get
        {
            if (string.IsNullOrWhiteSpace(ProductVersion))
                return null;

            // Takes the first non-empty dot-separated piece: "15.0.4153.1" gives 15. A blank
            // version gives null, and a non-numeric first piece makes int.Parse throw.
            return int.Parse(ProductVersion.Split('.', StringSplitOptions.RemoveEmptyEntries)[0]);
        }
    }

    public Guid? GroupId { get; set; }
    /// <summary>
    /// With internal setters, only code in this assembly can assign GroupName and AllGroupNames.
    /// </summary>
    public string GroupName { get; internal set; }
    public List<string>? AllGroupNames { get; internal set; }

    [Required]
    public Guid AgentId { get; set; }
    public List<string> Tags { get; set; }
    public string? Status { get; set; }
    /// <summary>
    /// Private setter; in this class only Clone assigns it, copying the source's value.
    /// </summary>
    public bool HasJobs { get; private set; }
    public bool IsVerified { get; set; }
    public bool IsSysAdmin { get; set; }
    public bool AcknowledgedSysAdmin { get; set; }
    public bool ObfuscateConstants { get; set; }
    public bool UseQueryStore { get; set; } = true;
    public bool IsContainerized { get; set; }

    public bool IsAzure
    {
        get
        {
            // A null EngineEdition gives false for both IsAzure and IsRDS.
            return EngineEdition == 5;
        }
    }

    public bool IsRDS
    {
        get
        {
            return EngineEdition == 100;
        }
    }

    [Newtonsoft.Json.JsonIgnore]
    public string? ConnectionStringTextOrDefault
    {
        get
        {
            // A non-empty ConnectionStringText wins. Otherwise a string is built with Name as
            // DataSource, or empty if Name is null, and with Windows integrated security.
            if (!string.IsNullOrEmpty(this.ConnectionStringText))
            {
                return this.ConnectionStringText;
            }
            else
            {
                var csb = new SqlConnectionStringBuilder
                {
                    DataSource = this.Name ?? string.Empty,
                    IntegratedSecurity = true
                };

                // The built string is passed through Util.SqlConnectionInfo, and that object's
                // ConnectionString is returned.
                return new Util.SqlConnectionInfo(csb.ConnectionString).ConnectionString;
            }
        }
    }

    [Newtonsoft.Json.JsonIgnore]
    public bool UsesIntegratedSecurity
    {
        get
        {
            try
            {
                var csInfo = new Util.SqlConnectionInfo(this.ConnectionStringTextOrDefault.ToString());

                return csInfo.UseIntegratedSecurity;
            }
            catch (Exception ex)
            {
                // Any exception while building or parsing the string, including on the fallback
                // path, makes this report false.
                return false;
            }
        }
    }

    public object Clone()
    {
        // Copies every property declared here except IssueId. Tags, AllGroupNames and
        // ConnectionString end up as the same list and array objects, so mutating them on the
        // clone also changes the source.
        return new Server()
        {
            Name = Name,
            Description = Description,
            Tags = Tags,
            ConnectionString = ConnectionString,
            ConnectionStringText = ConnectionStringText,
            AzurePool = AzurePool,
            EngineEdition = EngineEdition,
            EditionID = EditionID,
            ProductVersion = ProductVersion,
            Enabled = Enabled,
            GroupId = GroupId,
            GroupName = GroupName,
            AllGroupNames = AllGroupNames,
            AgentId = AgentId,
            HasJobs = HasJobs,
            Id = Id,
            Status = Status,
            IsVerified = IsVerified,
            IsSysAdmin = IsSysAdmin,
            AcknowledgedSysAdmin = AcknowledgedSysAdmin,
            ObfuscateConstants = ObfuscateConstants,
            UseQueryStore = UseQueryStore,
            IsContainerized = IsContainerized,
        };
    }
}
