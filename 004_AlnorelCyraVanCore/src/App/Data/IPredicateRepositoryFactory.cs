/*
 * Builds a predicate repository bound to a given SQL connection description.
 */
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

public interface IPredicateRepositoryFactory
{
    IPredicateRepository Create(SqlConnectionInfo connectionInfo);
}
