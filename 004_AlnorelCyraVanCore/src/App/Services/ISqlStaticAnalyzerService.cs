/*
 * Declares one operation: asynchronous analysis of SQL text that returns a string and can be
 * cancelled.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Services
{
    public interface ISqlStaticAnalyzerService
    {
        Task<string> AnalyzeAsync(string sqlText, CancellationToken cancellationToken = default);
    }
}
