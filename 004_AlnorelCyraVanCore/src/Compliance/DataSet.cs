/*
 * Abstract base for a query-backed source of compliance objects. Subclasses supply LoadData, and
 * ReadDataAsync passes its rows one by one to a caller callback that can stop early. Column
 * aliases are stored as one comma-separated string of source=alias pairs, parsed on demand into a
 * case-sensitive map that ResolveColumnAlias uses to rename source columns.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using System.Threading;
using System.Threading.Tasks;

namespace Alnorel.CyraVan.Core.Compliance {
    public abstract class DataSet
    {
        public Guid Id { get; set; }
        public string DataSource { get; set; }
        public string Query { get; set; }
        public string QueryName { get; set; }
        public string ObjectNameExpression { get; set; }
        public string ColumnAliases { get; set; }

        /// <summary>
        /// Parsed again on every access, so a change to ColumnAliases shows at once, and every
        /// lookup pays for a parse.
        /// </summary>
        public IReadOnlyDictionary<string, string> ColumnAliasMap => ParseColumnAliases(this.ColumnAliases);

        /// <summary>
        /// Returns the mapped alias when there is one, otherwise the name unchanged: with
        /// "db=database_name", "db" gives "database_name" but "DB" gives "DB".
        /// </summary>
        public string ResolveColumnAlias(string? sourceColumnName)
        {
            if (sourceColumnName != null &&
                this.ColumnAliasMap.TryGetValue(sourceColumnName, out var aliasedName) &&
                !string.IsNullOrWhiteSpace(aliasedName)) {
                return aliasedName;
            }

            return sourceColumnName;
        }

        public abstract Task<List<ComplianceObject>> LoadData();

        public virtual async Task ReadDataAsync(Func<ComplianceObject, bool> shouldContinue, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(shouldContinue);

            // All rows are loaded before the first callback. Returning false stops the loop, and
            // cancellation is checked once per row.
            var rows = await this.LoadData();
            foreach (var row in rows) {
                cancellationToken.ThrowIfCancellationRequested();
                if (!shouldContinue(row)) {
                    break;
                }
            }
        }

        private static Dictionary<string, string> ParseColumnAliases(string? columnAliases)
        {
            var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
            if (string.IsNullOrWhiteSpace(columnAliases)) {
                return aliases;
            }

            var parts = columnAliases.Split(',', StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts) {
                // The limit of 2 keeps later '=' signs in the alias, so "a = b=c" maps "a" to
                // "b=c". Pairs with no '=' or with an empty side are skipped, and a repeated
                // source keeps its last alias.
                var kvp = part.Split('=', 2);
                if (kvp.Length != 2) continue;
                var source = kvp[0].Trim();
                var alias = kvp[1].Trim();
                if (source.Length == 0 || alias.Length == 0) {
                    continue;
                }

                aliases[source] = alias;
            }

            return aliases;
        }
    }
}
