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
            string signed = PdfSigningTests.Sign(TestFiles.Pdf(folder, "a.pdf", 0, "Hello"), Path.Combine(folder, "signed.pdf"), timestampUrl: "http://localhost:8765/tsa");

            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(signed);
            iTextSharp.text.pdf.security.PdfPKCS7 pkcs7 = reader.AcroFields.VerifySignature(reader.AcroFields.GetSignatureNames()[0]);
            reader.Close();
            Assert.NotNull(pkcs7.TimeStampToken);
            Assert.True(pkcs7.VerifyTimestampImprint());
            Assert.True(Math.Abs((pkcs7.TimeStampDate - DateTime.UtcNow).TotalMinutes) < 5);

            Options status = PdfSigningTests.Verify(signed, "Signature1");
            Assert.Equal(0, (int)(status & (Options.NoTimestamp | Options.SignerMismatch | Options.TimestampErrored | Options.Tampered)));
        }
    }
}
