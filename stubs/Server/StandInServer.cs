// Stand-in for the VELTARA document server, the TSA and the CA's CRL/OCSP services (see
// Program.cs). Routes:
//   POST /FileWebService.asmx   SOAP 1.1 Download(cookie, fileUrl, extParam) and
//                               Upload(cookie, fileName, extParam, data) over FOLDER
//   GET  /files/NAME            the file NAME from FOLDER
//   POST /upload                multipart/form-data upload into FOLDER, answering {"upload":true}
//   POST /tsa                   RFC 3161 timestamp tokens signed by the test TSA
//   GET  /crl/root.crl          the root's CRL from CA_FOLDER/revoked.txt
//   POST /ocsp                  OCSP answers from the same list, signed by the test responder
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Ocsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Ocsp;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Tsp;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.X509.Store;

namespace VeltaraServer
{
    /// <summary>
    /// Serves every route from one HttpListener bound to both localhost and 127.0.0.1. Each request
    /// body is read whole, dispatched by path in Handle and answered through Reply, and any
    /// exception becomes a 500 reply carrying its message. Files sit flat in FOLDER, named by the
    /// last segment of the given path or URL. Timestamp tokens, CRLs and OCSP answers are built and
    /// signed on each request with the certificates and keys loaded once from CA_FOLDER.
    /// </summary>
    public class StandInServer : IDisposable
    {
        private const string SoapNamespace = "http://tempuri.org/";

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly string caFolder;
        private readonly X509Certificate root;
        private readonly AsymmetricKeyParameter rootKey;
        private readonly X509Certificate tsa;
        private readonly AsymmetricKeyParameter tsaKey;
        private readonly X509Certificate ocsp;
        private readonly AsymmetricKeyParameter ocspKey;
        private long serial = DateTime.UtcNow.Ticks;

