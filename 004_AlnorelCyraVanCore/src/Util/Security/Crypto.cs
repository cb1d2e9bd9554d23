/*
 * Encrypts strings into self-contained byte blobs and decrypts them again with a Rijndael cipher.
 * The key comes from the constructor's secret through PBKDF2 with a fixed class-wide salt.
 * Encryption writes a 4-byte IV length, the IV and then the ciphertext into one buffer. Decryption
 * reads that header back through ReadByteArray and decrypts the rest of the same stream. Key
 * derivation is deterministic, so two instances built with the same secret derive the same key and
 * can read each other's output.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Alnorel.CyraVan.Core.Util.Security
{
    public class Crypto
    {
        /// <summary>
        /// The password fed to PBKDF2; it is checked for null or empty only when encrypting or
        /// decrypting, not at construction.
        /// </summary>
        private readonly string _secret;

        private static byte[] _salt = Encoding.ASCII.GetBytes("SALT_PLACEHOLDER");

        /// <summary>
        /// The same secret, salt, iteration count and hash give the same bytes on every call, so
        /// encryption and decryption both pass KeySize/8 (32 bytes for the default 256-bit key) to
        /// get matching keys.
        /// </summary>
        private byte[] DeriveKey(int length)
        {
            return Rfc2898DeriveBytes.Pbkdf2(
                _secret,
                _salt,
                1000,
                HashAlgorithmName.SHA1,
                length);
        }

        public Crypto(string secret)
        {
            _secret = secret;
        }

        public byte[] EncryptStringAES(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
                throw new ArgumentNullException("plainText");
            if (string.IsNullOrEmpty(_secret))
                throw new ArgumentNullException("sharedSecret");

            byte[] encrypted; 
            RijndaelManaged rijAlg = null;
            try
            {
                rijAlg = new RijndaelManaged();

                // Only the key is set; the IV is left to RijndaelManaged to generate, so it
                // differs per call and has to travel with the ciphertext.
                rijAlg.Key = DeriveKey(rijAlg.KeySize / 8);

                var encryptor = rijAlg.CreateEncryptor(rijAlg.Key, rijAlg.IV);

                // Create the streams used for encryption.
                using (MemoryStream msEncrypt = new MemoryStream())
                {
                    //Store IV unencrypted next to the encrypted content
                    msEncrypt.Write(BitConverter.GetBytes(rijAlg.IV.Length), 0, 4);
                    // The header is 4 length bytes in machine byte order followed by the IV, which
                    // is 16 bytes for the default 128-bit block.
                    msEncrypt.Write(rijAlg.IV, 0, rijAlg.IV.Length);
                    using (CryptoStream csEncrypt = new CryptoStream(msEncrypt, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter swEncrypt =
                            new StreamWriter(csEncrypt))
                        {
                            //Write all data to the stream.
                            swEncrypt.Write(plainText);
                        }
                        // The array is taken after the StreamWriter is disposed, because disposing
                        // flushes the writer and closes the CryptoStream, which writes the final
                        // padded block; MemoryStream.ToArray still works after the stream is
                        // closed.
                        encrypted = msEncrypt.ToArray();
                    }
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (rijAlg != null)
                    rijAlg.Clear();
            }

            // Return the encrypted bytes from the memory stream.
            return encrypted;
        }

        public string DecryptStringAES(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException("bytes");
            if (string.IsNullOrEmpty(_secret))
                throw new ArgumentNullException("sharedSecret");

            // Declare the RijndaelManaged object
            // used to decrypt the data.
            RijndaelManaged rijAlg = null;

            // Declare the string used to hold
            // the decrypted text.
            string plaintext = null;

            try
            {
                using (MemoryStream msDecrypt = new MemoryStream(bytes))
                {
                    rijAlg = new RijndaelManaged();
                    rijAlg.Key = DeriveKey(rijAlg.KeySize / 8);
                    // Reading the IV header leaves the stream positioned at the first ciphertext
                    // byte, which is where the CryptoStream then starts reading.
                    rijAlg.IV = ReadByteArray(msDecrypt);
                    // Create a decrytor to perform the stream transform.
                    ICryptoTransform decryptor = rijAlg.CreateDecryptor(rijAlg.Key, rijAlg.IV);

                    // Create the streams used for decryption.
                    using (CryptoStream csDecrypt = new CryptoStream(msDecrypt, decryptor, CryptoStreamMode.Read))
                    {
                        // StreamReader's default UTF-8 decoding matches the default UTF-8 encoding
                        // that StreamWriter used during encryption.
                        using (StreamReader srDecrypt = new StreamReader(csDecrypt))
                        {
                            // Read the decrypted bytes from the decrypting stream
                            // and place them in a string.
                            plaintext = srDecrypt.ReadToEnd();
                        }
                    }
                }
            }
            finally
            {
                // Clear the RijndaelManaged object.
                if (rijAlg != null)
                    rijAlg.Clear();

            }

            return plaintext;
        }

        /// <summary>
        /// Reads a 4-byte length, then exactly that many bytes; for example, length bytes 10 00 00
        /// 00 on a little-endian machine give a 16-byte buffer. A short read at either step throws.
        /// </summary>
        private static byte[] ReadByteArray(Stream s)
        {
            byte[] rawLength = new byte[sizeof(int)];
            if (s.Read(rawLength, 0, rawLength.Length) != rawLength.Length)
            {
                throw new SystemException("Stream did not contain properly formatted byte array");
            }

            byte[] buffer = new byte[BitConverter.ToInt32(rawLength, 0)];
            if (s.Read(buffer, 0, buffer.Length) != buffer.Length)
            {
                throw new SystemException("Did not read byte array properly");
            }

            return buffer;
        }

    }
}
