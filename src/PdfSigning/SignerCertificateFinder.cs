/*
 * Verifies every signature field of one PDF file and turns each outcome into a FileRecord.
 * doVerifySignatures reads the field names with PdfReader, then runs one SignatureVerifier per
 * name and waits for it to finish, so signatures are checked one after another. Stage results
 * reported through ProgressChanged are sorted into an Options-keyed dictionary of messages. Every
 * key used, plus Temporary for failures and Read for partial coverage, is ORed into statusCode,
 * which each run resets. The public fields are handed to each verifier as it is created, so they
 * must be set before the run.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using iTextSharp.text.pdf;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.X509.Store;

namespace PdfSigning
{
    /// <summary>
    /// Kiểm tra mọi chữ ký trong một tập tin PDF bằng SignatureVerifier và đưa kết quả về dạng
    /// FileRecord mà CertificateForm hiển thị.
    /// </summary>
    internal class SignerCertificateFinder
    {
        /// <summary>
        /// The Validate stage's messages, by the string id SignatureVerifier reports them with,
        /// and the flag under which CertificateForm shows each one.
        /// </summary>
        private static readonly Dictionary<int, Options> CertificateFlags = new Dictionary<int, Options>
        {
            { 13434, Options.Delete },
            { 13686, Options.Delete },
            { 13487, Options.Create },
            { 13550, Options.Execute },
            { 13745, Options.Hidden },
            { 14092, Options.Compress },
            { 39521, Options.Append },
            { 39592, Options.Append },
            { 39661, Options.Append },
            { 14021, Options.Append }
        };

        /// <summary>
        /// Passed to every SignatureVerifier and, on a read failure, used as the record's file
        /// name.
        /// </summary>
        private readonly string filePath;

        /// <summary>
        /// Extra CRL locations (SignatureVerifier.ExtraPaths).
        /// </summary>
        public string[] extraCrlPaths;

        /// <summary>
        /// Whether revocation is checked (SignatureVerifier.CheckRevocation).
        /// </summary>
        public bool checkRevocation;

        /// <summary>
        /// The proxy for CRL downloads (SignatureVerifier.Proxy).
        /// </summary>
        public WebProxy proxy;

        /// <summary>
        /// Every flag found in the records, with Read for a signature that does not cover the
        /// whole document.
        /// </summary>
        public Options statusCode;

        public SignerCertificateFinder(string filePath)
        {
            this.filePath = filePath;
        }

        /// <summary>
        /// The certificate in the store that matches the signer's id, or null.
        /// </summary>
        public static Org.BouncyCastle.X509.X509Certificate GetCertificate(SignerInformation signer, IX509Store store)
        {
            // Returns the first match the store yields, or null when it yields none.
            foreach (object certificate in store.GetMatches(signer.SignerID))
            {
                return (Org.BouncyCastle.X509.X509Certificate)certificate;
            }
            return null;
        }

        /// <summary>
        /// One record per signature, in the order the document lists them.
        /// </summary>
        public List<FileRecord> doVerifySignatures()
        {
            // Reset so flags from an earlier run do not carry over.
            statusCode = Options.None;
            List<FileRecord> records = new List<FileRecord>();
            List<string> names;
            try
            {
                // The reader is used only for the field names and is closed before any
                // verification starts.
                PdfReader reader = new PdfReader(filePath);
                names = reader.AcroFields.GetSignatureNames();
                reader.Close();
            }
            catch (Exception ex)
            {
                // Any failure while opening or reading the file yields a single record named after
                // the file path, with the exception message under Temporary.
                records.Add(MessageRecord(filePath, ex.Message));
                return records;
            }
            foreach (string name in names)
            {
                records.Add(Verify(name));
            }
            return records;
        }

        private FileRecord MessageRecord(string name, string message)
        {
            // Builds a record holding only a message under Temporary, and as a side effect marks
            // Temporary in statusCode.
            FileRecord record = new FileRecord();
            record.FileName = name;
            record.Properties = new Dictionary<Options, string>();
            record.Properties[Options.Temporary] = message;
            statusCode |= Options.Temporary;
            return record;
        }

        private FileRecord Verify(string name)
        {
            Dictionary<Options, string> properties = new Dictionary<Options, string>();
            SignatureVerifier verifier = new SignatureVerifier(filePath, name);
            verifier.CheckRevocation = checkRevocation;
            verifier.ExtraPaths = extraCrlPaths;
            verifier.Proxy = proxy;
            bool done = false;
            // Each stage result delivered with a progress report is filed into this signature's
            // dictionary; progress reports without a StageResultArgs are ignored.
            verifier.ProgressChanged += delegate (object sender, ProgressChangedEventArgs e)
            {
                StageResultArgs result = e.UserState as StageResultArgs;
                if (result != null)
                {
                    AddProperty(properties, result);
                }
            };
            // Set by Completed; the loop below waits on it.
            verifier.Completed += delegate { done = true; };
            verifier.Start();
            // Blocks this call until the verifier completes while window messages keep being
            // processed, so the form stays responsive; the 10 ms sleep keeps the wait from
            // spinning constantly.
            while (!done)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // An aborted verification keeps only its Temporary message, or an empty one, and drops
            // the verifier's details and all other properties.
            if ((verifier.Status & Options.Aborted) != 0)
            {
                return MessageRecord(name, properties.ContainsKey(Options.Temporary) ? properties[Options.Temporary] : "");
            }
            FileRecord record = verifier.Details;
            record.FileName = name;
            record.Properties = properties;
            // Partial coverage is recorded only in statusCode, as Read, and not in the record's
            // properties.
            if ((verifier.Status & Options.PartialCoverage) != 0)
            {
                statusCode |= Options.Read;
            }
            // Each property key is also a flag, so the summary gains every kind of message this
            // signature produced.
            foreach (Options flag in properties.Keys)
            {
                statusCode |= flag;
            }
            return record;
        }

        private static void AddProperty(Dictionary<Options, string> properties, StageResultArgs result)
        {
            // A null message is stored as an empty string.
            string message = result.Message ?? "";
            // Each result kind has one key, so a later result of the same kind overwrites the
            // earlier message; result kinds not listed here are not recorded.
            switch (result.Result)
            {
                case Options.Aborted:
                    properties[Options.Temporary] = message;
                    break;
                case Options.Tampered:
                    properties[Options.Encrypt] = message;
                    break;
                case Options.ChainFailed:
                case Options.Errored:
                    Options flag = Options.Append;
                    // The loop does not stop at a match, so if several ids gave the same string,
                    // the last one in enumeration order sets the flag.
                    foreach (KeyValuePair<int, Options> pair in CertificateFlags)
                    {
                        if (Localizer.GetString(pair.Key) == message)
                        {
                            flag = pair.Value;
                        }
                    }
                    properties[flag] = message;
                    break;
                case Options.TimestampFailed:
                case Options.SignerMismatch:
                    properties[Options.Replace] = message;
                    break;
                case Options.TimestampErrored:
                    properties[Options.Archive] = message;
                    break;
            }
        }
    }
}
