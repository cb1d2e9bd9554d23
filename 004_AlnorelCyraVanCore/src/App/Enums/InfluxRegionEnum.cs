using System.ComponentModel.DataAnnotations;

namespace Alnorel.CyraVan.Core.App.Enums;

/// <summary>
/// Organization's region. Indicates the InfluxDb datacenter
/// </summary>
public enum InfluxRegionEnum : short
{
    /// <summary>Europe</summary>
    [Display(Name = "Europe")]
    EU = 1,
    /// <summary>America</summary>
    [Display(Name = "America")]
    US = 2,
    /// <summary>China</summary>
    [Display(Name = "China")]
    CHN = 3
}
