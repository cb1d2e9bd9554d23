/*
 * Parameters holding the command text for a command-execution job.
 */
namespace Alnorel.CyraVan.API.DTO.JobParameters;

public class ExecuteCommandParameters
{
    public string Command { get; set; }
}
