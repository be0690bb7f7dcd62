// Stand-in for iTextSharp 5 (iTextSharp.text.pdf.security): CMS signatures for PDFs and for
// PdfSigner's detached messages, timestamp requests and CRL URLs. Its surface takes and returns
// BouncyCastle 1.x types; certificates and tokens cross to iTextSharp.LGPLv2.Core's
// BouncyCastle 2.x through their encoded bytes.
extern alias lgpl;
extern alias bc2;

using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using LP = lgpl::iTextSharp.text.pdf;
using X509Certificate = Org.BouncyCastle.X509.X509Certificate;

namespace iTextSharp.text.pdf.security
{
    public enum CryptoStandard
    {
        CMS,
        CADES
    }

    public interface IExternalSignature
    {
        string GetHashAlgorithm();

        string GetEncryptionAlgorithm();

        byte[] Sign(byte[] message);
    }

    /// <summary>
    /// Signs with the private key of a certificate from the Windows store.
    /// </summary>
    public class X509Certificate2Signature : IExternalSignature
    {
        private readonly X509Certificate2 certificate;

        private readonly string hashAlgorithm;

        public X509Certificate2Signature(X509Certificate2 certificate, string hashAlgorithm)
        {
            if (!certificate.HasPrivateKey)
            {
                throw new ArgumentException("No private key.");
            }
            this.certificate = certificate;
            this.hashAlgorithm = hashAlgorithm.Replace("-", "").ToUpperInvariant();
        }

        public string GetHashAlgorithm()
        {
            return hashAlgorithm;
        }

        public string GetEncryptionAlgorithm()
        {
            // Always RSA, and Sign casts the private key to RSA, so a key of another type fails
            // only when signing, whereas iTextSharp 5 takes the algorithm from the key's type.
            return "RSA";
        }

        public byte[] Sign(byte[] message)
        {
            RSA rsa = (RSA)certificate.PrivateKey;
            return rsa.SignData(message, new HashAlgorithmName(hashAlgorithm), RSASignaturePadding.Pkcs1);
        }
    }

    public interface ITSAClient
    {
        int GetTokenSizeEstimate();

        /// <summary>
        /// The encoded RFC 3161 token over the given SHA-1 imprint.
        /// </summary>
        byte[] GetTimeStampToken(byte[] imprint);
    }

    /// <summary>
    /// Posts an RFC 3161 request to the TSA's URL, through Proxy when set.
    /// </summary>
    public class TSAClientBouncyCastle : ITSAClient
    {
        private readonly string tsaUrl;

        private readonly string tsaUsername;

        private readonly string tsaPassword;

        private int tokenSizeEstimate;

        public TSAClientBouncyCastle(string url, string username, string password) : this(url, username, password, 4096, "SHA-256")
        {
        }

        public TSAClientBouncyCastle(string url, string username, string password, int tokSzEstimate, string digestAlgorithm)
        {
            tsaUrl = url;
            tsaUsername = username;
            tsaPassword = password;
            tokenSizeEstimate = tokSzEstimate;
        }

        public IWebProxy Proxy { get; set; }

        public int GetTokenSizeEstimate()
        {
            return tokenSizeEstimate;
        }

        public byte[] GetTimeStampToken(byte[] imprint)
        {
            TimeStampRequestGenerator generator = new TimeStampRequestGenerator();
            generator.SetCertReq(true);
            // The request always names SHA-1 and the digestAlgorithm given to the constructor is
            // dropped, whereas iTextSharp 5 names that algorithm, SHA-256 by default.
            TimeStampRequest request = generator.Generate(X509ObjectIdentifiers.IdSha1.Id, imprint, BigInteger.ValueOf(DateTime.Now.Ticks));
            TimeStampResponse response = new TimeStampResponse(Post(request.GetEncoded()));
            response.Validate(request);
            if (response.TimeStampToken == null)
            {
                throw new IOException("TSA '" + tsaUrl + "' failed to return a time stamp token: " + response.GetStatusString());
            }
            byte[] token = response.TimeStampToken.GetEncoded();
            tokenSizeEstimate = token.Length + 32;
            return token;
        }

        private byte[] Post(byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(tsaUrl);
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }
            request.Method = "POST";
            request.ContentType = "application/timestamp-query";
            if (!string.IsNullOrEmpty(tsaUsername))
            {
                // These credentials are sent only when the server asks for them, whereas
                // iTextSharp 5 puts a Basic Authorization header on the first request.
                request.Credentials = new NetworkCredential(tsaUsername, tsaPassword);
            }
            using (Stream stream = request.GetRequestStream())
            {
                stream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (Stream stream = response.GetResponseStream())
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }

