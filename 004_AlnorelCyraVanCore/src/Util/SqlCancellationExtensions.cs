/*
 * Treats a SqlException as a cancellation when the token has been cancelled, whatever the error,
 * or when the error number is 3980 or the message reports a user cancellation.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Threading;

namespace Alnorel.CyraVan.Core.Util;

internal static class SqlCancellationExtensions
{
    private const int BatchAbortedErrorNumber = 3980;

    public static bool IsCancellation(this SqlException ex, CancellationToken cancellationToken)
    {
        if (cancellationToken.IsCancellationRequested)
        {
            return true;
        }

        return ex.Number == BatchAbortedErrorNumber || ex.Message.Contains("Operation cancelled by user", StringComparison.InvariantCultureIgnoreCase);
    }
}
