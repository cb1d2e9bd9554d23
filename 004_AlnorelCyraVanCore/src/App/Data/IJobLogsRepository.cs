/*
 * Job log access on top of the generic int-keyed repository, reading logs either by job id or by
 * execution id.
 */
using Alnorel.CyraVan.Core.App.Entities;
using Alnorel.CyraVan.Core.App.Models;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IJobLogsRepository : IRepository<JobLog, int>
    {
        Task<IEnumerable<JobLog>> GetLogsByJobIdAsync(Guid jobId);
        /// <summary>
        /// This paged overload takes startIndex and count to select a window, and CountAsync gives
        /// the total row count for the same job.
        /// </summary>
        Task<IEnumerable<JobLog>> GetLogsByJobIdAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken);
        Task<long> CountAsync(Guid jobId,CancellationToken cancellationToken);
        /// <summary>
        /// Counts executions rather than log rows; it pairs with the paged
        /// GetExecutionLogsByJobIdAsync, which returns JobLogModel instead of JobLog.
        /// </summary>
        Task<long> CountExecutionAsync(Guid jobId,CancellationToken cancellationToken);
        Task<IEnumerable<JobLogModel>> GetExecutionLogsByJobIdAsync(Guid jobId, int startIndex, int count, CancellationToken cancellationToken);
        Task<IEnumerable<JobLog>> GetLogsByExecutionIdAsync(Guid executionId);
    }
}
