/*
 * Builds an issues repository bound to a given SQL connection description.
 */
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IIssuesRepositoryFactory
{
    IIssuesRepository Create(SqlConnectionInfo connectionInfo);
}
