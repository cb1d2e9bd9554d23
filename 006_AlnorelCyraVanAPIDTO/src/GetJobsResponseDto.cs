/*
 * Response carrying the job list alongside the inherited Result flag.
 */
using System.Collections.Generic;

namespace Alnorel.CyraVan.API.DTO;

public class GetJobsResponseDto : ResponseBase
{
    public IEnumerable<JobDto> Jobs { get; set; }
}
