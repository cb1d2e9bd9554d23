/*
 * Job kinds are numbered from 1, so zero matches no named member.
 */
namespace Alnorel.CyraVan.API.DTO;

public enum JobTypeEnum
{
    Backup = 1,
    ExecuteQuery = 2,
    ExecuteCommand = 3
}
