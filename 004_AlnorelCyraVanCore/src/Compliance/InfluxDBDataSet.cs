/*
 * Reads the rows of an InfluxDB query into ComplianceObject instances. Each object gets the query
 * name, the grouped tags of its series, the object name expression and the column alias map.
 * LoadData reads the whole response into memory, while ReadDataAsync streams rows chunk by chunk
 * to a callback that can stop the read. Both first collect the field names, passed through
 * ResolveColumnAlias, and call EnsureKeys with that set on each object. Any failure other than
 * cancellation is rethrown as an exception whose message names the endpoint, database, user and
 * query name, with the original as inner exception.
 */
using System.Threading;
using Alnorel.CyraVan.Core.Util;
using Vibrant.InfluxDB.Client;
using Vibrant.InfluxDB.Client.Rows;

namespace Alnorel.CyraVan.Core.Compliance
{
    public class InfluxDBDataSet : DataSet
    {
        /// <summary>
        /// Cast once in the constructor, so passing any other ConnectionInfo type throws
        /// InvalidCastException there rather than at query time.
        /// </summary>
        private InfluxConnectionInfo connectionInfo;
        /// <summary>
        /// Number of rows per chunk requested from the server in both streaming passes.
        /// </summary>
        private const int PreviewChunkSize = 1000;

        public InfluxDBDataSet(ConnectionInfo connectionInfo)
        {
            this.connectionInfo = (InfluxConnectionInfo)connectionInfo;
        }

