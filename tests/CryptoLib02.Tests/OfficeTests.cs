/*
 * Builds a minimal Word package, signs it with DocumentSigner and reads it back with
 * SignatureReader. Docx writes one main document part and the package-level officeDocument
 * relationship that points to it. One test expects NotSigned before signing, then Success with a
 * single signature whose certificate, id and time match. The other expects InvalidSignature after
 * a signed part is changed and after a new part is added.
 */
using System;
using System.IO;
using System.IO.Packaging;
using System.Text;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    public class OfficeTests
    {
        private static string Docx(string folder)
        {
            string path = Path.Combine(folder, "van-ban.docx");
            // FileMode.Create replaces any file at path; the package is written out when the using
            // block disposes it.
            using (Package package = Package.Open(path, FileMode.Create))
            {
                Uri uri = new Uri("/word/document.xml", UriKind.Relative);
                PackagePart part = package.CreatePart(uri, "application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml");
                byte[] xml = Encoding.UTF8.GetBytes("<w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body><w:p><w:r><w:t>Xin chào</w:t></w:r></w:p></w:body></w:document>");
                using (Stream stream = part.GetStream())
                {
                    stream.Write(xml, 0, xml.Length);
                }
                package.CreateRelationship(uri, TargetMode.Internal, "http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument");
            }
            return path;
        }

        [Fact]
        public void SignedDocumentReadsBackWithItsSignerAndTime()
        {
            string path = Docx(TestFiles.NewFolder());
            // An unsigned package reports NotSigned rather than failing.
            Assert.Equal(System.IO.Packaging.VerifyResult.NotSigned, new SignatureReader(path).CheckSign());

            new DocumentSigner(path, TestFiles.Signer("valid")).Sign();
            SignatureReader reader = new SignatureReader(path);
            Assert.Equal(System.IO.Packaging.VerifyResult.Success, reader.CheckSign());
            SignatureInfo info = Assert.Single(reader.SignedInfoes);
            Assert.Equal(TestFiles.Signer("valid").Thumbprint, info.Certificate.Thumbprint);
            Assert.Equal("idPackageSignature", info.Signature.Id);
            // SignDate is compared with local time, not UTC.
            Assert.True(Math.Abs((info.SignDate - DateTime.Now).TotalMinutes) < 5);
        }

        [Fact]
        public void ChangedOrAddedPartInvalidatesTheSignature()
        {
            string path = Docx(TestFiles.NewFolder());
            new DocumentSigner(path, TestFiles.Signer("valid")).Sign();
            // The copy is taken before the edit, so the second case starts from an intact signed
            // file.
            string copy = path + ".copy.docx";
            File.Copy(path, copy);

            using (Package package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite))
            using (Stream stream = package.GetPart(new Uri("/word/document.xml", UriKind.Relative)).GetStream(FileMode.Open, FileAccess.Write))
            {
                // Overwrites one byte 20 bytes before the end of document.xml, which changes the
                // part's digest.
                stream.Position = stream.Length - 20;
                stream.WriteByte((byte)' ');
            }
            Assert.Equal(System.IO.Packaging.VerifyResult.InvalidSignature, new SignatureReader(path).CheckSign());

            using (Package package = Package.Open(copy, FileMode.Open, FileAccess.ReadWrite))
            {
                package.CreatePart(new Uri("/word/extra.xml", UriKind.Relative), "application/xml");
            }
            Assert.Equal(System.IO.Packaging.VerifyResult.InvalidSignature, new SignatureReader(copy).CheckSign());
        }
    }
}
