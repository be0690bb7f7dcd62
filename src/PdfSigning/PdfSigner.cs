/*
 * Produces a base64 CMS signature for content passed in as base64, using a certificate from the
 * current user's personal store whose RSA key sits on a hardware device. Sign decodes the input
 * and hashes it. It then picks the first non-repudiation certificate with a hardware-backed key
 * and checks it with CertificateValidator under AppSettings. Finally it builds a PKCS#7 container
 * through iTextSharp, with a timestamp if one is configured. Signature and ErrorMessage hold only
 * the outcome of the latest call, since Sign clears both on entry, and the integer it returns is
 * the status.
 */
using System;
using System.Web;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Windows.Forms;

//PDF
using iTextSharp.text;
using iTextSharp.text.pdf;
using iTextSharp.text.pdf.security;
using Org.BouncyCastle.Utilities.Encoders;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.X509;

using PdfSigning;
namespace PdfSigning
{
    class PdfSigner
    {
        /// <summary>
        /// Read through the properties after Sign returns; each call empties both before doing any
        /// work.
        /// </summary>
        private string _errorMessage = "";
        private string _signature = "";
        public PdfSigner() { }
        public string ErrorMessage
        {
            get { return _errorMessage; }
        }
        public string Signature
        {
            get { return _signature; }
        }
        /// <summary>
        /// Returns 0 with Signature set on success. It returns 15 for input that is not base64, 16
        /// when hashing fails, 12 when no usable certificate exists and 13 when building the
        /// signature throws. Any other value is the validator's own status code.
        /// </summary>
        public int Sign(string hashcontenttobesigned)
        {
            _errorMessage = "";
            _signature = "";
            byte[] arraycontent = null;
            try
            {
                // A null or malformed input, for example one whose length is not a multiple of
                // four, throws here and maps to 15.
                arraycontent = Convert.FromBase64String(hashcontenttobesigned);
            }
            catch (Exception ex)
            {
                _errorMessage = "Du lieu ky sai dinh dang";
                return 15;
            }
            byte[] inputbytes = null;
            try
            {
                // This digest of the decoded bytes, not the decoded bytes themselves, is what the
                // signed attributes cover later.
                inputbytes = ErrorLogger.ComputeSha256(arraycontent);
            }
            catch (Exception ex)
            {
                _errorMessage = "Hash noi dung tai lieu ky bang SHA256 that bai";
                return 16;
            }

            X509Certificate2 certSelected = null;
            // Opened read-only and closed after the search, before any validation or signing
            // starts.
            X509Store myStore = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            myStore.Open(OpenFlags.ReadOnly);


            X509Certificate2Enumerator enumerator = myStore.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 x509 = enumerator.Current;
                CertificateInfo c = new CertificateInfo(x509);
                // Bitwise test, so a certificate is kept only if its key usage includes
                // NonRepudiation. One that has only DigitalSignature is skipped.
                if ((c.KeyUsages & (X509KeyUsageFlags.NonRepudiation)) > 0) //signing
                {
                    if (x509.HasPrivateKey)
                    {
                        try
                        {
                            // The cast (or the key getter) throws for non-RSA keys; the catch below
                            // skips such a certificate like one whose key cannot be opened.
                            RSACryptoServiceProvider provider = (RSACryptoServiceProvider)x509.PrivateKey;
                            if (provider == null)
                            {
                                continue;
                            }
                            else
                            {
                                if (provider.CspKeyContainerInfo.HardwareDevice) //HardwareDeivce = true => is install by smartcards token
                                {
                                    // The first certificate in enumeration order that passes every
                                    // check wins, and any later matches are never examined.
                                    certSelected = x509;
                                    break;
                                }
                            }
                        }
                        catch (System.Exception crypE)
                        {
                            // A key that cannot be opened or is not RSA is skipped and the search
                            // continues with the next certificate.
                            certSelected = null;
                        }
                    }
                }
            }
            myStore.Close();


            // Null here means no certificate passed every check, including the case where the last
            // candidate's key threw.
            if (certSelected == null)
            {
                _errorMessage = "Khong tim thay chu ky so nao";
                return 12;
            }

