using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace IS.GTNExpert.Platform.Common
{
    /// <summary>
    /// Encrypts the passwords kept in the settings: DES with a fixed key and IV, UTF-8 text, Base64
    /// result.
    /// </summary>
    public static class Encoder
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("GTNExprt");
        private static readonly byte[] IV = Encoding.ASCII.GetBytes("Gostehnd");

        /// <summary>
        /// Base64 of the encrypted text; an empty string for null or empty text.
        /// </summary>
        public static string DESEncrypt(string text)
        {
            if (string.IsNullOrEmpty(text))
                return string.Empty;

            using (var des = new DESCryptoServiceProvider())
            using (var encryptor = des.CreateEncryptor(Key, IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }

        /// <summary>
        /// The text that DESEncrypt gave this value for; an empty string for null or empty value.
        /// Throws FormatException or CryptographicException for anything else.
        /// </summary>
        public static string DESDecrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                return string.Empty;

            using (var des = new DESCryptoServiceProvider())
            using (var decryptor = des.CreateDecryptor(Key, IV))
            {
                byte[] data = Convert.FromBase64String(encrypted);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 0, data.Length));
            }
        }
    }
}
