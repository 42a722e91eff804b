using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace GarreTra.Tools
{
    public static class StringExtensions
    {
        private const int IvLength = 16;

        /// <summary>
        /// Decrypts Base64 text made by the VR player: AES-256-CBC with PKCS7 padding, the key being
        /// the SHA-256 hash of the UTF-8 key, and the data being the 16-byte IV followed by the
        /// cipher text. Returns the UTF-8 plain text; throws when the text or key is wrong.
        /// </summary>
        public static string Decrypt(this string cipherText, string key)
        {
            var data = Convert.FromBase64String(cipherText);

            using var sha256 = SHA256.Create();
            using var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = sha256.ComputeHash(Encoding.UTF8.GetBytes(key));

            var iv = new byte[IvLength];
            Array.Copy(data, iv, IvLength);
            aes.IV = iv;

            using var decryptor = aes.CreateDecryptor();
            using var input = new MemoryStream(data, IvLength, data.Length - IvLength);
            using var cryptoStream = new CryptoStream(input, decryptor, CryptoStreamMode.Read);
            using var reader = new StreamReader(cryptoStream, Encoding.UTF8);
            return reader.ReadToEnd();
        }
    }
}
