using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Enums;

/// <summary>
/// Job type
/// </summary>
public enum JobTypeEnum : short
{
    /// <summary>Not set yet</summary>
    [Display(Name = "Unknown")]
    Unknown = 0,
    /// <summary>Backup</summary>
    [Display(Name = "Backup")]
    Backup = 1,
    /// <summary>Execute query</summary>
    [Display(Name = "Execute Query")]
    ExecuteQuery = 2,
    /// <summary>Execute command</summary>
    [Display(Name = "Execute Command")]
    ExecuteCommand = 3
}
