using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Core
{
    /// <summary>
    /// Шифрование пакетов прошивок: AES-256 (CBC) с ключом из SHA-256 парольной фразы. Данные
    /// дополняются нулями до целого блока, вектор инициализации идёт первым блоком результата.
    /// </summary>
    public static class Cryptographer
    {
        /// <summary>
        /// Encrypts the first length bytes of data; the result is the random IV followed by the
        /// cipher text.
        /// </summary>
        public static byte[] Encrypt(byte[] data, int length, string key)
        {
            using (var aes = CreateAes(key))
            {
                aes.GenerateIV();
                using (var output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);
                    using (var encryptor = aes.CreateEncryptor())
                    using (var crypto = new CryptoStream(output, encryptor, CryptoStreamMode.Write))
                    {
                        crypto.Write(data, 0, length);
                        crypto.FlushFinalBlock();
                        return output.ToArray();
                    }
                }
            }
        }

        /// <summary>
        /// Decrypts what Encrypt wrote, read from input to its end. The result keeps the zero
        /// padding of the last block. Input shorter than the IV or not of whole blocks throws.
        /// </summary>
        public static byte[] Decrypt(Stream input, string key)
        {
            using (var aes = CreateAes(key))
            {
                var iv = new byte[aes.BlockSize / 8];
                if (input.Read(iv, 0, iv.Length) != iv.Length)
                {
                    throw new CryptographicException("Нет вектора инициализации");
                }

                aes.IV = iv;
                using (var decryptor = aes.CreateDecryptor())
                using (var crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
                using (var output = new MemoryStream())
                {
                    crypto.CopyTo(output);
                    return output.ToArray();
                }
            }
        }

        private static Aes CreateAes(string key)
        {
            var aes = Aes.Create();
            aes.Mode = CipherMode.CBC;
            aes.Padding = PaddingMode.Zeros;
            using (var sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }

            return aes;
        }
    }
}