        public StandInServer(int port, string folder, string caFolder)
        {
            this.folder = Path.GetFullPath(folder);
            this.caFolder = caFolder;
            Directory.CreateDirectory(this.folder);
            X509CertificateParser parser = new X509CertificateParser();
            root = parser.ReadCertificate(File.ReadAllBytes(Path.Combine(caFolder, "root.cer")));
            rootKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(caFolder, "root.key")));
            tsa = parser.ReadCertificate(File.ReadAllBytes(Path.Combine(caFolder, "tsa.cer")));
            tsaKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(caFolder, "tsa.key")));
            ocsp = parser.ReadCertificate(File.ReadAllBytes(Path.Combine(caFolder, "ocsp.cer")));
            ocspKey = PrivateKeyFactory.CreateKey(File.ReadAllBytes(Path.Combine(caFolder, "ocsp.key")));
            BaseUrl = "http://localhost:" + port + "/";
            listener.Prefixes.Add(BaseUrl);
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public string BaseUrl { get; private set; }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception)
            {
                return;
            }
            try
            {
                Handle(context);
            }
            catch (Exception ex)
            {
                Reply(context, 500, "text/plain", Encoding.UTF8.GetBytes(ex.Message));
            }
        }

        private void Handle(HttpListenerContext context)
        {
            string path = context.Request.Url.AbsolutePath;
            byte[] body = ReadBody(context.Request);
            Console.WriteLine("{0} {1}", context.Request.HttpMethod, path);
            if (path.EndsWith(".asmx", StringComparison.OrdinalIgnoreCase))
            {
                Soap(context, body);
            }
            else if (path.StartsWith("/files/") && context.Request.HttpMethod == "GET")
            {
                string file = FilePath(Uri.UnescapeDataString(path.Substring(7)));
                if (File.Exists(file))
                {
                    Reply(context, 200, "application/octet-stream", File.ReadAllBytes(file));
                }
                else
                {
                    Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                }
            }
            else if (path == "/upload")
            {
                string name = SaveMultipart(context.Request.ContentType, body);
                Reply(context, 200, "application/json", Encoding.UTF8.GetBytes("{\"upload\":" + (name != null ? "true" : "false") + ",\"file\":\"" + name + "\"}"));
            }
            else if (path == "/tsa")
            {
                Reply(context, 200, "application/timestamp-reply", Timestamp(body));
            }
            else if (path == "/crl/root.crl")
            {
                Reply(context, 200, "application/pkix-crl", Crl());
            }
            else if (path == "/ocsp")
            {
                Reply(context, 200, "application/ocsp-response", Ocsp(body));
            }
            else
            {
                Reply(context, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
            }
        }

        private static byte[] ReadBody(HttpListenerRequest request)
        {
            using (MemoryStream memory = new MemoryStream())
            {
                request.InputStream.CopyTo(memory);
                return memory.ToArray();
            }
        }

        private static void Reply(HttpListenerContext context, int status, string contentType, byte[] data)
        {
            context.Response.StatusCode = status;
            context.Response.ContentType = contentType;
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }

        /// <summary>
        /// A file of the folder, named by the last segment of a path or URL.
        /// </summary>
        private string FilePath(string nameOrUrl)
        {
            string name = nameOrUrl.Split('?')[0];
            name = name.Substring(name.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
            if (name.Length == 0 || name == "." || name == "..")
            {
                throw new ArgumentException("bad file name");
            }
            return Path.Combine(folder, name);
        }

        private void Soap(HttpListenerContext context, byte[] body)
        {
            XmlDocument request = new XmlDocument();
            request.LoadXml(Encoding.UTF8.GetString(body));
            XmlNamespaceManager names = new XmlNamespaceManager(request.NameTable);
            names.AddNamespace("s", "http://schemas.xmlsoap.org/soap/envelope/");
            names.AddNamespace("t", SoapNamespace);
            XmlElement operation = (XmlElement)request.SelectSingleNode("/s:Envelope/s:Body/*", names);
            string result;
            try
            {
                if (operation.LocalName == "Download")
                {
                    string file = FilePath(operation.SelectSingleNode("t:fileUrl", names).InnerText);
                    if (!File.Exists(file))
                    {
                        throw new FileNotFoundException("File not found: " + Path.GetFileName(file));
                    }
                    result = Convert.ToBase64String(File.ReadAllBytes(file));
                }
                else if (operation.LocalName == "Upload")
                {
                    File.WriteAllBytes(FilePath(operation.SelectSingleNode("t:fileName", names).InnerText),
                        Convert.FromBase64String(operation.SelectSingleNode("t:data", names).InnerText));
                    result = "true";
                }
                else
                {
                    throw new InvalidOperationException("Unknown operation " + operation.LocalName);
                }
            }
            catch (Exception ex)
            {
                string fault = "<soap:Fault><faultcode>soap:Server</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message) + "</faultstring></soap:Fault>";
                Reply(context, 500, "text/xml; charset=utf-8", Envelope(fault));
                return;
            }
            string response = string.Format("<{0}Response xmlns=\"{1}\"><{0}Result>{2}</{0}Result></{0}Response>", operation.LocalName, SoapNamespace, result);
            Reply(context, 200, "text/xml; charset=utf-8", Envelope(response));
        }

        private static byte[] Envelope(string content)
        {
            return Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"><soap:Body>" + content + "</soap:Body></soap:Envelope>");
        }

        /// <summary>
        /// Saves the first file part of a multipart/form-data body; returns its name, or null.
        /// </summary>
        private string SaveMultipart(string contentType, byte[] body)
        {
            int index = contentType == null ? -1 : contentType.IndexOf("boundary=", StringComparison.OrdinalIgnoreCase);
            if (index < 0)
            {
                return null;
            }
            byte[] boundary = Encoding.ASCII.GetBytes("--" + contentType.Substring(index + 9).Trim('"'));
            int start = IndexOf(body, boundary, 0);
            while (start >= 0)
            {
                int headerStart = start + boundary.Length + 2;
                int headerEnd = IndexOf(body, Encoding.ASCII.GetBytes("\r\n\r\n"), headerStart);
                int next = IndexOf(body, boundary, headerStart);
                if (headerEnd < 0 || next < 0)
                {
                    return null;
                }
                string headers = Encoding.UTF8.GetString(body, headerStart, headerEnd - headerStart);
                int nameIndex = headers.IndexOf("filename=\"", StringComparison.OrdinalIgnoreCase);
                if (nameIndex >= 0)
                {
                    string name = headers.Substring(nameIndex + 10);
                    name = name.Substring(0, name.IndexOf('"'));
                    int dataStart = headerEnd + 4;
                    byte[] data = new byte[next - 2 - dataStart];
                    Array.Copy(body, dataStart, data, 0, data.Length);
                    string file = FilePath(name);
                    File.WriteAllBytes(file, data);
                    return Path.GetFileName(file);
                }
                start = next;
            }
            return null;
        }

        private static int IndexOf(byte[] data, byte[] pattern, int from)
        {
            for (int i = from; i <= data.Length - pattern.Length; i++)
            {
                int j = 0;
                while (j < pattern.Length && data[i + j] == pattern[j])
                {
                    j++;
                }
                if (j == pattern.Length)
                {
                    return i;
                }
            }
            return -1;
        }

        private byte[] Timestamp(byte[] body)
        {
            TimeStampRequest request = new TimeStampRequest(body);
            TimeStampTokenGenerator generator = new TimeStampTokenGenerator(tsaKey, tsa, TspAlgorithms.Sha256, "1.3.6.1.4.1.99999.1");
            generator.SetCertificates(X509StoreFactory.Create("Certificate/Collection", new X509CollectionStoreParameters(new ArrayList { tsa })));
            TimeStampResponseGenerator responder = new TimeStampResponseGenerator(generator, TspAlgorithms.Allowed);
            lock (this)
            {
                serial++;
            }
            return responder.Generate(request, BigInteger.ValueOf(serial), DateTime.UtcNow).GetEncoded();
        }

        /// <summary>
        /// The CA's list of revoked certificates: serial (hex) and revocation time.
        /// </summary>
        private Dictionary<BigInteger, DateTime> Revoked()
        {
            Dictionary<BigInteger, DateTime> revoked = new Dictionary<BigInteger, DateTime>();
            foreach (string line in File.ReadAllLines(Path.Combine(caFolder, "revoked.txt")))
            {
                string[] parts = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 2 && !line.StartsWith("#"))
                {
                    revoked[new BigInteger(parts[0], 16)] = DateTime.Parse(parts[1], CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal);
                }
            }
            return revoked;
        }

        private byte[] Crl()
        {
            X509V2CrlGenerator generator = new X509V2CrlGenerator();
            generator.SetIssuerDN(root.SubjectDN);
            generator.SetThisUpdate(DateTime.UtcNow.AddMinutes(-5));
            generator.SetNextUpdate(DateTime.UtcNow.AddDays(1));
            foreach (KeyValuePair<BigInteger, DateTime> entry in Revoked())
            {
                // Every entry gets the reason keyCompromise, because revoked.txt holds only a
                // serial and a time. A CA's CRL records the reason each certificate was actually
                // revoked for.
                generator.AddCrlEntry(entry.Key, entry.Value, CrlReason.KeyCompromise);
            }
            // The CRL is generated and signed anew on every fetch, numbered from the clock. A CA,
            // by contrast, issues a CRL at intervals and serves that same one until the next.
            generator.AddExtension(X509Extensions.CrlNumber, false, new CrlNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks)));
            return generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", rootKey)).GetEncoded();
        }

        private byte[] Ocsp(byte[] body)
        {
            OcspReq request = new OcspReq(body);
            Dictionary<BigInteger, DateTime> revoked = Revoked();
            BasicOcspRespGenerator generator = new BasicOcspRespGenerator(new RespID(ocsp.SubjectDN));
            foreach (Req item in request.GetRequestList())
            {
                CertificateID id = item.GetCertID();
                CertificateStatus status = CertificateStatus.Good;
                DateTime when;
                if (!id.MatchesIssuer(root))
                {
                    status = new UnknownStatus();
                }
                else if (revoked.TryGetValue(id.SerialNumber, out when))
                {
                    // As in Crl, every revoked serial is reported with the reason keyCompromise,
                    // whatever the real cause was.
                    status = new RevokedStatus(when, CrlReason.KeyCompromise);
                }
                generator.AddResponse(id, status, DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow.AddDays(1), null);
            }
            X509Extension nonce = request.RequestExtensions == null ? null : request.RequestExtensions.GetExtension(OcspObjectIdentifiers.PkixOcspNonce);
            if (nonce != null)
            {
                generator.SetResponseExtensions(new X509Extensions(new Hashtable { { OcspObjectIdentifiers.PkixOcspNonce, nonce } }));
            }
            BasicOcspResp basic = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", ocspKey), new X509Certificate[] { ocsp }, DateTime.UtcNow);
            return new OCSPRespGenerator().Generate(OcspRespStatus.Successful, basic).GetEncoded();
        }
    }
}
