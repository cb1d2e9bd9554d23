using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace Alnorel.CyraVan.Core.Compliance
{
    public static class PredicateExtensions
    {
        /// <summary>
        /// Compares version strings using standard version comparison (e.g. "16.0.1000" vs "15.0.4153")
        /// </summary>
        public static bool IsVersionGreaterThan(this string actual, string expected)
        {
            // A null or empty side counts as "not greater", never as an error.
            if (string.IsNullOrEmpty(actual) || string.IsNullOrEmpty(expected))
            {
                return false;
            }

            // Version needs two to four numeric parts, so "16" or "16.0.1000-CU" fails to parse
            // and yields false.
            return Version.TryParse(actual, out var actualVersion) && 
                   Version.TryParse(expected, out var expectedVersion) &&
                   actualVersion > expectedVersion;
        }

        /// <summary>
        /// Checks if a value matches a regex pattern
        /// </summary>
        public static bool MatchesPattern(this string value, string pattern)
        {
            // An empty pattern returns false here, although it would otherwise match every string.
            if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(pattern))
            {
                return false;
            }

            // The pattern is not anchored, so "SQL" matches "MySQL2019"; a malformed pattern
            // throws ArgumentException.
            return Regex.IsMatch(value, pattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Checks if a numeric value is within a specified range
        /// </summary>
        public static bool IsInRange(this object value, double min, double max)
        {
            if (value == null)
            {
                return false;
            }

            // Parses the ToString text with the current culture, so a decimal comma or point may
            // fail depending on locale; both bounds are inclusive.
            return double.TryParse(value.ToString(), out var numericValue) &&
                   numericValue >= min &&
                   numericValue <= max;
        }

        /// <summary>
        /// Checks if a string contains any of the specified substrings (case insensitive)
        /// </summary>
        public static bool ContainsAny(this string value, params string[] items)
        {
            if (string.IsNullOrEmpty(value) || items == null || items.Length == 0)
            {
                return false;
            }

            // An empty string inside items matches any value, since IndexOf of "" is 0; a null
            // item throws.
            return items.Any(item => value.IndexOf(item, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Returns the default value if the input is null
        /// </summary>
        public static T OrDefault<T>(this T value, T defaultValue)
        {
            // For non-nullable value types the check is always true, so the default is never used.
            return value != null ? value : defaultValue;
        }

        /// <summary>
        /// Converts bytes to megabytes
        /// </summary>
        public static double ToMegabytes(this long bytes)
        {
            // Binary megabytes: 5,242,880 bytes gives 5.0.
            return bytes / 1048576.0; // 1024 * 1024
        }

        /// <summary>
        /// Converts bytes to gigabytes
        /// </summary>
        public static double ToGigabytes(this long bytes)
        {
            // Binary gigabytes: 2,147,483,648 bytes gives 2.0.
            return bytes / 1073741824.0; // 1024 * 1024 * 1024
        }
    }
}
