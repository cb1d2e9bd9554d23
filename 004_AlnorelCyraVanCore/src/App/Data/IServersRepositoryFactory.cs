/*
 * Builds a servers repository bound to a given SQL connection description.
 */
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IServersRepositoryFactory
{
    IServersRepository Create(SqlConnectionInfo connectionInfo);
}
