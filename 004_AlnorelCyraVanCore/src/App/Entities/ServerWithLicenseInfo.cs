/*
 * A Server extended with license usage figures and two derived flags.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class ServerWithLicenseInfo : Server
{
    public string? RootName { get; set; }
    public int RankInServer { get; set; }
    public decimal LicenseWeight { get; set; }
    public int LicensesUsed { get; set; }
    public int AvailableLicenses { get; set; }

    public bool IsLicensed
    {
        get
        {
            // True when LicensesUsed is not above AvailableLicenses, e.g. 2 of 2 is licensed and 3
            // of 2 is not.
            return LicensesUsed <= AvailableLicenses;
        }
    }

    public bool IsInElasticPool
    {
        get
        {
            // Only an exact, case-sensitive "<No Pool>", with a space, or a null or empty value
            // means no pool.
            return !string.IsNullOrEmpty(AzurePool) && AzurePool != "<No Pool>";
        }
    }
}
