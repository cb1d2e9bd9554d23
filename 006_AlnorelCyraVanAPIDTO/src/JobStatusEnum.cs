/*
 * Status codes 0 to 6 for job runs, per-server runs and log entries.
 */
namespace Alnorel.CyraVan.API.DTO;

public enum JobStatusEnum
{
    Started = 0,
    Completed = 1,
    Error = 2,
    LogInfo = 3,
    LogError = 4,
    ServerStarted = 5,
    ServerCompleted = 6,
}