        public override async Task<List<ComplianceObject>> LoadData()
        {
            var objectList = new List<ComplianceObject>();
            // Declared outside the try so the catch can report it. It stays null if building the
            // Uri fails, and the error message then shows the raw scheme, server and port instead.
            Uri? endpointUri = null;
            try
            {
                endpointUri = new Uri($"{connectionInfo.Scheme}://{connectionInfo.ServerName}:{connectionInfo.Port}");
                using (var client = new InfluxClient(endpointUri, connectionInfo.UserName, connectionInfo.Password))
                {
                    var result = await client.ReadAsync<DynamicInfluxRow>(connectionInfo.DatabaseName, Query);

                    if (result?.Results != null)
                    {
                        foreach (var results in result.Results)
                        {
                            if (results?.Series != null)
                            {
                                // The set is rebuilt for each statement result, so objects from
                                // different results in one response can end up with different key
                                // sets.
                                var fieldNames = new HashSet<string>(StringComparer.Ordinal);
                                // This first pass only gathers field names across all series, so
                                // the second pass can give every row of this result the same keys.
                                foreach (var series in results.Series)
                                {
                                    if (series?.Rows == null)
                                        continue;

                                    foreach (var dr in series.Rows)
                                    {
                                        foreach (var fieldName in dr.Fields.Keys)
                                        {
                                            fieldNames.Add(ResolveColumnAlias(fieldName));
                                        }
                                    }
                                }

                                foreach (var series in results.Series)
                                {
                                    if (series?.Rows != null)
                                    {
                                        foreach (DynamicInfluxRow dr in series.Rows)
                                        {
                                            var compValue = new ComplianceObject(dr, series.GroupedTags, ObjectNameExpression, ColumnAliasMap) { QueryName = QueryName };
                                            compValue.EnsureKeys(fieldNames);
                                            objectList.Add(compValue);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the try, such as an invalid Uri or a server error, is wrapped
                // together with the connection details.
                throw CreateQueryException(ex, endpointUri);
            }
            return objectList;
        }

        public override async Task ReadDataAsync(Func<ComplianceObject, bool> shouldContinue, CancellationToken cancellationToken = default)
        {
            // A null callback throws ArgumentNullException here, before the query runs and outside
            // any wrapping.
            ArgumentNullException.ThrowIfNull(shouldContinue);

            Uri? endpointUri = null;

            try
            {
                cancellationToken.ThrowIfCancellationRequested();

                endpointUri = new Uri($"{connectionInfo.Scheme}://{connectionInfo.ServerName}:{connectionInfo.Port}");
                using (var client = new InfluxClient(endpointUri, connectionInfo.UserName, connectionInfo.Password))
                {
                    // Collect the field names of the whole query so every compliance object gets the same keys.
                    var fieldNames = await ReadFieldNamesAsync(client, cancellationToken);
                    var queryOptions = new InfluxQueryOptions
                    {
                        ChunkSize = PreviewChunkSize
                    };

                    // The same query runs a second time here, after ReadFieldNamesAsync has read
                    // it through once, so each row is fetched from the server twice.
                    using (var resultSet = await client.ReadChunkedAsync<DynamicInfluxRow>(
                        connectionInfo.DatabaseName,
                        Query,
                        queryOptions,
                        cancellationToken))
                    {
                        var result = await resultSet.GetNextResultAsync(cancellationToken);

                        // Results, then series, then chunks are pulled one at a time. Each Get
                        // call returns null when its level is exhausted, which ends the matching
                        // loop.
                        while (result != null)
                        {
                            // A failed statement result stops the read with the server's error
                            // message, and the outer catch then wraps it.
                            if (!result.Succeeded)
                            {
                                throw new InvalidOperationException(result.ErrorMessage);
                            }

                            var series = await result.GetNextSeriesAsync(cancellationToken);

                            while (series != null)
                            {
                                var chunk = await series.GetNextChunkAsync(cancellationToken);

                                while (chunk != null)
                                {
                                    foreach (var row in chunk.Rows)
                                    {
                                        // Checked for each row so that a cancel takes effect
                                        // between rows, even inside a chunk of 1000 rows.
                                        cancellationToken.ThrowIfCancellationRequested();

                                        var value = new ComplianceObject(row, series.GroupedTags, ObjectNameExpression, ColumnAliasMap) { QueryName = QueryName };

                                        value.EnsureKeys(fieldNames);

                                        // Returning false stops the read at once: the using blocks
                                        // dispose the result set and the client, and no later
                                        // chunks are requested.
                                        if (!shouldContinue(value))
                                        {
                                            return;
                                        }
                                    }

                                    chunk = await series.GetNextChunkAsync(cancellationToken);
                                }

                                series = await result.GetNextSeriesAsync(cancellationToken);
                            }

                            result = await resultSet.GetNextResultAsync(cancellationToken);
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown unchanged so that callers see
                // OperationCanceledException rather than the wrapped query error from the catch
                // below.
                throw;
            }
            catch (Exception ex)
            {
                throw CreateQueryException(ex, endpointUri);
            }
        }

        /// <summary>
        /// Streams the full query once and returns the union of its field names, after
        /// ResolveColumnAlias, across every result, series and chunk. With no rows it returns an
        /// empty set. The comparison is ordinal, so names that differ only in case stay separate.
        /// </summary>
        private async Task<HashSet<string>> ReadFieldNamesAsync(
            InfluxClient client,
            CancellationToken cancellationToken)
        {
            var fieldNames = new HashSet<string>(StringComparer.Ordinal);
            var queryOptions = new InfluxQueryOptions
            {
                ChunkSize = PreviewChunkSize
            };

            using (var resultSet = await client.ReadChunkedAsync<DynamicInfluxRow>(
                connectionInfo.DatabaseName,
                Query,
                queryOptions,
                cancellationToken))
            {
                var result = await resultSet.GetNextResultAsync(cancellationToken);

                while (result != null)
                {
                    if (!result.Succeeded)
                    {
                        throw new InvalidOperationException(result.ErrorMessage);
                    }

                    var series = await result.GetNextSeriesAsync(cancellationToken);

                    while (series != null)
                    {
                        var chunk = await series.GetNextChunkAsync(cancellationToken);

                        while (chunk != null)
                        {
                            foreach (var row in chunk.Rows)
                            {
                                cancellationToken.ThrowIfCancellationRequested();

                                foreach (var fieldName in row.Fields.Keys)
                                {
                                    fieldNames.Add(ResolveColumnAlias(fieldName));
                                }
                            }

                            chunk = await series.GetNextChunkAsync(cancellationToken);
                        }

                        series = await result.GetNextSeriesAsync(cancellationToken);
                    }

                    result = await resultSet.GetNextResultAsync(cancellationToken);
                }
            }

            return fieldNames;
        }

        /// <summary>
        /// Reads connectionInfo with null-conditional access, so the message is still built if that
        /// field is null. A null or empty user or database is shown as &lt;null or empty&gt;. The
        /// password is not part of the message.
        /// </summary>
        private Exception CreateQueryException(Exception ex, Uri? endpointUri)
        {
            var uriString = endpointUri?.ToString()
                            ?? $"Failed to parse ({connectionInfo?.Scheme}://{connectionInfo?.ServerName}:{connectionInfo?.Port})";

            var user = string.IsNullOrEmpty(connectionInfo?.UserName) ? "<null or empty>" : connectionInfo.UserName;
            var database = string.IsNullOrEmpty(connectionInfo?.DatabaseName) ? "<null or empty>" : connectionInfo.DatabaseName;

            var msg = $"InfluxDB Query Failed. " +
                      $"Target: {uriString} | " +
                      $"Database: {database} | " +
                      $"User: {user} | " +
                      $"QueryName: {QueryName ?? "<null>"} | " +
                      $"Check influxdb_connectionkey";

            return new Exception(msg, ex);
        }
    }
}