    /// <summary>
    /// Lets the underlying library ask a TSAClientBouncyCastle for its token.
    /// </summary>
    internal class TsaClientAdapter : LP.ITsaClient
    {
        private readonly ITSAClient client;

        public TsaClientAdapter(ITSAClient client)
        {
            this.client = client;
        }

        public byte[] GetTimeStampToken(LP.PdfPkcs7 caller, byte[] imprint)
        {
            return client.GetTimeStampToken(imprint);
        }

        public int GetTokenSizeEstimate()
        {
            return client.GetTokenSizeEstimate();
        }

        public static LP.ITsaClient Of(ITSAClient client)
        {
            return client == null ? null : new TsaClientAdapter(client);
        }
    }

    /// <summary>
    /// A PKCS#7 signed-data structure: built from a chain and an external signature value, or read
    /// back from a PDF signature for verification.
    /// </summary>
    public class PdfPKCS7
    {
        private readonly LP.PdfPkcs7 inner;

        private readonly bool isTsp;

        public PdfPKCS7(Org.BouncyCastle.Crypto.ICipherParameters privKey, X509Certificate[] certChain, string hashAlgorithm, bool hasRSAdata)
        {
            // privKey is dropped and null passed on, so the signature value can only come through
            // SetExternalDigest, whereas iTextSharp 5 signs with a given key itself.
            inner = new LP.PdfPkcs7(null, Convert(certChain), null, hashAlgorithm, hasRSAdata);
        }

        internal PdfPKCS7(LP.PdfPkcs7 inner, bool isTsp)
        {
            this.inner = inner;
            this.isTsp = isTsp;
        }

        internal static bc2::Org.BouncyCastle.X509.X509Certificate[] Convert(X509Certificate[] chain)
        {
            bc2::Org.BouncyCastle.X509.X509CertificateParser parser = new bc2::Org.BouncyCastle.X509.X509CertificateParser();
            bc2::Org.BouncyCastle.X509.X509Certificate[] converted = new bc2::Org.BouncyCastle.X509.X509Certificate[chain.Length];
            for (int i = 0; i < chain.Length; i++)
            {
                converted[i] = parser.ReadCertificate(chain[i].GetEncoded());
            }
            return converted;
        }

        /// <summary>
        /// The DER signed attributes (content type, signing time, message digest) to be signed.
        /// </summary>
        public byte[] getAuthenticatedAttributeBytes(byte[] secondDigest, DateTime signingTime, byte[] ocsp, System.Collections.ICollection crlBytes, CryptoStandard sigtype)
        {
            // crlBytes and sigtype are ignored, so CAdES mode adds no signing-certificate
            // attribute and no CRLs are embedded, unlike iTextSharp 5.
            return LP.PdfPkcs7.GetAuthenticatedAttributeBytes(secondDigest, signingTime, ocsp);
        }

        public void SetExternalDigest(byte[] digest, byte[] RSAdata, string digestEncryptionAlgorithm)
        {
            inner.SetExternalDigest(digest, RSAdata, digestEncryptionAlgorithm);
        }

        /// <summary>
        /// The encoded signed-data; signingTime must be the one the attributes were built with.
        /// With a TSA client, a token over the signature value is embedded as an unsigned attribute.
        /// </summary>
        public byte[] GetEncodedPKCS7(byte[] secondDigest, DateTime signingTime, ITSAClient tsaClient, byte[] ocsp, System.Collections.ICollection crlBytes, CryptoStandard sigtype)
        {
            // crlBytes and sigtype are ignored here as well, unlike iTextSharp 5.
            return inner.GetEncodedPkcs7(secondDigest, signingTime, TsaClientAdapter.Of(tsaClient), ocsp);
        }

        public bool Verify()
        {
            return inner.Verify();
        }

        public bool VerifyTimestampImprint()
        {
            return inner.VerifyTimestampImprint();
        }

        public bool IsTsp
        {
            get { return isTsp; }
        }

        public DateTime SignDate
        {
            get { return inner.SignDate; }
        }

        public X509Certificate SigningCertificate
        {
            get { return new X509CertificateParser().ReadCertificate(inner.SigningCertificate.GetEncoded()); }
        }

        public TimeStampToken TimeStampToken
        {
            get
            {
                if (inner.TimeStampToken == null)
                {
                    return null;
                }
                return new TimeStampToken(new CmsSignedData(inner.TimeStampToken.GetEncoded()));
            }
        }

