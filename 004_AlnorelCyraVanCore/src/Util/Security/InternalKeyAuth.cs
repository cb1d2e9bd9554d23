/*
 * Checks a key taken from the request header named by HeaderName against a key from configuration.
 * The configuration entry used depends on whether the code runs in a container. Keys are compared
 * as UTF-8 bytes in fixed time.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;

namespace Alnorel.CyraVan.Core.Util.Security
{
    public static class InternalKeyAuth
    {
        public const string HeaderName = "QPilot-Internal-Key";

        /// <summary>
        /// The indexer returns null when the entry is absent, and IsValid turns a null expected key
        /// into a rejection.
        /// </summary>
        public static string ResolveExpectedKey(IConfiguration configuration, bool isContainer)
        {
            return isContainer ? configuration["qpilot_internal_key"] : configuration["QPilotAPI:QPilotInternalKey"];
        }

        public static bool IsValid(string providedKey, string expectedKey)
        {
            // A missing key on either side always fails, so unset configuration can never be
            // matched by an empty header.
            if (string.IsNullOrEmpty(expectedKey) || string.IsNullOrEmpty(providedKey))
            {
                return false;
            }

            // On a length mismatch a comparison is still made so the timing stays similar.
            byte[] expectedBytes = Encoding.UTF8.GetBytes(expectedKey);
            byte[] providedBytes = Encoding.UTF8.GetBytes(providedKey);
            if (expectedBytes.Length != providedBytes.Length)
            {
                CryptographicOperations.FixedTimeEquals(expectedBytes, expectedBytes);
                return false;
            }

            return CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
        }
    }
}
