/*
 * Persists an EvaluationSummary to InfluxDB as aggregated counts. Each evaluation result becomes
 * one flat record with a 0 or 1 for each outcome. Records are grouped by summary id, evaluation
 * time, policy, predicate and server, and each group becomes one point with summed counts. The
 * points are written in one blocking call to the configured database and measurement. Errors are
 * logged and collected in persistenceErrors rather than thrown, and loading a summary back is
 * refused.
 */
using NLog;
using Alnorel.CyraVan.Core.Util;
using Vibrant.InfluxDB.Client;

namespace Alnorel.CyraVan.Core.Compliance
{
    public class InfluxDBEvaluationResultAdapter : EvaluationResultDataAdapter
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();
        public InfluxConnectionInfo ConnectionInfo { get; set; }
        public string Database { get; set; }
        public string MeasurementName { get; set; }

        public InfluxDBEvaluationResultAdapter(EvaluationSummary summary, InfluxConnectionInfo info, string measurementName) : base(summary)
        {
            this.ConnectionInfo = info;
            // Database is copied from the connection info once, so replacing ConnectionInfo
            // afterwards does not change it.
            this.Database = info.DatabaseName;
            this.MeasurementName = measurementName;
        }

        public override EvaluationSummary LoadById(Guid id)
        {
            throw new NotSupportedException("Loading an evaluation summary from InfluxDB is not supported.");
        }

        public override void Save(out List<Exception> persistenceErrors)
        {
            persistenceErrors = new List<Exception>();
            try
            {
                // The write is skipped unless at least one policy has results. This also
                // guarantees that the grouping below yields at least one point, so First() further
                // down has an element. A null Results list throws here and is recorded by the
                // outer catch.
                if (Summary.EvaluationResults.Where(ev => ev.Results.Count > 0).Any())
                {
                    InfluxClient client = null;
                    // Credentials are passed only when a user name is set; otherwise the client
                    // connects without them.
                    if (!String.IsNullOrEmpty(ConnectionInfo.UserName))
                    {
                        client = new InfluxClient(new Uri(ConnectionInfo.ConnectionString), ConnectionInfo.UserName, ConnectionInfo.Password);
                    }
                    else
                    {
                        client = new InfluxClient(new Uri(ConnectionInfo.ConnectionString));
                    }

                    // Each of the four outcomes sets its own counter to 1 and the others to 0,
                    // while any other outcome value adds nothing to any counter.
                    var r = from er in Summary.EvaluationResults
                            from res in er.Results
                            select new
                            {
                                summary_id = Summary.Id,
                                evaluation_time = Summary.EvaluationDate,
                                policy_name = er.Policy?.Name,
                                predicate_name = res.Predicate?.Name,
                                server_name = res.Source?.Server,
                                database_name = res.Source?.Database,
                                object_name = res.Source?.Object,
                                success_count = res.Outcome == Outcome.Passed ? 1 : 0,
                                failure_count = res.Outcome == Outcome.Failed ? 1 : 0,
                                skipped_count = res.Outcome == Outcome.Skipped ? 1 : 0,
                                error_count = res.Outcome == Outcome.Error ? 1 : 0
                            };

                    // Example: one policy and predicate on one server with two Passed results and
                    // one Failed result become a single point with SuccessCount 2 and FailureCount
                    // 1. Results on another server form a separate point.
                    var db = from results in r
                             group results by new { results.summary_id, results.evaluation_time, results.policy_name, results.predicate_name, results.server_name } into grp
                             select new InfluxDBEvaluationResultModel
                             {
                                 Id = grp.Key.summary_id.ToString(),
                                 Timestamp = grp.Key.evaluation_time,
                                 PolicyName = grp.Key.policy_name,
                                 Predicate = grp.Key.predicate_name,
                                 Server = grp.Key.server_name,
                                 SuccessCount = grp.Sum(g => g.success_count),
                                 FailureCount = grp.Sum(g => g.failure_count),
                                 SkippedCount = grp.Sum(g => g.skipped_count),
                                 ErrorCount = grp.Sum(g => g.error_count)
                             };

                    try
                    {
                        // Wait blocks until the write finishes. A failure surfaces as an exception
                        // caught below, so the debug line is reached only after a successful
                        // write.
                        client.WriteAsync(
                               Database,
                               MeasurementName,
                               db.ToArray()).Wait();
                        // First() runs the lazy grouping query again to read the summary id, which
                        // all points share.
                        logger.Debug("InfluxDBEvaluation: Insert data of {Id} completed", db.First().Id);
                    }
                    catch (Exception ex)
                    {
                        persistenceErrors.Add(ex);
                        logger.Error(ex, "InfluxDBEvaluation: Exception in WriteAsync of InfluxDBEvaluationResultAdapter.");
                    }
                }
                else
                { logger.Info("InfluxDBEvaluation: No results in the evaluation summary found. No data write on influxdb."); }

            }
            catch (Exception ex)
            {
                persistenceErrors.Add(ex);
                logger.Error(ex, "InfluxDBEvaluation: Exception thrown.");
            }
        }

        /// <summary>
        /// One InfluxDB point: the timestamp comes from the evaluation date, the four tag
        /// properties identify the group, and the four counters are stored as integer fields.
        /// </summary>
        public class InfluxDBEvaluationResultModel
        {
            [InfluxTimestamp]
            public DateTime Timestamp { get; set; }
            [InfluxTag("ID")]
            public string Id { get; set; }
            [InfluxTag("Policy")]
            public string PolicyName { get; set; }
            [InfluxTag("Predicate")]
            public string Predicate { get; set; }
            [InfluxTag("Server")]
            public string Server { get; set; }
            [InfluxField("SuccessCount")]
            public int SuccessCount { get; set; }
            [InfluxField("FailureCount")]
            public int FailureCount { get; set; }
            [InfluxField("SkippedCount")]
            public int SkippedCount { get; set; }
            [InfluxField("ErrorCount")]
            public int ErrorCount { get; set; }

        }
    }
}
