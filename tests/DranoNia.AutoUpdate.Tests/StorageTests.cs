/*
 * Runs Compression and Cryption together as a round trip: data is compressed and then encrypted
 * under a key, then decrypted and decompressed. One test checks that a value comes back only under
 * its own key. One decodes a JSON feed from a temporary file into ServerResponse, and one checks
 * that an unsigned file fails the signature check.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;
using DranoNia.AutoUpdate.Controller;
using Xunit;

namespace DranoNia.AutoUpdate.Tests
{
    /// <summary>
    /// ServerClient keeps its registry values and feed files through Compression and Cryption;
    /// these tests feed both the way it does.
    /// </summary>
    public class StorageTests
    {
        [Fact]
        public void RegistryValueComesBackOnlyUnderItsProductCode()
        {
            // SetRegistryValue, then GetRegistryValue, which answers its default on any failure.
            byte[] stored = Cryption.EncryptBytes(Compression.CompressBytes(Encoding.ASCII.GetBytes("2.1.0.0")), "PRODUCT-A");

            Assert.Equal("2.1.0.0", Encoding.ASCII.GetString(Compression.DecompressBytes(Cryption.DecryptBytes(stored, "PRODUCT-A"))));

            // With the wrong key, the padding check or the GZip header check normally throws and
            // the result is null; if decryption happens to pass, the text still differs.
            string otherProduct;
            try
            {
                otherProduct = Encoding.ASCII.GetString(Compression.DecompressBytes(Cryption.DecryptBytes(stored, "PRODUCT-B")));
            }
            catch (Exception)
            {
                otherProduct = null;
            }
            Assert.NotEqual("2.1.0.0", otherProduct);
        }

        [Fact]
        public void FeedAsTheServerSendsItDecodesAsLoadLastResponseDoes()
        {
            // The advertisement holds non-ASCII letters, so both the UTF-8 encoding and the JSON
            // reader have to keep them intact.
            string json = "{\"Status\":\"OK\",\"Interval\":14,\"Advertisement\":\"Jetzt Größe wählen\",\"Releases\":["
                + "{\"VersionNumber\":\"2.1.0.0\",\"CreationTime\":\"2026-03-01\",\"DownloadURL\":\"https://downloads.example/setup-2.1.msi\"},"
                + "{\"VersionNumber\":\"3.0.0.0\",\"CreationTime\":\"2026-11-20\",\"DownloadURL\":\"https://downloads.example/setup-3.0.msi\"}]}";
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, Cryption.EncryptBytes(Compression.CompressBytes(Encoding.UTF8.GetBytes(json)), "PRODUCT-A"));

            Model.ServerResponse response;
            using (MemoryStream stream = new MemoryStream(Compression.DecompressBytes(Cryption.DecryptBytes(File.ReadAllBytes(path), "PRODUCT-A"))))
            {
                // DataContractJsonSerializer fills ServerResponse by its DataMember names;
                // CreationTime stays the exact text sent and is not parsed as a date.
                response = (Model.ServerResponse)new DataContractJsonSerializer(typeof(Model.ServerResponse)).ReadObject(stream);
            }
            File.Delete(path);

            Assert.Equal("OK", response.Status);
            Assert.Equal(14, response.Interval);
            Assert.Equal("Jetzt Größe wählen", response.Advertisement);
            Assert.Equal(2, response.Releases.Length);
            Assert.Equal("3.0.0.0", response.Releases[1].VersionNumber);
            Assert.Equal("2026-11-20", response.Releases[1].CreationTime);
            Assert.Equal("https://downloads.example/setup-3.0.msi", response.Releases[1].DownloadURL);
        }

        [Fact]
        public void UnsignedSetupIsRefused()
        {
            string path = Path.GetTempFileName();
            // These bytes are not a signed file, so CreateFromSignedFile throws and
            // CheckCertificate returns false through its catch.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes("MZ kein signiertes Setup"));

            Assert.False(Cryption.CheckCertificate(path));
            File.Delete(path);
        }
    }
}
