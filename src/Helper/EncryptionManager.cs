using System;
using System.Configuration;
using System.Security.Cryptography;
using System.Text;

namespace DALTATOWeb.Helper
{
    /// <summary>Decrypts the values the application keeps encrypted: Base64 of a 16-byte IV followed by
    /// AES-CBC/PKCS7 cipher text of the UTF-8 value, keyed by the SHA-256 of the setting EncryptionKey.</summary>
    public static class EncryptionManager
    {
        public static string Decrypt(string cipherText)
        {
            var data = Convert.FromBase64String(cipherText);
            using (var sha = SHA256.Create())
            using (var aes = Aes.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(ConfigurationManager.AppSettings["EncryptionKey"]));
                var iv = new byte[16];
                Array.Copy(data, iv, 16);
                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
