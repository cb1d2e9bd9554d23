/*
 * Adds lookup of a job's schedule by job id; the result may be null.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.App.Data;

public interface ISchedulesRepository : IRepository<Schedule, Guid>
{
    Task<Schedule?> GetByJobIdAsync(Guid jobId);
}
