/*
 * Opens an OPC package read-only, follows the signature relationships from the part at
 * DocumentSigner.OriginUri, and checks each XML signature part it finds. The package's current
 * part digests are computed once per CheckSign call and shared by every signature's manifest
 * check, so a part changed after signing shows up as a mismatch. Each checked signature becomes a
 * SignatureInfo in SignedInfoes, and CheckSign folds their statuses into one result.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Packaging;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace PdfSigning
{
    /// <summary>
    /// Một chữ ký số trong tài liệu Office
    /// </summary>
    internal class SignatureInfo
    {
        public Signature Signature { get; set; }

        public CertificateInfo Certificate { get; set; }

        /// <summary>
        /// Stays InvalidCertificate when the signature's KeyInfo carries no X.509 certificate.
        /// </summary>
        public VerifyResult SignatureStatus { get; set; }

        /// <summary>
        /// Left at DateTime's default when the signature has no SignatureTime value or the value
        /// does not parse; otherwise it is the parsed UTC time converted to local time.
        /// </summary>
        public DateTime SignDate { get; set; }
    }

    /// <summary>
    /// Đọc và kiểm tra các chữ ký số mà DocumentSigner đặt vào tài liệu Office.
    /// </summary>
    internal class SignatureReader
    {
        private readonly string path;

        /// <summary>
        /// Refilled by each CheckSign call; stays empty when the origin part is missing.
        /// </summary>
        private readonly List<SignatureInfo> signedInfoes = new List<SignatureInfo>();

        public SignatureReader(string path)
        {
            this.path = path;
        }

        public List<SignatureInfo> SignedInfoes
        {
            get { return signedInfoes; }
        }

        /// <summary>
        /// NotSigned without a signature; otherwise Success when every signature verifies and its
        /// manifest matches every part of the package as it is now, else the first failure.
        /// </summary>
        public VerifyResult CheckSign()
        {
            // Cleared first so a repeated call does not keep the results of an earlier run.
            signedInfoes.Clear();
            VerifyResult result = VerifyResult.NotSigned;
            using (Package package = Package.Open(path, FileMode.Open, FileAccess.Read))
            {
                Uri originUri = new Uri(DocumentSigner.OriginUri, UriKind.Relative);
                if (!package.PartExists(originUri))
                {
                    return result;
                }
                // Computed before the loop from the package as opened, and passed to every Read
                // call.
                SortedDictionary<string, byte[]> digests = DocumentSigner.ComputeDigests(package);
                foreach (PackageRelationship relationship in package.GetPart(originUri).GetRelationshipsByType(DocumentSigner.SignatureRelationship))
                {
                    // Relationship targets are relative to their source part, so they are resolved
                    // against it; a target that names no existing part is skipped and adds no
                    // record.
                    Uri signatureUri = PackUriHelper.ResolvePartUri(relationship.SourceUri, relationship.TargetUri);
                    if (!package.PartExists(signatureUri))
                    {
                        continue;
                    }
                    SignatureInfo info = Read(package.GetPart(signatureUri), digests);
                    signedInfoes.Add(info);
                    // Only NotSigned and Success are overwritten, so the first failing status
                    // sticks: statuses Success, InvalidSignature, Success give InvalidSignature.
                    // If relationships exist but none resolve to a part, the result stays
                    // NotSigned.
                    if (result == VerifyResult.NotSigned || result == VerifyResult.Success)
                    {
                        result = info.SignatureStatus;
                    }
                }
            }
            return result;
        }

        private static SignatureInfo Read(PackagePart part, SortedDictionary<string, byte[]> digests)
        {
            XmlDocument document = new XmlDocument();
            // Whitespace is part of the signed XML, so dropping it would change the canonical
            // bytes and make a valid signature fail.
            document.PreserveWhitespace = true;
            using (Stream stream = part.GetStream(FileMode.Open, FileAccess.Read))
            {
                document.Load(stream);
            }
            SignedXml signedXml = new SignedXml(document);
            signedXml.LoadXml(document.DocumentElement);
            SignatureInfo info = new SignatureInfo();
            info.Signature = signedXml.Signature;
            // This is the default for a signature without a usable certificate; only the loop
            // below can replace it.
            info.SignatureStatus = VerifyResult.InvalidCertificate;
            foreach (KeyInfoClause clause in signedXml.KeyInfo)
            {
                KeyInfoX509Data data = clause as KeyInfoX509Data;
                if (data != null && data.Certificates != null && data.Certificates.Count > 0)
                {
                    // Only the first certificate of the first X.509 KeyInfo clause is used, and
                    // the loop stops there.
                    X509Certificate2 certificate = new X509Certificate2((X509Certificate)data.Certificates[0]);
                    info.Certificate = new CertificateInfo(certificate);
                    // With true as the second argument, only the signature value is checked
                    // against the certificate's key, not the certificate's validity. The && keeps
                    // ManifestMatches from running when that check already fails; either failure
                    // gives InvalidSignature.
                    info.SignatureStatus = signedXml.CheckSignature(certificate, true) && ManifestMatches(document, digests)
                        ? VerifyResult.Success : VerifyResult.InvalidSignature;
                    break;
                }
            }
            XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("mdssi", DocumentSigner.OpcNamespace);
            XmlNode time = document.SelectSingleNode("//mdssi:SignatureTime/mdssi:Value", names);
            DateTime signDate;
            // A time that carries no zone is read as UTC.
            if (time != null && DateTime.TryParse(time.InnerText, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out signDate))
            {
                info.SignDate = signDate.ToLocalTime();
            }
            return info;
        }

        /// <summary>
        /// True when the signed manifest names exactly the package's parts with their digests.
        /// </summary>
        private static bool ManifestMatches(XmlDocument document, SortedDictionary<string, byte[]> digests)
        {
            XmlNamespaceManager names = new XmlNamespaceManager(document.NameTable);
            names.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            // Only references inside the ds:Object whose Id is DocumentSigner.PackageObjectId
            // count; references in SignedInfo play no part in this check.
            XmlNodeList references = document.SelectNodes("//ds:Object[@Id='" + DocumentSigner.PackageObjectId + "']/ds:Manifest/ds:Reference", names);
            // A differing count means a part was added or removed since signing: for example, 5
            // references against 6 current parts fails here.
            if (references.Count != digests.Count)
            {
                return false;
            }
            foreach (XmlElement reference in references)
            {
                byte[] digest;
                XmlNode value = reference.SelectSingleNode("ds:DigestValue", names);
                // Each reference's URI must be a key of the digests, and its DigestValue text must
                // equal the base64 of that digest; a missing DigestValue also fails.
                if (value == null || !digests.TryGetValue(reference.GetAttribute("URI"), out digest)
                    || value.InnerText != Convert.ToBase64String(digest))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
