/*
 * Daily usage count and token totals for one user and service type.
 */
namespace Alnorel.CyraVan.Core.App.Entities;

public class QPilotUsageEntry
{
    public DateTime Date { get; set; }
    public string UserName { get; set; }
    public string ServiceType { get; set; }
    public int Count { get; set; }
    public long InputTokens { get; set; }
    public long OutputTokens { get; set; }
    /// <summary>
    /// Summed as long on each read, e.g. 1200 input plus 300 output gives 1500.
    /// </summary>
    public long TotalTokens { get => InputTokens + OutputTokens; }
}
