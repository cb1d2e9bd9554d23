/*
 * Hands out a new IssuesRepository for the given connection info on every Create call, with
 * nothing cached.
 */
using Alnorel.CyraVan.Core.Util;

namespace Alnorel.CyraVan.Core.App.Data;

    public class IssuesRepositoryFactory : IIssuesRepositoryFactory
    {
        public IIssuesRepository Create(SqlConnectionInfo connectionInfo)
        {
            return new IssuesRepository(connectionInfo);
        }
    }
