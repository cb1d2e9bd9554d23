/*
 * Parameters holding the query text for a query-execution job.
 */
namespace Alnorel.CyraVan.API.DTO.JobParameters;

public class ExecuteQueryParameters
{
    public string Query { get; set; }
}
