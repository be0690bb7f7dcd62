/*
 * Asks an OCSP responder whether a certificate has been revoked. CheckStatus takes the responder
 * URL from the certificate's Authority Information Access extension through GetOcspUrl, builds a
 * request for one SHA-1 CertificateID with a nonce extension, and sends it with Post, through
 * Proxy when one is set. The answer counts only if IsSignedFor shows it was signed by the issuer
 * or by an OCSP-signing certificate the issuer signed. Any other outcome, including a logged
 * exception, is reported as Unknown.
 */
using System;
using System.IO;
using System.Net;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;

namespace PdfSigning
{
    /// <summary>
    /// Unknown covers every non-definitive outcome, so a caller cannot tell a network failure from
    /// an unrecognised response.
    /// </summary>
    internal enum RevocationStatus
    {
        Good,
        Revoked,
        Unknown
    }

    /// <summary>
    /// Hỏi trạng thái thu hồi của chứng thư số qua OCSP, tại địa chỉ OCSP ghi trong chứng thư.
    /// </summary>
    internal class OcspChecker
    {
        /// <summary>
        /// When null, Post leaves the request's default proxy in place.
        /// </summary>
        private WebProxy proxy;

        public WebProxy Proxy
        {
            get { return this.proxy; }
            set { this.proxy = value; }
        }

        /// <summary>
        /// Good or Revoked only from a response signed by the issuer or by a responder the issuer
        /// certified; anything else (no URL, no issuer, a failed request or check) is Unknown.
        /// </summary>
        public RevocationStatus CheckStatus(Org.BouncyCastle.X509.X509Certificate certificate, Org.BouncyCastle.X509.X509Certificate issuer)
        {
            try
            {
                string url = GetOcspUrl(certificate);
                if (issuer == null || string.IsNullOrEmpty(url))
                {
                    return RevocationStatus.Unknown;
                }
                // The CertificateID hashes the issuer's name and key with SHA-1 and adds the
                // serial; the same object is compared with each SingleResp below.
                CertificateID id = new CertificateID(CertificateID.HashSha1, issuer, certificate.SerialNumber);
                OcspReqGenerator generator = new OcspReqGenerator();
                generator.AddRequest(id);
                // The nonce comes from the current tick count; it is wrapped in a second octet
                // string because the extension value must be the DER encoding of an OCTET STRING.
                byte[] nonce = BigInteger.ValueOf(DateTime.Now.Ticks).ToByteArray();
                generator.SetRequestExtensions(new X509Extensions(new System.Collections.Generic.Dictionary<DerObjectIdentifier, X509Extension>
                {
                    { OcspObjectIdentifiers.PkixOcspNonce, new X509Extension(false, new DerOctetString(new DerOctetString(nonce))) }
                }));
                // An HTTP error or an unparsable body throws here and ends in the catch, giving
                // Unknown.
                OcspResp response = new OcspResp(Post(url, generator.Generate().GetEncoded()));
                if (response.Status != OcspRespStatus.Successful)
                {
                    return RevocationStatus.Unknown;
                }
                // A response that is not a basic response fails this cast, and the catch turns
                // that into Unknown.
                BasicOcspResp basic = (BasicOcspResp)response.GetResponseObject();
                if (!IsSignedFor(basic, issuer))
                {
                    return RevocationStatus.Unknown;
                }
                // Only the entry for the requested certificate counts; a status other than Good or
                // RevokedStatus, such as unknown, falls through to Unknown.
                foreach (SingleResp single in basic.Responses)
                {
                    if (!single.GetCertID().Equals(id))
                    {
                        continue;
                    }
                    object status = single.GetCertStatus();
                    if (status == CertificateStatus.Good)
                    {
                        return RevocationStatus.Good;
                    }
                    if (status is RevokedStatus)
                    {
                        return RevocationStatus.Revoked;
                    }
                }
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
            }
            return RevocationStatus.Unknown;
        }

        /// <summary>
        /// True when the issuer's key verifies the response, or when an embedded certificate is
        /// signed by the issuer, lists the OCSP-signing extended key usage and its key verifies the
        /// response; any exception while checking a certificate skips it.
        /// </summary>
        private static bool IsSignedFor(BasicOcspResp basic, Org.BouncyCastle.X509.X509Certificate issuer)
        {
            if (basic.Verify(issuer.GetPublicKey()))
            {
                return true;
            }
            foreach (Org.BouncyCastle.X509.X509Certificate responder in basic.GetCerts())
            {
                try
                {
                    responder.Verify(issuer.GetPublicKey());
                    if (responder.GetExtendedKeyUsage().Contains(KeyPurposeID.IdKPOcspSigning.Id) && basic.Verify(responder.GetPublicKey()))
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }
            return false;
        }

        private static string GetOcspUrl(Org.BouncyCastle.X509.X509Certificate certificate)
        {
            // The value is the extension's OCTET STRING wrapper; its octets hold the DER-encoded
            // AuthorityInformationAccess, hence the second parse.
            Asn1OctetString value = certificate.GetExtensionValue(X509Extensions.AuthorityInfoAccess);
            if (value == null)
            {
                return null;
            }
            AuthorityInformationAccess access = AuthorityInformationAccess.GetInstance(Asn1Object.FromByteArray(value.GetOctets()));
            foreach (AccessDescription description in access.GetAccessDescriptions())
            {
                // The first OCSP access description whose location is a URI wins; other name
                // forms, such as a directory name, are passed over.
                if (description.AccessMethod.Equals(AccessDescription.IdADOcsp) && description.AccessLocation.TagNo == GeneralName.UniformResourceIdentifier)
                {
                    return DerIA5String.GetInstance(description.AccessLocation.Name).GetString();
                }
            }
            return null;
        }

        /// <summary>
        /// Sends the DER request as the POST body and reads the whole response into memory; a
        /// non-success HTTP status makes GetResponse throw.
        /// </summary>
        private byte[] Post(string url, byte[] body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            if (this.proxy != null)
            {
                request.Proxy = this.proxy;
            }
            request.Method = "POST";
            request.ContentType = "application/ocsp-request";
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
}
