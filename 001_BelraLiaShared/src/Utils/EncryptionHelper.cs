using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace BelraLia.Shared.Utils
{
    public static class EncryptionHelper
    {
        // A fixed 32-byte (256-bit) key.
        private static readonly byte[] Key = Convert.FromBase64String("0Ke9/rHvADY/3clAUkUh/jmGE/UIXyRmC+AL12HlwvU=");

        // A fixed 16-byte (128-bit) IV.
        private static readonly byte[] IV = Convert.FromBase64String("VKbVvpBzuu9XAjOBHP4m5A==");

        /// <summary>
        /// Encrypts a string using AES encryption and a hardcoded key/IV.
        /// </summary>
        public static string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText)) return string.Empty;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key; // Use the hardcoded key
                aes.IV = IV;   // Use the hardcoded IV
                using ICryptoTransform encryptor = aes.CreateEncryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, encryptor, CryptoStreamMode.Write))
                    {
                        using (StreamWriter sw = new StreamWriter(cs))
                        {
                            sw.Write(plainText);
                            sw.Close();
                            return Convert.ToBase64String(ms.ToArray());
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts an encrypted Base64 string using AES decryption and a hardcoded key/IV.
        /// </summary>
        public static string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted)) return string.Empty;

            using (Aes aes = Aes.Create())
            {
                aes.Key = Key; // Use the hardcoded key
                aes.IV = IV;   // Use the hardcoded IV
                using ICryptoTransform decryptor = aes.CreateDecryptor(aes.Key, aes.IV);
                using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(encrypted)))
                {
                    using (CryptoStream cs = new CryptoStream(ms, decryptor, CryptoStreamMode.Read))
                    {
                        using (StreamReader sr = new StreamReader(cs))
                        {
                            return sr.ReadToEnd();
                        }
                    }
                }
            }
        }
    }
}
