/*
 * Creates a PredicateRepository for the given connection, so callers depend only on the
 * interfaces.
 */
namespace Alnorel.CyraVan.Core.App.Data
{
    using Alnorel.CyraVan.Core.Util;
    using System.Security.Cryptography;

    public class PredicateRepositoryFactory
    : IPredicateRepositoryFactory
    {
        public IPredicateRepository Create(SqlConnectionInfo connectionInfo) => new PredicateRepository(connectionInfo);
    }
}
