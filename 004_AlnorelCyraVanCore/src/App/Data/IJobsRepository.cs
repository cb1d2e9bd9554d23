/*
 * Adds to the generic Guid-keyed job repository a bulk insert, disabling by job id, and an agent
 * auto-close issue operation by job id.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data
{
    public interface IJobsRepository : IRepository<Job, Guid>
    {
        Task InsertAsync(IEnumerable<Job> jobs);
        Task DisableAsync(Guid jobId);
        Task AgentAutoCloseIssueAsync(Guid jobId);
    }
}
