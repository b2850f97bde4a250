/*
 * Encrypts and decrypts strings with Triple DES. Encrypt turns UTF-8 text into Base64 ciphertext,
 * and Decrypt reverses each step. Both methods derive the same key on every call from the class
 * constant, and both must use the same mode and padding. Output from Encrypt can therefore only be
 * read back by Decrypt with the same constant and settings.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace EVREREN.Integration.Common.Encryption
{
    public static class EncryptionManager
    {
        private const string encryptionKey = "<ENCRYPTION_KEY_PLACEHOLDER>";

        #region Helpers

        /// <summary>
        /// Get the Secret Key
        /// </summary>
        private static byte[] EncryptionKey
        {
            get
            {
                var md5 = new MD5CryptoServiceProvider();
                // An MD5 hash is 16 bytes, which is a valid two-key length for a Triple DES key.
                var result = md5.ComputeHash(new UTF8Encoding().GetBytes(encryptionKey));
                md5.Clear();
                return result;
            }
        }

        #endregion

        #region Encrypt / Decrypt

        /// <summary>
        /// Encrypt a String
        /// </summary>
        public static string Encrypt(string Text)
        {
            var tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = EncryptionKey;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            var data = new UTF8Encoding().GetBytes(Text);

            byte[] result;
            try
            {
                // PKCS7 pads up to the 8-byte block size. A 5-byte input gives 8 ciphertext bytes
                // (12 Base64 characters), and an 8-byte input gets a full extra block, giving 16
                // bytes.
                result = tdes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
            }
            finally
            {
                // The provider is cleared in finally, so it is cleared even when the transform
                // throws.
                tdes.Clear();
            }
            return Convert.ToBase64String(result);
        }

        /// <summary>
        /// Decrypt a String
        /// </summary>
        public static string Decrypt(string encryptedText)
        {
            var tdes = new TripleDESCryptoServiceProvider();
            tdes.Key = EncryptionKey;
            tdes.Mode = CipherMode.ECB;
            tdes.Padding = PaddingMode.PKCS7;

            // Input that is not valid Base64 throws FormatException here. Ciphertext made with
            // another key or damaged padding throws CryptographicException in the transform.
            var data = Convert.FromBase64String(encryptedText);

            byte[] result;
            try
            {
                result = tdes.CreateDecryptor().TransformFinalBlock(data, 0, data.Length);

            }
            finally
            {
                tdes.Clear();
            }
            return new UTF8Encoding().GetString(result);
        }

        #endregion
    }
}
