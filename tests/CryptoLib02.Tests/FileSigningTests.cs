/*
 * Signs a small text file with TimestampSigner, optionally passing the input as a path relative to
 * the current directory, and reads the output back as CMS signed data. SignFile verifies the first
 * signer against the certificate found in the CMS, returns that signer and hands back the
 * encapsulated content. The tests check that this content is an uncompressed zip holding the input
 * under its bare name, and that a timestamp attribute appears only when a TSA URL is set.
 */
using System.Collections;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Org.BouncyCastle.Cms;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    [Collection("server")]
    public class FileSigningTests
    {
        public FileSigningTests(ServerFixture server)
        {
        }

        private static SignerInformation SignFile(string timestampUrl, bool relativeInput, out byte[] content)
        {
            string folder = TestFiles.NewFolder();
            string input = Path.Combine(folder, "bao-cao.txt");
            File.WriteAllText(input, "Báo cáo quý IV, không phải 2048 byte.");
            string output = Path.Combine(folder, "bao-cao.p7");
            if (relativeInput)
            {
                // The trailing slash makes the current directory a folder URI, so MakeRelativeUri
                // yields a path such as ../../tmp/.../bao-cao.txt. Unescaping then turns its
                // percent escapes back into characters.
                input = System.Uri.UnescapeDataString(new System.Uri(Directory.GetCurrentDirectory() + "/").MakeRelativeUri(new System.Uri(input)).ToString());
            }
            TimestampSigner signer = new TimestampSigner(input, output, TestFiles.Signer("valid"));
            signer.TimestampUrl = timestampUrl;
            signer.Sign();

            CmsSignedData signed = new CmsSignedData(File.ReadAllBytes(output));
            MemoryStream zip = new MemoryStream();
            // SignedContent is the encapsulated content the signature covers, and writing it out
            // gives the zip bytes.
            signed.SignedContent.Write(zip);
            content = zip.ToArray();
            // GetSigners returns a collection with no indexer, so it is copied into an ArrayList
            // to take the first signer.
            SignerInformation signerInfo = (SignerInformation)new ArrayList(signed.GetSignerInfos().GetSigners())[0];
            Org.BouncyCastle.X509.X509Certificate certificate = SignerCertificateFinder.GetCertificate(signerInfo, signed.GetCertificates("Collection"));
            Assert.True(signerInfo.Verify(certificate));
            return signerInfo;
        }

        [Fact]
        public void OutputIsACmsOverAStoredZipOfTheInput()
        {
            byte[] content;
            SignerInformation signer = SignFile(null, true, out content);
            using (ZipFile zip = new ZipFile(new MemoryStream(content)))
            {
                ZipEntry entry = zip[0];
                // The entry name has no directory part, even when the input was given as a
                // relative path.
                Assert.Equal("bao-cao.txt", entry.Name);
                Assert.Equal(CompressionMethod.Stored, entry.CompressionMethod);
                Assert.Equal("Báo cáo quý IV, không phải 2048 byte.", new StreamReader(zip.GetInputStream(entry)).ReadToEnd());
            }
            // This OID is SHA-256.
            Assert.Equal("2.16.840.1.101.3.4.2.1", signer.DigestAlgOid);
            // With no TSA URL, no signature timestamp token is added.
            Assert.Null(signer.UnsignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken]);
        }

        [Fact]
        public void TimestampAttributeIsAddedWhenATsaIsSet()
        {
            byte[] content;
            SignerInformation signer = SignFile("http://localhost:8765/tsa", false, out content);
            Org.BouncyCastle.Asn1.Cms.Attribute attribute = signer.UnsignedAttributes[Org.BouncyCastle.Asn1.Pkcs.PkcsObjectIdentifiers.IdAASignatureTimeStampToken];
            Assert.NotNull(attribute);
            Org.BouncyCastle.Tsp.TimeStampToken token = new Org.BouncyCastle.Tsp.TimeStampToken(new CmsSignedData(attribute.AttrValues[0].GetEncoded()));
            // The token's message imprint is the SHA-1 hash of the signature value, which ties the
            // stamp to this exact signature.
            Assert.Equal(System.Security.Cryptography.SHA1.Create().ComputeHash(signer.GetSignature()), token.TimeStampInfo.GetMessageImprintDigest());
        }
    }
}
