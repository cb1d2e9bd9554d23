using System.Data;
using Vibrant.InfluxDB.Client.Rows;

namespace Alnorel.CyraVan.Core.Compliance
{
    /// <summary>
    /// One row of a data set: its values under their aliased column names, and the server,
    /// database and object it describes, taken from the sql_instance, database_name and
    /// elastic_pool_name columns unless the data set's object name expression says otherwise.
    /// </summary>
    public class ComplianceObject
    {
        public Dictionary<string, object> Values { get; set; } = new Dictionary<string, object>(StringComparer.Ordinal);
        public string? Server { get; set; }
        public string? Database { get; set; }
        public string? Object { get; set; }
        public string? ServerGroup { get; set; }
        public IEnumerable<string>? ServerTags { get; set; }
        public string? QueryName { get; set; }

        public ComplianceObject() { }

        /// <summary>
        /// The series' grouping tags come first, then the row's columns; the row's time is kept
        /// under "time".
        /// </summary>
        public ComplianceObject(DynamicInfluxRow row, IDictionary<string, object> groupedTags, string objectNameExpression, IReadOnlyDictionary<string, string> aliasMap)
            : this(RowValues(row, groupedTags), objectNameExpression, aliasMap)
        {
        }

        public ComplianceObject(Dictionary<string, object> values, string objectNameExpression, IReadOnlyDictionary<string, string> aliasMap)
        {
            foreach (var kv in values)
            {
                Values[aliasMap != null && aliasMap.TryGetValue(kv.Key, out var alias) ? alias : kv.Key] = kv.Value ?? DBNull.Value;
            }

            Server = Text("sql_instance");
            Database = Text("database_name");
            Object = string.IsNullOrWhiteSpace(objectNameExpression) ? Text("elastic_pool_name") : EvaluateExpression(objectNameExpression);
        }

        /// <summary>
        /// Adds each missing key with a null (DBNull) value, so every object of a data set has the
        /// same columns.
        /// </summary>
        public void EnsureKeys(IEnumerable<string> keys)
        {
            foreach (var key in keys)
            {
                Values.TryAdd(key, DBNull.Value);
            }
        }

        private string? Text(string key) =>
            Values.TryGetValue(key, out var value) && value != DBNull.Value ? Convert.ToString(value) : null;

        /// <summary>
        /// The expression is a DataColumn expression over the values, e.g. "schema_name + '.' +
        /// table_name", or simply a column name.
        /// </summary>
        private string? EvaluateExpression(string expression)
        {
            using var table = new DataTable();
            foreach (var kv in Values)
            {
                table.Columns.Add(kv.Key, kv.Value == DBNull.Value ? typeof(object) : kv.Value.GetType());
            }
            table.Rows.Add(Values.Values.ToArray());
            table.Columns.Add("ObjectName", typeof(string), expression);
            return table.Rows[0]["ObjectName"] as string;
        }

        private static Dictionary<string, object> RowValues(DynamicInfluxRow row, IDictionary<string, object> groupedTags)
        {
            var values = new Dictionary<string, object>(StringComparer.Ordinal);
            if (groupedTags != null)
            {
                foreach (var tag in groupedTags)
                {
                    values[tag.Key] = tag.Value;
                }
            }
            if (row.Timestamp != null)
            {
                values["time"] = row.Timestamp.Value;
            }
            foreach (var field in row.Fields)
            {
                values[field.Key] = field.Value!;
            }
            return values;
        }
    }
}
