/*
 * Checks the codes CertificateValidator returns for the test signers, and for a chain built on the
 * fly, and checks that a PDF signed with a timestamp URL carries a token that verifies. Validate
 * loads a named test signer and validates it at the current time. Issue builds certificates with
 * BouncyCastle, each signed by a given issuer key, so the test can put an already expired
 * intermediate under the test root.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    /// <summary>
    /// Classes in the "server" collection share one ServerFixture and do not run in parallel with
    /// each other.
    /// </summary>
    [Collection("server")]
    public class CertificateTests
    {
        /// <summary>
        /// xUnit passes in the shared fixture; it is not kept, because the tests only need the
        /// server running.
        /// </summary>
        public CertificateTests(ServerFixture server)
        {
        }

        /// <summary>
        /// The certificate is rebuilt from its raw bytes, so the validator gets the public
        /// certificate without the private key.
        /// </summary>
        private static int Validate(string signer, bool checkRevocation, bool useOcsp)
        {
            X509Certificate2 certificate = new X509Certificate2(TestFiles.Signer(signer).RawData);
            return new CertificateValidator(certificate, DateTime.Now, checkRevocation, useOcsp, null).Validate();
        }

        private static Org.BouncyCastle.X509.X509Certificate Issue(X509Name issuer, AsymmetricKeyParameter issuerKey, string subject, AsymmetricKeyParameter key, DateTime notAfter, bool ca)
        {
            X509V3CertificateGenerator generator = new X509V3CertificateGenerator();
            generator.SetSerialNumber(Org.BouncyCastle.Math.BigInteger.ValueOf(DateTime.Now.Ticks));
            generator.SetIssuerDN(issuer);
            generator.SetSubjectDN(new X509Name(subject));
            // With notBefore ten days back, only notAfter decides whether the certificate has
            // expired.
            generator.SetNotBefore(DateTime.UtcNow.AddDays(-10));
            generator.SetNotAfter(notAfter);
            generator.SetPublicKey(key);
            // Basic constraints are critical; ca is true for the intermediate and false for the
            // end signer.
            generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(ca));
            // The issuer's private key signs, so the result chains to the certificate that holds
            // the matching public key and issuer name.
            return generator.Generate(new Asn1SignatureFactory("SHA256WithRSA", issuerKey));
        }

        [Fact]
        public void ValidatorCodesForTheTestCertificates()
        {
            // The arguments are signer name, check revocation, use OCSP. The valid signer must
            // pass both with and without OCSP. Turning revocation off gives RevocationNotChecked
            // instead.
            Assert.Equal(CertificateValidator.StatusValid, Validate("valid", true, false));
            Assert.Equal(CertificateValidator.StatusValid, Validate("valid", true, true));
            Assert.Equal(CertificateValidator.RevocationNotChecked, Validate("valid", false, false));
            Assert.Equal(CertificateValidator.StatusExpired, Validate("expired", true, false));
            Assert.Equal(CertificateValidator.RootNotTrusted, Validate("foreign", false, false));
            Assert.Equal(CertificateValidator.CertificateRevoked, Validate("revoked", true, false));
            Assert.Equal(CertificateValidator.CertificateRevoked, Validate("revoked", true, true));

            // A signer under the test root through an intermediate that has expired.
            RsaKeyPairGenerator keys = new RsaKeyPairGenerator();
            // The key is 2048-bit RSA; the same generator also makes the signer's key pair below.
            keys.Init(new KeyGenerationParameters(new SecureRandom(), 2048));
            AsymmetricCipherKeyPair intermediateKey = keys.GenerateKeyPair();
            AsymmetricKeyParameter rootKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(TestFiles.Ca("root.key")));
            // The root's subject becomes the intermediate's issuer name, which links the new
            // intermediate to the test root.
            X509Name rootName = new X509CertificateParser().ReadCertificate(File.ReadAllBytes(TestFiles.Ca("root.cer"))).SubjectDN;
            // A notAfter of one day ago makes the intermediate expired, while the signer stays in
            // date for 30 days.
            Org.BouncyCastle.X509.X509Certificate intermediate = Issue(rootName, rootKey, "CN=Expired Intermediate", intermediateKey.Public, DateTime.UtcNow.AddDays(-1), true);
            Org.BouncyCastle.X509.X509Certificate signer = Issue(intermediate.SubjectDN, intermediateKey.Private, "CN=Signer", keys.GenerateKeyPair().Public, DateTime.UtcNow.AddDays(30), false);
            // The intermediate goes into the current user's intermediate CA store so that chain
            // building can find it.
            X509Store store = new X509Store(StoreName.CertificateAuthority, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            store.Add(new X509Certificate2(intermediate.GetEncoded()));
            store.Close();
            // The expected code is ChainBuildFailed, not StatusExpired, because the expired
            // certificate is the intermediate and not the signer.
            Assert.Equal(CertificateValidator.ChainBuildFailed, new CertificateValidator(new X509Certificate2(signer.GetEncoded()), DateTime.Now, false).Validate());

            // A cached CRL that the root did not sign is replaced by the server's, which names the revoked signer.
            X509V2CrlGenerator crl = new X509V2CrlGenerator();
            crl.SetIssuerDN(rootName);
            crl.SetThisUpdate(DateTime.UtcNow);
            crl.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            string cache = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VELTARA");
            Directory.CreateDirectory(cache);
            // This CRL is signed with the intermediate key rather than the root key, so the file
            // named root.crl fails the root's signature check.
            File.WriteAllBytes(Path.Combine(cache, "root.crl"), crl.Generate(new Asn1SignatureFactory("SHA256WithRSA", intermediateKey.Private)).GetEncoded());
            // Revoked is still reported, so the empty list in that CRL was not taken as the
            // answer.
            Assert.Equal(CertificateValidator.CertificateRevoked, Validate("revoked", true, false));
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
            // Both times are UTC; five minutes allows for clock drift and run time.
            Assert.True(Math.Abs((pkcs7.TimeStampDate - DateTime.UtcNow).TotalMinutes) < 5);

            Options status = PdfSigningTests.Verify(signed, "Signature1");
            // None of these four flags may be set; any other flags are ignored.
            Assert.Equal(0, (int)(status & (Options.NoTimestamp | Options.SignerMismatch | Options.TimestampErrored | Options.Tampered)));
        }
    }
}
