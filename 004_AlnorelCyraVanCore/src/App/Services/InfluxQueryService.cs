/*
 * Fetches, for one organization, the latest "Active Transactions" reading from the past hour for
 * each SQL instance, database and elastic pool. It reads from the Influx database whose connection
 * details are stored on that organization. Any failure gives an empty list.
 */
using Microsoft.Extensions.Configuration;
using Alnorel.CyraVan.Core.App.Data;
using Alnorel.CyraVan.Core.Compliance;
using Alnorel.CyraVan.Core.Util;
using System.Text.Json;

namespace Alnorel.CyraVan.Core.App.Services
{
    public class InfluxQueryService : IInfluxQueryService
    {
        private readonly IOrganizationsRepository _organizazionsRepository;

        public InfluxQueryService(IOrganizationsRepository organizazionsRepository)
        {
            _organizazionsRepository = organizazionsRepository;
        }
        public async Task<List<ComplianceObject>> GetRecentInstancesDataReceivedAsync(string organizationName)
        {
            // The inner query keeps LAST(value) per group, only for the 'Total' instance of that
            // counter; the outer SELECT * returns those rows as they are.
            var query = """
            SELECT *
            FROM (
                SELECT LAST(value) AS value
                FROM "sqlserver_performance"
                WHERE time > now() - 1h
                AND instance = 'Total'
                AND counter = 'Active Transactions'
                GROUP BY sql_instance, database_name, elastic_pool_name
            )                 
            """;


            try
            {
                var org = await _organizazionsRepository.GetAsync(organizationName);


                // The organization's stored connection settings are copied field by field into a
                // new InfluxConnectionInfo for this query.
                InfluxDBDataSet dataSet = new InfluxDBDataSet(new InfluxConnectionInfo
                {
                    UserName = org.InfluxConnectionInfo.UserName,
                    Password = org.InfluxConnectionInfo.Password,
                    Scheme = org.InfluxConnectionInfo.Scheme,
                    DatabaseName = org.InfluxConnectionInfo.DatabaseName,
                    Port = org.InfluxConnectionInfo.Port,
                    ServerName = org.InfluxConnectionInfo.ServerName,
                });

                dataSet.Query = query;

                var influxData = await dataSet.LoadData();


                return influxData;
            }
            catch (Exception)
            {


                // Any exception, including a null organization or null connection info, ends here,
                // so callers get the same empty list on failure as for an hour with no data.
                return new List<ComplianceObject>();
            }

        }

    }
}
