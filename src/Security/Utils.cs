using System;
using System.Security.Cryptography;
using System.Text;

namespace Belveza.Security
{
    public static class Utils
    {
        /// <summary>
        /// Marks text written by EncryptPassword: the marker, then Base64 of the IV followed by the
        /// AES ciphertext.
        /// </summary>
        private const string EncryptedPrefix = "{AES}";

        private static readonly byte[] s_key = new byte[]
        {
            0xD2, 0x45, 0xF1, 0x1F, 0x74, 0xEF, 0xB4, 0x6B, 0x21, 0xBA, 0xE1, 0x8A, 0x47, 0x71, 0x9D, 0x8B,
            0xB9, 0x74, 0x9C, 0x8C, 0xBD, 0xC9, 0xD3, 0xCA, 0x49, 0xB2, 0x23, 0x33, 0xA8, 0x62, 0x79, 0x7E
        };

        /// <summary>
        /// Encrypts with AES and a random IV per call; null and "" pass through.
        /// </summary>
        public static string EncryptPassword(string pwd)
        {
            if (string.IsNullOrEmpty(pwd)) return pwd;

            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                aes.GenerateIV();
                byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(pwd), aes.IV);
                byte[] data = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(data, 0);
                cipher.CopyTo(data, aes.IV.Length);
                return EncryptedPrefix + Convert.ToBase64String(data);
            }
        }

        /// <summary>
        /// Decrypts text written by EncryptPassword; any other text comes back unchanged.
        /// </summary>
        public static string DecryptPassword(string pwd)
        {
            if (string.IsNullOrEmpty(pwd) || !pwd.StartsWith(EncryptedPrefix, StringComparison.Ordinal)) return pwd;

            byte[] data = Convert.FromBase64String(pwd.Substring(EncryptedPrefix.Length));
            using (Aes aes = Aes.Create())
            {
                aes.Key = s_key;
                int ivLength = aes.BlockSize / 8;
                byte[] plain = aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
                return Encoding.UTF8.GetString(plain);
            }
        }
    }
}
