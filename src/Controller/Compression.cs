/*
 * GZip-compresses and restores byte arrays held wholly in memory; the storage tests compress
 * before Cryption.EncryptBytes and decompress after Cryption.DecryptBytes.
 */
using System.IO;
using System.IO.Compression;

namespace DranoNia.AutoUpdate.Controller
{
    /// <summary>
    /// GZip for the registry values and the feed files.
    /// </summary>
    public static class Compression
    {
        public static byte[] CompressBytes(byte[] data)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (GZipStream zip = new GZipStream(output, CompressionMode.Compress))
                {
                    zip.Write(data, 0, data.Length);
                }

                // The GZipStream is disposed before ToArray so that its final block and footer
                // reach output; reading output inside the inner using would give a truncated
                // stream.
                return output.ToArray();
            }
        }

        public static byte[] DecompressBytes(byte[] data)
        {
            using (GZipStream zip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                zip.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