        public DateTime TimeStampDate
        {
            get { return inner.TimeStampDate; }
        }
    }

    public static class MakeSignature
    {
        /// <summary>
        /// Closes the appearance's stamper with a detached CMS signature: the digest of the byte
        /// range (externalSignature's hash algorithm) is signed through externalSignature, a timestamp token is added when tsaClient is
        /// given, and the container is written into the space reserved for it.
        /// </summary>
        public static void SignDetached(PdfSignatureAppearance sap, IExternalSignature externalSignature, X509Certificate[] chain, System.Collections.ICollection crlList, object ocspClient, ITSAClient tsaClient, int estimatedSize, CryptoStandard sigtype)
        {
            // crlList and ocspClient are never used, so this estimate adds nothing for CRLs or
            // OCSP as iTextSharp 5 does, and no revocation data reaches the signature.
            if (estimatedSize == 0)
            {
                estimatedSize = 8192;
                if (tsaClient != null)
                {
                    estimatedSize += tsaClient.GetTokenSizeEstimate() + 96;
                }
            }
            LP.PdfSignatureAppearance inner = sap.Inner;
            inner.SetCrypto(null, PdfPKCS7.Convert(chain), null, LP.PdfSignatureAppearance.SelfSigned);
            sap.PrepareLayers();
            // The SubFilter is always adbe.pkcs7.detached, even for CryptoStandard.CADES, where
            // iTextSharp 5 writes ETSI.CAdES.detached.
            LP.PdfSignature dictionary = new LP.PdfSignature(LP.PdfName.AdobePpklite, LP.PdfName.AdbePkcs7Detached);
            dictionary.Reason = inner.Reason;
            dictionary.Location = inner.Location;
            dictionary.Contact = inner.Contact;
            dictionary.Date = new LP.PdfDate(inner.SignDate);
            inner.CryptoDictionary = dictionary;
            lgpl::System.util.NullValueDictionary<LP.PdfName, int> exclusions = new lgpl::System.util.NullValueDictionary<LP.PdfName, int>();
            exclusions[LP.PdfName.Contents] = estimatedSize * 2 + 2;
            inner.PreClose(exclusions);

            byte[] hash;
            using (HashAlgorithm digest = HashAlgorithm.Create(externalSignature.GetHashAlgorithm()))
            {
                hash = digest.ComputeHash(inner.RangeStream);
            }
            DateTime signingTime = inner.SignDate;
            PdfPKCS7 pkcs7 = new PdfPKCS7(null, chain, externalSignature.GetHashAlgorithm(), false);
            byte[] attributes = pkcs7.getAuthenticatedAttributeBytes(hash, signingTime, null, null, sigtype);
            pkcs7.SetExternalDigest(externalSignature.Sign(attributes), null, externalSignature.GetEncryptionAlgorithm());
            byte[] encoded = pkcs7.GetEncodedPKCS7(hash, signingTime, tsaClient, null, null, sigtype);
            if (encoded.Length > estimatedSize)
            {
                throw new IOException("Not enough space for the signature.");
            }
            byte[] contents = new byte[estimatedSize];
            Array.Copy(encoded, 0, contents, 0, encoded.Length);
            LP.PdfDictionary update = new LP.PdfDictionary();
            update.Put(LP.PdfName.Contents, new LP.PdfString(contents).SetHexWriting(true));
            inner.Close(update);
        }
    }

    public static class CertificateUtil
    {
        /// <summary>
        /// The first URI of the certificate's CRL distribution points, or null.
        /// </summary>
        public static string GetCRLURL(X509Certificate certificate)
        {
            Asn1OctetString value = certificate.GetExtensionValue(X509Extensions.CrlDistributionPoints);
            if (value == null)
            {
                return null;
            }
            CrlDistPoint points = CrlDistPoint.GetInstance(Asn1Object.FromByteArray(value.GetOctets()));
            foreach (DistributionPoint point in points.GetDistributionPoints())
            {
                DistributionPointName name = point.DistributionPointName;
                if (name == null || name.PointType != DistributionPointName.FullName)
                {
                    continue;
                }
                foreach (GeneralName general in GeneralNames.GetInstance(name.Name).GetNames())
                {
                    if (general.TagNo == GeneralName.UniformResourceIdentifier)
                    {
                        return DerIA5String.GetInstance(general.Name).GetString();
                    }
                }
            }
            return null;
        }
    }
}
