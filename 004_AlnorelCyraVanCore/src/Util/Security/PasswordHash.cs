using System;
using System.Security.Cryptography;
using System.Text;

namespace Alnorel.CyraVan.Core.Util.Security
{
    /// <summary>
    /// Salted PBKDF2 password hashes, stored as "pbkdf2$&lt;iterations&gt;$&lt;salt&gt;$&lt;hash&gt;" (Base64
    /// salt and hash, SHA-256). A stored hash in any other form is a legacy unsalted SHA-256 hex
    /// digest: it still verifies, and NeedsUpgrade asks for it to be re-hashed.
    /// </summary>
    public static class PasswordHash
    {
        private const string Format = "pbkdf2";
        private const int Iterations = 100_000;
        private const int SaltSize = 16;
        private const int HashSize = 32;

        public static string CreateHash(string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Iterations, HashAlgorithmName.SHA256, HashSize);
            return $"{Format}${Iterations}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
        }

        public static bool Verify(string password, string hash)
        {
            if (password == null || string.IsNullOrEmpty(hash)) return false;

            var parts = hash.Split('$');
            if (parts[0] != Format)
            {
                var legacy = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));
                return CryptographicOperations.FixedTimeEquals(
                    Encoding.ASCII.GetBytes(legacy), Encoding.ASCII.GetBytes(hash.ToUpperInvariant()));
            }

            if (parts.Length != 4 || !int.TryParse(parts[1], out var iterations) || iterations < 1) return false;
            try
            {
                var salt = Convert.FromBase64String(parts[2]);
                var expected = Convert.FromBase64String(parts[3]);
                var actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, expected.Length);
                return CryptographicOperations.FixedTimeEquals(actual, expected);
            }
            catch (FormatException)
            {
                return false;
            }
        }

        /// <summary>
        /// True for legacy hashes and for PBKDF2 hashes made with fewer iterations than now.
        /// </summary>
        public static bool NeedsUpgrade(string hash)
        {
            var parts = (hash ?? string.Empty).Split('$');
            return parts[0] != Format || parts.Length != 4
                || !int.TryParse(parts[1], out var iterations) || iterations < Iterations;
        }
    }
}
