using System;
using System.IO;
using System.Net;
using System.Collections;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Math;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace PdfSigning
{
    class TimestampSigner
    {
        #region Members       
        string inputPath;
        X509Certificate2 certificate;
        string outputPath;
        string timestampUrl;
        WebProxy proxy = null;
        #endregion

        #region Properties

        public string TimestampUrl
        {
            get
            {
                return timestampUrl;
            }
            set
            {
                timestampUrl = value;
            }
        }

        public WebProxy Proxy
        {
            get
            {
                return proxy;
            }
            set
            {
                proxy = value;
            }
        }

        public string InputPath
        {
            set
            {
                inputPath = value;
            }
            get
            {
                return inputPath;
            }
        }


        public X509Certificate2 Certificate
        {
            get
            {
                return certificate;
            }
            set
            {
                certificate = value;
            }
        }


        public string OutputPath
        {
            get
            {
                return outputPath;
            }
        }
        #endregion

        #region Constructors
        public TimestampSigner(string inputPath, string outputPath, X509Certificate2 certificate)
        {
            this.inputPath = inputPath;
            this.certificate = certificate;
            this.outputPath = outputPath;
        }
        #endregion
        #region Methods
        public void Sign()
        {

            if (!File.Exists(inputPath)) { throw new Exception("File not exists!"); }
            if (certificate == null) { throw new Exception("You must provide a X509 Certificate when signing data"); }

            byte[] archiveContent = null;

            var tmpPath = Path.GetTempFileName();

            try
            {
                ZipEntryFactory entryBuilder = new ZipEntryFactory();

                using (FileStream fileStream = File.Create(tmpPath))
                {
                    using (ZipOutputStream zipOutputStream = new ZipOutputStream(fileStream))
                    {
                        zipOutputStream.SetLevel(0);

                        var fileContent = new byte[4096];

                        // Entry

                        var fileToCompress = new FileInfo(this.inputPath);

                        var fullPath = fileToCompress.Directory.ToString();

                        var relativePath = fileToCompress.FullName.Substring(fullPath.Length);

                        ZipEntry entry = entryBuilder.MakeFileEntry(relativePath, false);

                        entry.CompressionMethod = CompressionMethod.Stored;

                        entry.Size = fileToCompress.Length;

                        entry.DateTime = File.GetLastWriteTime(inputPath);

                        zipOutputStream.PutNextEntry(entry);


                        // read file content
                        using (FileStream inputStream = File.OpenRead(this.inputPath))
                        {
                            StreamUtils.Copy(inputStream, zipOutputStream, fileContent);
                        }

                        zipOutputStream.CloseEntry();

                        // commit zip
                        zipOutputStream.IsStreamOwner = true;// true for close file.
                        zipOutputStream.Close();
                    }
                }

                // read content file after zip
                archiveContent = File.ReadAllBytes(tmpPath);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex);
                throw new Exception("Invalid jar file", ex);
            }
            finally
            {
                if (File.Exists(tmpPath))
                {
                    File.Delete(tmpPath);
                }
            }

            byte[] buffer = null;

            try
            {
                buffer = SignContent(archiveContent, certificate, false);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex);
                if (ex.Message.IndexOf("The certificate chain was issued by an untrusted authority", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    throw new Exception(@"The certificate chain was issued by an untrusted authority.
There is a problem! Please, add your Root CA Certificate into Windows certificate storage");
                }
                else if (ex.Message.IndexOf("The certificate is expired", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    throw new Exception("The certificate is expired");
                }
                else if (ex.Message.IndexOf("A certificate chain could not be built to a trusted root authority", StringComparison.CurrentCultureIgnoreCase) != -1)
                {
                    throw new Exception(@"A certificate chain could not be built to a trusted root authority.
There is a problem! Please, add your Root CA Certificate into Windows certificate storage");
                }
                else
                {
                    throw new Exception("Sign file content fail");
                }
            }

            if (!String.IsNullOrEmpty(timestampUrl))
            {
                buffer = AddTimestampAttributes(buffer);
            }

            else
            {
                buffer = AddUnsignedAttributes(buffer);
            }

            try
            {
                File.WriteAllBytes(outputPath, buffer);
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex);
                throw new Exception("Failed to write output file", ex);
            }
        }

        private byte[] AddUnsignedAttributes(byte[] signedContent)
        {
            Asn1EncodableVector v = new Asn1EncodableVector();

            CmsSignedData signedData = new CmsSignedData(signedContent);

            ArrayList signers = (ArrayList)signedData.GetSignerInfos().GetSigners();

            if (signers.Count <= 0)
            {
                throw new Exception("Signers are empty");
            }

            SignerInformation signer = (SignerInformation)signers[signers.Count - 1];

            DerSet sigPolicyValue = new DerSet(new DerUtf8String("A"));

            Org.BouncyCastle.Asn1.Cms.Attribute sigPolicyAttribute = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("1.2.840.113549.1.9.16.2.15"), sigPolicyValue);

            v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { sigPolicyAttribute });

            AttributeTable unsignedAttributes = new Org.BouncyCastle.Asn1.Cms.AttributeTable(v);

            signer = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributes);

            signers.Clear();

            signers.Add(signer);

            SignerInformationStore signerStore = new SignerInformationStore(signers);

            signedData = CmsSignedData.ReplaceSigners(signedData, signerStore);

            return signedData.GetEncoded();
        }

        private byte[] AddTimestampAttributes(byte[] signedContent)
        {
            Asn1EncodableVector v = new Asn1EncodableVector();

            CmsSignedData signedData = new CmsSignedData(signedContent);

            ArrayList signers = (ArrayList)signedData.GetSignerInfos().GetSigners();

            if (signers.Count <= 0)
            {
                throw new Exception("Signers are empty");
            }

            SignerInformation signer = (SignerInformation)signers[signers.Count - 1];

            var timestampToken = RequestTimestampToken(signer.GetSignature());

            if (timestampToken != null)
            {
                DerSet timestampTokenDerSet = new DerSet(new Asn1InputStream(timestampToken).ReadObject());

                Org.BouncyCastle.Asn1.Cms.Attribute attrTimestampToken = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("1.2.840.113549.1.9.16.2.14"), timestampTokenDerSet);

                v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { attrTimestampToken });

                DerSet sigPolicyValue = new DerSet(new DerUtf8String("A"));

                Org.BouncyCastle.Asn1.Cms.Attribute sigPolicyAttribute = new Org.BouncyCastle.Asn1.Cms.Attribute(new DerObjectIdentifier("1.2.840.113549.1.9.16.2.15"), sigPolicyValue);

                v.Add(new Org.BouncyCastle.Asn1.Asn1Encodable[] { sigPolicyAttribute });

                AttributeTable unsignedAttributes = new Org.BouncyCastle.Asn1.Cms.AttributeTable(v);

                signer = SignerInformation.ReplaceUnsignedAttributes(signer, unsignedAttributes);

                signers.Clear();

                signers.Add(signer);

                SignerInformationStore signerStore = new SignerInformationStore(signers);

                signedData = CmsSignedData.ReplaceSigners(signedData, signerStore);

                return signedData.GetEncoded();
            }
            else
            {
                throw new Exception("TimestampToken token is null");
            }
        }

        private byte[] SignContent(byte[] content, X509Certificate2 certificate, bool detached)
        {

            SignedCms signed = new SignedCms(new System.Security.Cryptography.Pkcs.ContentInfo(content), detached);

            CmsSigner signer = new CmsSigner(certificate);

            signer.SignedAttributes.Add(new System.Security.Cryptography.Pkcs.Pkcs9SigningTime(DateTime.UtcNow));

            signer.IncludeOption = X509IncludeOption.EndCertOnly;

            signer.DigestAlgorithm = new Oid("2.16.840.1.101.3.4.2.1");

            signed.ComputeSignature(signer, false);

            return signed.Encode();
        }

        private byte[] RequestTimestampToken(byte[] signature)
        {
            HttpWebRequest httpWebRequest = null;

            Stream stream = null;

            WebResponse webResponse = null;

            try
            {
                var sha = SHA1.Create();

                var hashValue = sha.ComputeHash(signature);

                var generator = new TimeStampRequestGenerator();

                generator.SetCertReq(true);

                var random = RandomNumberGenerator.Create();

                var nonce = new byte[8];

                random.GetBytes(nonce);

                TimeStampRequest request = generator.Generate(TspAlgorithms.Sha1, hashValue, new BigInteger(1, nonce));

                byte[] encodedByte = request.GetEncoded();


                httpWebRequest = (HttpWebRequest)WebRequest.Create(timestampUrl);

                httpWebRequest.ProtocolVersion = HttpVersion.Version10;

                httpWebRequest.Method = "POST";

                httpWebRequest.ContentType = "application/timestamp-query";

                // Credentials come from the configured address (http://user:password@host/...), if it names any.
                if (httpWebRequest.RequestUri.UserInfo.Length > 0)
                {
                    httpWebRequest.Headers.Add("Authorization", "Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes(Uri.UnescapeDataString(httpWebRequest.RequestUri.UserInfo))));
                }

                httpWebRequest.ContentLength = encodedByte.Length;

                if (proxy != null)
                {
                    httpWebRequest.Proxy = proxy;
                }

                httpWebRequest.ServicePoint.ConnectionLeaseTimeout = 5000;

                httpWebRequest.ServicePoint.MaxIdleTime = 5000;

                stream = httpWebRequest.GetRequestStream();

                stream.Write(encodedByte, 0, encodedByte.Length);

                stream.Close();

                webResponse = httpWebRequest.GetResponse();

                if (((HttpWebResponse)webResponse).StatusCode == HttpStatusCode.OK)
                {
                    Stream responseStream = null;

                    try
                    {
                        responseStream = new BufferedStream(webResponse.GetResponseStream());

                        TimeStampResponse response = new TimeStampResponse(responseStream);

                        response.Validate(request);

                        return response.TimeStampToken.GetEncoded();

                    }
                    catch (System.Exception ex)
                    {
                        ErrorLogger.Log(ex);
                        return null;
                    }
                    finally
                    {
                        if (responseStream != null)
                        {
                            responseStream.Close();
                        }
                    }
                }
                else
                {
                    return null;
                }
            }
            catch (System.Exception ex)
            {
                ErrorLogger.Log(ex);

                return null;
            }
            finally
            {
                if (webResponse != null)
                {
                    webResponse.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
                if (httpWebRequest != null)
                {
                    httpWebRequest.Abort();
                    httpWebRequest = null;
                }
                GC.Collect();
            }

        }

        #endregion
    }
}
