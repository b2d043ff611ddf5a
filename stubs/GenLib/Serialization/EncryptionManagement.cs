// Stand-in for the maker's GenLib library (GenLib.Serialization): written from its callers in src/.
using System;
using System.Security.Cryptography;
using System.Text;

namespace GenLib.Serialization
{
    /// <summary>
    /// Reversible encryption of short texts (passwords, small settings files): AES with a key and IV
    /// derived from a built-in constant, written as Base64.
    /// </summary>
    public static class EncryptionManagement
    {
        private const string Secret = "WeighbridgeModule.GenLib.EncryptionManagement";

        private static readonly byte[] s_key;
        private static readonly byte[] s_iv;

        static EncryptionManagement()
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(Secret));
                s_key = hash; // 32 bytes: AES-256
                s_iv = new byte[16];
                Array.Copy(sha.ComputeHash(Encoding.UTF8.GetBytes(Secret + ".IV")), s_iv, s_iv.Length);
            }
        }

        public static string EncryptToBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            byte[] plain = Encoding.UTF8.GetBytes(text);
            using (var aes = CreateAes())
            using (var encryptor = aes.CreateEncryptor())
            {
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string DecryptFromBase64(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;

            byte[] cipher = Convert.FromBase64String(text);
            using (var aes = CreateAes())
            using (var decryptor = aes.CreateDecryptor())
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        private static Aes CreateAes()
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            aes.Key = s_key;
            aes.IV = s_iv;
            return aes;
        }
    }
}
