/*
 * Declares Excel export as byte arrays for instances, inventory items and issues. It also declares
 * Excel import from a stream, per organization for instances, with a bool result.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface IExcelGeneratorService
    {
        Task<byte[]> GenerateInstancesExcel();
        Task<byte[]> GenerateInventoryExcel(IEnumerable<InventoryItem> items);
        Task<byte[]> GenerateIssuesExcel(IEnumerable<Issue> items);
        Task<bool> ImportInstancesExcel(Stream fileStream, string organization);
        Task<bool> ImportInventoryExcel(Stream fileStream);
    }
}
