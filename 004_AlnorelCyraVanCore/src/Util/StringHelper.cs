/*
 * Replaces $name$ placeholders in text with values from a dictionary. ReplaceSqlTokens quotes each
 * value according to where it sits: as a bracketed identifier or as an N'' string literal. It
 * throws for bare tokens and for missing or null values. ReplaceTokens inserts each value's raw
 * text, "NULL" for null, and a visible marker for unknown keys.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;

namespace Alnorel.CyraVan.Core.Util
{
    public class StringHelper
    {
        /// <summary>
        /// Names are word characters and dots, as in $db.name$.
        /// </summary>
        static readonly Regex re = new Regex(@"\$([\w.]+)\$", RegexOptions.Compiled);
        /// <summary>
        /// The bracketed and quoted forms come first in the alternation, so the unquoted branch
        /// matches only tokens with neither. An optional n or N before the quote is consumed, so
        /// the output always carries a single N prefix.
        /// </summary>
        static readonly Regex sqlTokens = new Regex(@"\[\$(?<identifier>[\w.]+)\$\]|[nN]?'\$(?<literal>[\w.]+)\$'|\$(?<unquoted>[\w.]+)\$", RegexOptions.Compiled);

        public static string ReplaceSqlTokens(string text, Dictionary<string, object> values)
        {
            return sqlTokens.Replace(text, match =>
            {
                Group identifierGroup = match.Groups["identifier"];
                Group literalGroup = match.Groups["literal"];
                string key = identifierGroup.Success ? identifierGroup.Value
                    : literalGroup.Success ? literalGroup.Value
                    : match.Groups["unquoted"].Value;

                // A key that is present but null is treated the same as a missing key.
                if (!values.TryGetValue(key, out object value) || value == null)
                {
                    throw new InvalidOperationException("Missing value for SQL token '" + key + "'.");
                }

                string text = value.ToString();
                if (identifierGroup.Success)
                {
                    // Identifiers longer than 128 characters are rejected, since 128 is SQL
                    // Server's identifier length limit.
                    if (string.IsNullOrWhiteSpace(text) || text.Length > 128)
                    {
                        throw new InvalidOperationException("Invalid identifier for SQL token '" + key + "'.");
                    }

                    // Closing brackets are doubled, so the value a]b becomes [a]]b].
                    return "[" + text.Replace("]", "]]") + "]";
                }

                if (literalGroup.Success)
                {
                    // Single quotes are doubled, so O'Neil becomes N'O''Neil'.
                    return "N'" + text.Replace("'", "''") + "'";
                }

                // A token with no brackets or quotes is refused even when its value exists, rather
                // than being inserted unquoted.
                throw new InvalidOperationException("SQL token '" + key + "' must be enclosed in brackets or a string literal.");
            });
        }

        public static string ReplaceTokens(string text, Dictionary<string, object> values)
        {
            return re.Replace(text, match =>
            {
                string key = match.Groups[1].Value;
                // Lookup uses the dictionary's own key comparer.
                if (values.ContainsKey(key))
                {
                    if (values[key] == null)
                    {
                        return "NULL";
                    }
                    return values[key].ToString();
                }
                else
                {
                    // An unknown key leaves a marker instead of throwing; for example, $user$
                    // becomes $TAG_user_NOT_FOUND$.
                    return "$TAG_" + key + "_NOT_FOUND$";
                }
            });
        }
    }
}
