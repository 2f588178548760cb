/*
 * Encrypts and decrypts text with AES in CBC mode with PKCS7 padding, carrying the cipher bytes as
 * Base64. CreateAes derives both the key and the IV by PBKDF2 from the given texts, so decryption
 * needs the same key, iv, iterations, password and keySize that were used to encrypt. Any
 * exception is logged by its message and gives null.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Pelvera.Windows.Logging;

namespace Pelvera.Windows.Application.Text
{
    /// <summary>
    /// AES over text. The key is derived from the password with the key text as salt; the result
    /// is Base64, so it can be stored as text. Both methods give null on failure.
    /// </summary>
    public static class Cryptographer
    {
        public static string AesEncrypt(string plainText, string key, string iv, int iterations, string password, int keySize)
        {
            try
            {
                using (Aes aes = CreateAes(key, iv, iterations, password, keySize))
                using (ICryptoTransform encryptor = aes.CreateEncryptor())
                {
                    byte[] plainBytes = Encoding.UTF8.GetBytes(plainText);
                    // A null plainText throws here and so gives null.
                    return Convert.ToBase64String(encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length));
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(Cryptographer), nameof(AesEncrypt), e.Message);
            }
            return null;
        }

        public static string AesDecrypt(string cipherText, string key, string iv, int iterations, string password, int keySize)
        {
            try
            {
                using (Aes aes = CreateAes(key, iv, iterations, password, keySize))
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    // Text that is not Base64 throws here and gives null.
                    byte[] cipherBytes = Convert.FromBase64String(cipherText);
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
                }
            }
            catch (Exception e)
            {
                LogService.ActiveLogWriter.WriteError(Guid.Empty, nameof(Cryptographer), nameof(AesDecrypt), e.Message);
            }
            return null;
        }

        private static Aes CreateAes(string key, string iv, int iterations, string password, int keySize)
        {
            Aes aes = Aes.Create();
            // keySize is in bits and must be a size AES accepts (128, 192 or 256). It is set
            // before Key, which takes keySize/8 bytes.
            aes.KeySize = keySize;
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.PKCS7;
            // The key text's UTF-8 bytes are the salt for both derivations; with fewer than 8
            // bytes, the constructor throws.
            using (Rfc2898DeriveBytes keyBytes = new Rfc2898DeriveBytes(password, Encoding.UTF8.GetBytes(key), iterations))
            {
                aes.Key = keyBytes.GetBytes(keySize / 8);
            }
            // The IV is derived rather than stored, so the Base64 holds only cipher bytes; the AES
            // block size gives 16 bytes.
            using (Rfc2898DeriveBytes ivBytes = new Rfc2898DeriveBytes(iv, Encoding.UTF8.GetBytes(key), iterations))
            {
                aes.IV = ivBytes.GetBytes(aes.BlockSize / 8);
            }
            return aes;
        }
    }
}
