/*
 * Signs an Office Open XML package in place with an XML digital signature laid out as OPC expects.
 * Sign opens the file twice: first to add the signature origin part and its package relationship
 * if they are missing, then to build an Object holding a Manifest of per-part SHA-256 digests from
 * ComputeDigests and a signing-time property. It signs a reference to that Object with the
 * certificate's private key and writes the Signature element into a new signature part related
 * from the origin. ComputeDigests leaves the digital-signature parts out of the manifest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace PdfSigning
{
    /// <summary>
    /// Ký số tài liệu Office (Open XML) theo cấu trúc chữ ký số của OPC: một phần origin và quan
    /// hệ tới nó, một phần chữ ký chứa XML-DSig với đối tượng gói (manifest mọi phần, thời điểm
    /// ký) và chứng thư số. Viết bằng Package và SignedXml nên chạy được cả trên Mono.
    /// </summary>
    internal class DocumentSigner
    {
        /// <summary>
        /// Constants shared by Sign and ComputeDigests; the content types are also what
        /// ComputeDigests uses to skip signature parts.
        /// </summary>
        internal const string OriginUri = "/package/services/digital-signature/origin.psdor";
        internal const string OriginContentType = "application/vnd.openxmlformats-package.digital-signature-origin";
        internal const string OriginRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/origin";
        internal const string SignatureContentType = "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml";
        internal const string SignatureRelationship = "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/signature";
        internal const string OpcNamespace = "http://schemas.openxmlformats.org/package/2006/digital-signature";
        internal const string PackageObjectId = "idPackageObject";
        /// <summary>
        /// Literal text written into the Format element; the Value itself is formatted with the
        /// "yyyy-MM-ddTHH:mm:ssZ" pattern in Sign.
        /// </summary>
        internal const string TimeFormat = "YYYY-MM-DDThh:mm:ssTZD";

        private readonly string path;

        /// <summary>
        /// Must carry a private key, since Sign sets SignedXml.SigningKey from PrivateKey.
        /// </summary>
        private readonly X509Certificate2 certificate;

        public DocumentSigner(string path, X509Certificate2 certificate)
        {
            this.path = path;
            this.certificate = certificate;
        }

        /// <summary>
        /// Ký tài liệu tại chỗ; các chữ ký có sẵn được giữ nguyên.
        /// </summary>
        public void Sign()
        {
            // Disposing this first package saves the new origin part and relationship to the file
            // before the package is opened again for signing.
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite))
            {
                // The origin is created only once per package; later signatures reuse it, and new
                // signature parts hang off it as extra relationships.
                if (!package.PartExists(new Uri(OriginUri, UriKind.Relative)))
                {
                    package.CreatePart(new Uri(OriginUri, UriKind.Relative), OriginContentType);
                    package.CreateRelationship(new Uri(OriginUri, UriKind.Relative), TargetMode.Internal, OriginRelationship);
                }
            }
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.ReadWrite))
            {
                XmlDocument document = new XmlDocument();
                document.PreserveWhitespace = true;
                // Fixed Id; the SignatureProperty Target "#idPackageSignature" built below only
                // points at the signature because Signature.Id is set to this same value.
                string signatureId = "idPackageSignature";
                // UTC, so the trailing "Z" written into the time value is correct.
                DateTime signingTime = DateTime.UtcNow;

                XmlElement packageObject = document.CreateElement("Object", SignedXml.XmlDsigNamespaceUrl);
                packageObject.SetAttribute("Id", PackageObjectId);
                XmlElement manifest = document.CreateElement("Manifest", SignedXml.XmlDsigNamespaceUrl);
                // The digests come back ordered by ordinal key, so the same set of parts always
                // yields the same manifest order.
                foreach (KeyValuePair<string, byte[]> digest in ComputeDigests(package))
                {
                    XmlElement reference = document.CreateElement("Reference", SignedXml.XmlDsigNamespaceUrl);
                    // The key is "partUri?ContentType=type", for example
                    // "/word/document.xml?ContentType=" followed by the part's content type.
                    reference.SetAttribute("URI", digest.Key);
                    XmlElement method = document.CreateElement("DigestMethod", SignedXml.XmlDsigNamespaceUrl);
                    method.SetAttribute("Algorithm", SignedXml.XmlDsigSHA256Url);
                    reference.AppendChild(method);
                    XmlElement value = document.CreateElement("DigestValue", SignedXml.XmlDsigNamespaceUrl);
                    value.InnerText = Convert.ToBase64String(digest.Value);
                    reference.AppendChild(value);
                    manifest.AppendChild(reference);
                }
                packageObject.AppendChild(manifest);

                XmlElement properties = document.CreateElement("SignatureProperties", SignedXml.XmlDsigNamespaceUrl);
                XmlElement property = document.CreateElement("SignatureProperty", SignedXml.XmlDsigNamespaceUrl);
                property.SetAttribute("Id", "idSignatureTime");
                property.SetAttribute("Target", "#" + signatureId);
                // These mdssi elements live in the OPC digital-signature namespace, not the
                // XML-DSig one.
                XmlElement time = document.CreateElement("mdssi", "SignatureTime", OpcNamespace);
                XmlElement format = document.CreateElement("mdssi", "Format", OpcNamespace);
                format.InnerText = TimeFormat;
                XmlElement timeValue = document.CreateElement("mdssi", "Value", OpcNamespace);
                timeValue.InnerText = signingTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
                time.AppendChild(format);
                time.AppendChild(timeValue);
                property.AppendChild(time);
                properties.AppendChild(property);
                packageObject.AppendChild(properties);

                SignedXml signedXml = new SignedXml(document);
                signedXml.SigningKey = certificate.PrivateKey;
                signedXml.Signature.Id = signatureId;
                DataObject dataObject = new DataObject();
                // The Id set on packageObject becomes the Object's Id, which is what the
                // "#idPackageObject" reference below resolves to.
                dataObject.LoadXml(packageObject);
                signedXml.AddObject(dataObject);
                Reference objectReference = new Reference("#" + PackageObjectId);
                // The reference is marked as pointing at an Object, and its content is
                // canonicalized before being digested.
                objectReference.Type = "http://www.w3.org/2000/09/xmldsig#Object";
                objectReference.AddTransform(new XmlDsigC14NTransform());
                signedXml.AddReference(objectReference);
                KeyInfo keyInfo = new KeyInfo();
                // Embeds the signer's certificate so a verifier can get the public key from the
                // signature itself.
                keyInfo.AddClause(new KeyInfoX509Data(certificate));
                signedXml.KeyInfo = keyInfo;
                // Every object, reference and key setting must be in place before this call; the
                // digest and signature are fixed here.
                signedXml.ComputeSignature();

                // Each signature gets a fresh GUID-named part, so earlier signature parts are
                // never overwritten; the part is then linked from the origin part by a signature
                // relationship.
                Uri signatureUri = new Uri("/package/services/digital-signature/xml-signature/" + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
                PackagePart signaturePart = package.CreatePart(signatureUri, SignatureContentType);
                XmlDocument signatureDocument = new XmlDocument();
                signatureDocument.PreserveWhitespace = true;
                // The Signature element is imported into an empty document so the part holds it as
                // the root element.
                signatureDocument.AppendChild(signatureDocument.ImportNode(signedXml.GetXml(), true));
                using (Stream stream = signaturePart.GetStream(FileMode.Create, FileAccess.Write))
                {
                    signatureDocument.Save(stream);
                }
                package.GetPart(new Uri(OriginUri, UriKind.Relative)).CreateRelationship(signatureUri, TargetMode.Internal, SignatureRelationship);
            }
        }

        /// <summary>
        /// The SHA-256 of every part of the package but the signature parts, keyed by
        /// "partUri?ContentType=...".
        /// </summary>
        internal static SortedDictionary<string, byte[]> ComputeDigests(Package package)
        {
            // Ordinal ordering keeps the key order independent of the current culture.
            SortedDictionary<string, byte[]> digests = new SortedDictionary<string, byte[]>(StringComparer.Ordinal);
            foreach (PackagePart part in package.GetParts())
            {
                string uri = part.Uri.OriginalString;
                // Parts of the origin or signature content type, and anything under the
                // digital-signature folder, are skipped, so the parts each new signature adds are
                // not in the manifest.
                if (part.ContentType == OriginContentType || part.ContentType == SignatureContentType
                    || uri.StartsWith("/package/services/digital-signature/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Hashes the raw bytes of the part's stream, with no XML canonicalization.
                using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
                using (SHA256 sha = SHA256.Create())
                {
                    // A later part with the same URI and content type would overwrite the earlier
                    // entry rather than add a second one.
                    digests[uri + "?ContentType=" + part.ContentType] = sha.ComputeHash(stream);
                }
            }
            return digests;
        }
    }
}