            AppSettings settings = new AppSettings();
            // Validity is judged against the current local time, and revocation is checked only as
            // the settings allow.
            CertificateValidator validator = new CertificateValidator(certSelected, DateTime.Now, settings.CheckRevocation, settings.UseOcsp, settings.ExtraCrlPaths);
            if (settings.UseProxy)
            {
                // The system proxy becomes the process-wide WebRequest default, so it also affects
                // later requests elsewhere in the process. A configured proxy is given only to the
                // validator.
                if (settings.UseSystemProxy)
                {
                    var proxy = System.Net.WebRequest.GetSystemWebProxy();
                    if (proxy.Credentials == null)
                        proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                    System.Net.WebRequest.DefaultWebProxy = proxy;
                }
                else
                {
                    validator.Proxy = settings.Proxy;
                }
            }
            int validationResult = validator.Validate();
            switch (validationResult)
            {
                // RevocationNotChecked is treated like StatusValid and signing proceeds.
                case CertificateValidator.StatusValid:
                case CertificateValidator.RevocationNotChecked:
                    {
                        try
                        {
                            X509CertificateParser pars = new X509CertificateParser();
                            // The chain holds just the signing certificate, converted to
                            // BouncyCastle form. No intermediate certificates are embedded.
                            Org.BouncyCastle.X509.X509Certificate[] chain = new Org.BouncyCastle.X509.X509Certificate[]{pars.ReadCertificate(certSelected.RawData)};

                            // No private key is passed because the signature value is computed
                            // separately and injected through SetExternalDigest.
                            PdfPKCS7 pkcs7 = new PdfPKCS7(null, chain, "SHA-256", false);
                            // A single captured time is used for both the attribute bytes and the
                            // final encoding.
                            DateTime signTime = DateTime.Now;

                            // The authenticated attributes embed the digest and signTime. These
                            // bytes, not the content, are what the key signs.
                            byte[] authenattr = pkcs7.getAuthenticatedAttributeBytes(inputbytes, signTime, null, null, CryptoStandard.CMS);
                            iTextSharp.text.pdf.security.X509Certificate2Signature signature = new iTextSharp.text.pdf.security.X509Certificate2Signature(certSelected, "SHA-256");
                            // Signs with the selected certificate's private key, which is the
                            // hardware-held key found in the search.
                            byte[] signvalue = signature.Sign(authenattr);
                            pkcs7.SetExternalDigest(signvalue, null, signature.GetEncryptionAlgorithm());



                            // Left null when timestamping is off or no URL is set, and then the
                            // container carries no timestamp token.
                            TSAClientBouncyCastle tsclient = null;
                            if (settings.EnableTimestamp)
                            {
                                if (!string.IsNullOrEmpty(settings.TimestampUrl))
                                {
                                    // Creates the client with no user name or password, a
                                    // 4096-byte token size estimate and SHA-256 for the message
                                    // imprint.
                                    tsclient = new TSAClientBouncyCastle(settings.TimestampUrl, null, null, 4096, "SHA-256");
                                    if (settings.UseProxy)
                                    {
                                        if (settings.UseSystemProxy)
                                        {
                                            var proxy = System.Net.WebRequest.GetSystemWebProxy();
                                            if (proxy.Credentials == null)
                                                proxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                                            System.Net.WebRequest.DefaultWebProxy = proxy;
                                        }
                                        else
                                        {
                                            tsclient.Proxy = settings.Proxy;
                                        }
                                    }
                                }
                            }

                            // Must receive the same inputbytes and signTime as the attribute step.
                            // Otherwise the rebuilt attributes would differ from the signed ones
                            // and the signature would not verify.
                            byte[] encodedSig = pkcs7.GetEncodedPKCS7(inputbytes, signTime, tsclient, null, null, CryptoStandard.CMS);
                            _signature = Convert.ToBase64String(encodedSig);
                            return 0;
                        }
                        catch (Exception ex)
                        {
                            // Any exception from parsing, signing, timestamping or encoding ends
                            // up here as code 13, carrying the exception's message.
                            _errorMessage = ex.Message;
                            return 13;
                        }
                        finally
                        {
                            // Runs after the return in the try as well and only clears this local
                            // reference.
                            certSelected = null;
                        }
                    }
                // Each known failure status gets a message from StringTable, then falls through to
                // return the status value itself as the code.
                case CertificateValidator.CertificateRevoked:
                    _errorMessage = StringTable.GetString(13434);
                    break;
                case CertificateValidator.IntermediateRevoked:
                    _errorMessage = StringTable.GetString(18169);
                    break;
                case CertificateValidator.StatusExpired:
                    _errorMessage = StringTable.GetString(18230);
                    break;
                case CertificateValidator.StatusNotYetValid:
                    _errorMessage = StringTable.GetString(18281);
                    break;
                case CertificateValidator.CrlDownloadFailed:
                    _errorMessage = StringTable.GetString(18342);
                    break;
                case CertificateValidator.ChainBuildFailed:
                    _errorMessage = StringTable.GetString(13745);
                    break;
                case CertificateValidator.CrlNotValid:
                    _errorMessage = StringTable.GetString(18405);
                    break;
                case CertificateValidator.NoCrlUrl:
                    _errorMessage = StringTable.GetString(18581);
                    break;
                // An unlisted status leaves ErrorMessage empty and is still returned unchanged.
                default:
                    break;
            }
            return validationResult;

        }

    }
}
