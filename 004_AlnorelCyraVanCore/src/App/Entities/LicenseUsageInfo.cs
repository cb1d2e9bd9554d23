/*
 * Per-server license usage figures, with read-only flags derived from the counts, the pool name
 * and the engine edition.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class LicenseUsageInfo
{
    public Guid ServerId { get; set; }

    public string? ServerName { get; set; }

    public byte? EngineEdition { get; set; }

    public string? RootName { get; set; }

    public string? AzurePool { get; set; }
    public int RankInServer { get; set; }
    public decimal LicenseWeight { get; set; }
    public int LicensesUsed { get; set; }
    public int AvailableLicenses { get; set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// True when usage does not exceed availability: 3 used of 4 or 0 of 0 is true, 5 of 4 is
    /// false.
    /// </summary>
    public bool IsFullyLicensed
    {
        get
        {
            return LicensesUsed <= AvailableLicenses;
        }
    }

    public bool IsInElasticPool
    {
        get
        {
            // Null, empty or the exact, case-sensitive text "<No_Pool>" counts as not in a pool.
            return !string.IsNullOrEmpty(AzurePool) && AzurePool != "<No_Pool>";
        }
    }

    public bool IsAzure
    {
        get
        {
            // A null EngineEdition makes both IsAzure and IsRDS false.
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
}
