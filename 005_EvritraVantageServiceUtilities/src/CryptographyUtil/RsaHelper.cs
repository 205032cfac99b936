using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Evritra.VantageService.Utilities.CryptographyUtil
{
    public static class RsaHelper
    {
        /// <summary>
        /// OAEP padding (SHA-1) takes this many bytes of each block.
        /// </summary>
        private const int OaepOverhead = 42;

        /// <summary>
        /// Encrypts the text's UTF-8 bytes with the public key (RSA with OAEP padding), in blocks as
        /// long as the key allows; the ciphertext blocks, each keySizeBits / 8 bytes, are
        /// concatenated and returned as base64. Only the key's owner can read it.
        /// </summary>
        public static string Encrypt(string plainText, string publicKeyXml, int keySizeBits)
        {
            using (var rsa = new RSACryptoServiceProvider(keySizeBits))
            {
                rsa.FromXmlString(publicKeyXml);
                var plain = Encoding.UTF8.GetBytes(plainText);
                var blockSize = keySizeBits / 8 - OaepOverhead;
                using (var cipher = new MemoryStream())
                {
                    for (var offset = 0; offset < plain.Length; offset += blockSize)
                    {
                        var block = new byte[Math.Min(blockSize, plain.Length - offset)];
                        Array.Copy(plain, offset, block, 0, block.Length);
                        var encrypted = rsa.Encrypt(block, true);
                        cipher.Write(encrypted, 0, encrypted.Length);
                    }
                    return Convert.ToBase64String(cipher.ToArray());
                }
            }
        }
    }
}
