using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DranoNia.AutoUpdate.Controller
{
    /// <summary>
    /// AES for the registry values and the feed files, keyed by a text such as the product code,
    /// and the signature check of a downloaded setup.
    /// </summary>
    public static class Cryption
    {
        /// <summary>
        /// The random IV is written before the cipher text.
        /// </summary>
        public static byte[] EncryptBytes(byte[] data, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                aes.GenerateIV();

                using (MemoryStream output = new MemoryStream())
                {
                    output.Write(aes.IV, 0, aes.IV.Length);

                    using (CryptoStream crypto = new CryptoStream(output, aes.CreateEncryptor(), CryptoStreamMode.Write))
                    {
                        crypto.Write(data, 0, data.Length);
                    }

                    return output.ToArray();
                }
            }
        }

        public static byte[] DecryptBytes(byte[] data, string key)
        {
            using (Aes aes = CreateAes(key))
            {
                byte[] iv = new byte[aes.BlockSize / 8];
                Array.Copy(data, iv, iv.Length);
                aes.IV = iv;

                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return decryptor.TransformFinalBlock(data, iv.Length, data.Length - iv.Length);
                }
            }
        }

        /// <summary>
        /// True only when the file carries an Authenticode signature whose certificate verifies
        /// on this computer; an unsigned file, an untrusted certificate or a read error give false.
        /// </summary>
        public static bool CheckCertificate(string path)
        {
            try
            {
                using (X509Certificate2 certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path)))
                {
                    return certificate.Verify();
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();

            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(Encoding.UTF8.GetBytes(key));
            }

            return aes;
        }
    }
}
