using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    [Collection("server")]
    public class CertificateTests
    {
        public CertificateTests(ServerFixture server)
        {
        }

        private static int Validate(string signer, bool checkRevocation, bool useOcsp)
        {
            X509Certificate2 certificate = new X509Certificate2(TestFiles.Signer(signer).RawData);
            return new CertificateValidator(certificate, DateTime.Now, checkRevocation, useOcsp, null).Validate();
        }

        [Fact]
        public void ValidatorCodesForTheTestCertificates()
        {
            Assert.Equal(CertificateValidator.StatusValid, Validate("valid", true, false));
            Assert.Equal(CertificateValidator.StatusValid, Validate("valid", true, true));
            Assert.Equal(CertificateValidator.TrustCheckDisabled, Validate("valid", false, false));
            Assert.Equal(CertificateValidator.StatusExpired, Validate("expired", true, false));
            Assert.Equal(CertificateValidator.RootNotTrusted, Validate("foreign", false, false));
            Assert.Equal(CertificateValidator.CertificateRevoked, Validate("revoked", true, false));
            Assert.Equal(CertificateValidator.CertificateRevoked, Validate("revoked", true, true));
        }

        [Fact]
        public void TimestampedSignatureImprintVerifies()
        {
            string folder = TestFiles.NewFolder();
            string input = TestFiles.Pdf(folder, "a.pdf", 0, "Hello");
            PdfSigner2 signer = new PdfSigner2(input, Path.Combine(folder, "signed.pdf"), TestFiles.Signer("valid"));
            signer.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            signer.TimestampUrl = "http://localhost:8765/tsa";
            signer.Sign(1, 10f, 10f, 140, 55, 0);

            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(signer.DestinationPath);
            iTextSharp.text.pdf.security.PdfPKCS7 pkcs7 = reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames()[0]);
            reader.Close();
            Assert.NotNull(pkcs7.TimeStampToken);
            Assert.True(pkcs7.VerifyTimestampImprint());
            Assert.True(Math.Abs((pkcs7.TimeStampDate - DateTime.UtcNow).TotalMinutes) < 5);

            Options status = PdfSigningTests.Verify(signer.DestinationPath, "Signature1");
            Assert.Equal(0, (int)(status & (Options.NoTimestamp | Options.SignerMismatch | Options.TimestampErrored | Options.Tampered)));
        }
    }
}
