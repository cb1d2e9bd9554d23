/*
 * Converts a sequence of objects into a DataTable in two passes: first it builds the columns from
 * the element type and the first item, then it adds one row per item. It also derives a Guid from
 * a string's MD5 hash. A plain property maps to one column. A Dictionary<String, Object> property
 * spreads into one column per key, and Server and Database properties spread into columns prefixed
 * "server_" and "database_". Both passes walk the same property list in the same order, so each
 * cell the second pass writes matches a column the first pass created.
 */
using Alnorel.CyraVan.Core.App.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Data;
using System.Security.Cryptography;
using System.Text;

namespace Alnorel.CyraVan.Core.Util;

public static class Extensions
{
    /// <summary>
    /// An empty sequence still yields a table with columns for the plain, Server and Database
    /// properties, but with no rows.
    /// </summary>
    public static DataTable ToDataTable<T>(this IEnumerable<T> self)
    {
        var properties = typeof(T).GetProperties();
        var dataTable = new DataTable();

        foreach (var pi in properties)
        {
            // Dictionary columns come from the first item only; an empty sequence adds none. Keys
            // that appear only in later items have no column, so writing them to the row throws.
            if (pi.PropertyType == typeof(Dictionary<String, Object>))
            {
                var dictionary = self.Any() ? pi.GetValue(self.First()) as Dictionary<String, Object> : new Dictionary<String, Object>();
                foreach (var kvPair in dictionary)
                {
                    if (kvPair.Value == null || kvPair.Value == DBNull.Value)
                    {
                        dataTable.Columns.Add(kvPair.Key, typeof(Object));
                    }
                    else
                    {
                        // The column type comes from the first item's runtime value. If the first
                        // value is 5, the column is Int32, so later items must hold values that
                        // convert to Int32. A key whose first value is null becomes an Object
                        // column that accepts anything.
                        dataTable.Columns.Add(kvPair.Key, Nullable.GetUnderlyingType(kvPair.Value.GetType()) ?? kvPair.Value.GetType());
                    }
                }
            }
            else if (pi.PropertyType == typeof(Server))
            {
                var server = self.Any() ? pi.GetValue(self.First()) as Server : null;
                foreach (var property in typeof(Server).GetProperties())
                {
                    // Skipping names that already exist lets a second Server-typed property share
                    // the same prefixed columns instead of failing on a duplicate column name. In
                    // the row pass, both properties then write into the same cells, and the later
                    // property overwrites the earlier one.
                    if (!dataTable.Columns.Contains("server_" + property.Name))
                    {
                        Object value = null;
                        if (server != null)
                        {
                            value = property.GetValue(server);
                        }
                        if (value == null || value == DBNull.Value)
                        {
                            // With no first value to inspect, the declared type decides:
                            // List<String> becomes String and int? becomes Int32. The column
                            // therefore exists even when the first item's Server is null.
                            dataTable.Columns.Add("server_" + property.Name, property.PropertyType == typeof(List<String>) ? typeof(String) : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                        }
                        else if (property.PropertyType == typeof(List<String>))
                        {
                            // Lists are stored as one comma-joined string, so the column is String
                            // whatever the list holds.
                            dataTable.Columns.Add("server_" + property.Name, typeof(String));
                        }
                        else
                        {
                            // A non-null value types the column by its runtime type, which can be
                            // narrower than the declared type, for example String for a property
                            // declared as Object.
                            dataTable.Columns.Add("server_" + property.Name, Nullable.GetUnderlyingType(value.GetType()) ?? value.GetType());
                        }
                    }
                }
            }
            else if (pi.PropertyType == typeof(Database))
            {
                // The Database columns follow the same typing rules as the Server columns, under
                // the "database_" prefix.
                var database = self.Any() ? pi.GetValue(self.First()) as Database : null;
                foreach (var property in typeof(Database).GetProperties())
                {
                    if (!dataTable.Columns.Contains("database_" + property.Name))
                    {
                        Object value = null;
                        if (database != null)
                        {
                            value = property.GetValue(database);
                        }
                        if (value == null || value == DBNull.Value)
                        {
                            dataTable.Columns.Add("database_" + property.Name, property.PropertyType == typeof(List<String>) ? typeof(String) : Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
                        }
                        else if (property.PropertyType == typeof(List<String>))
                        {
                            dataTable.Columns.Add("database_" + property.Name, typeof(String));
                        }
                        else
                        {
                            dataTable.Columns.Add("database_" + property.Name, Nullable.GetUnderlyingType(value.GetType()) ?? value.GetType());
                        }
                    }
                }
            }
            else
            {
                // DataColumn does not accept Nullable<T>, so int? becomes an Int32 column and
                // nulls are stored as DBNull instead.
                dataTable.Columns.Add(pi.Name, Nullable.GetUnderlyingType(pi.PropertyType) ?? pi.PropertyType);
            }
        }

        foreach (var item in self)
        {
            var row = dataTable.NewRow();
            // The row joins the table before its cells are set. If an assignment throws partway
            // through, a partly filled row stays in the table.
            dataTable.Rows.Add(row);
            foreach (var pi in properties)
            {
                if (pi.PropertyType == typeof(Dictionary<String, Object>))
                {
                    var dictionary = pi.GetValue(item) as Dictionary<String, Object>;
                    foreach (var kvPair in dictionary)
                    {
                        row[kvPair.Key] = kvPair.Value;
                    }
                }
                else if (pi.PropertyType == typeof(Server))
                {
                    var server = pi.GetValue(item) as Server;
                    foreach (var property in typeof(Server).GetProperties())
                    {
                        if (property.PropertyType == typeof(List<String>))
                        {
                            if (server != null && property.GetValue(server) != null && property.GetValue(server) != DBNull.Value)
                            {
                                if (property.GetValue(server) != null && property.GetValue(server) != DBNull.Value)
                                {
                                    // A list holding "a" and "b" is stored as "a,b".
                                    row["server_" + property.Name] = String.Join(",", property.GetValue(server) as List<String>);
                                }
                                else
                                {
                                    row["server_" + property.Name] = DBNull.Value;
                                }
                            }
                            else if (dataTable.Columns.Contains("server_" + property.Name))
                            {
                                row["server_" + property.Name] = server != null ? property.GetValue(server) ?? DBNull.Value : DBNull.Value;
                            }
                        }
                        else if (server != null && property.GetValue(server) != null && property.GetValue(server) != DBNull.Value)
                        {
                            if (dataTable.Columns.Contains("server_" + property.Name))
                            {
                                row["server_" + property.Name] = property.GetValue(server);
                            }
                        }
                        else if (dataTable.Columns.Contains("server_" + property.Name))
                        {
                            // Null values and a null Server both store DBNull, the value DataRow
                            // uses for an empty cell.
                            row["server_" + property.Name] = DBNull.Value;
                        }
                    }
                }
                else if (pi.PropertyType == typeof(Database))
                {
                    // Database cells are written by the same rules as Server cells: lists
                    // comma-joined, nulls stored as DBNull.
                    var database = pi.GetValue(item) as Database;
                    foreach (var property in typeof(Database).GetProperties())
                    {
                        if (property.PropertyType == typeof(List<String>))
                        {
                            if (dataTable.Columns.Contains("database_" + property.Name))
                            {
                                if (database != null && property.GetValue(database) != null && property.GetValue(database) != DBNull.Value)
                                {
                                    row["database_" + property.Name] = String.Join(",", property.GetValue(database) as List<String>);
                                }
                                else
                                {
                                    row["database_" + property.Name] = database != null ? property.GetValue(database) ?? DBNull.Value : DBNull.Value;
                                }
                            }
                        }
                        else if (database != null && property.GetValue(database) != null && property.GetValue(database) != DBNull.Value)
                        {
                            if (dataTable.Columns.Contains("database_" + property.Name))
                            {
                                row["database_" + property.Name] = property.GetValue(database);
                            }
                        }
                        else if (dataTable.Columns.Contains("database_" + property.Name))
                        {
                            row["database_" + property.Name] = DBNull.Value;
                        }
                    }
                }
                else if (dataTable.Columns.Contains(pi.Name))
                {
                    // A null property value is stored as DBNull, since the column type was
                    // unwrapped from Nullable.
                    row[pi.Name] = pi.GetValue(item) ?? DBNull.Value;
                }
            }
        }
        return dataTable;
    }

    public static Guid ToGuid(this String data)
    {
        // MD5 yields 16 bytes, exactly the size the Guid byte-array constructor needs, so equal
        // strings always give the same Guid. The bytes come from Encoding.Default, so results
        // match only where that encoding is the same.
        return new Guid(MD5.Create().ComputeHash(Encoding.Default.GetBytes(data)));
    }
}
