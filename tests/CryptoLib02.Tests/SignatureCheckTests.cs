/*
 * Checks SignerCertificateFinder's overall status and per-signature records, and the lines
 * CertificateForm shows, for signed, double-signed, tampered, timestamped and revoked PDFs. Check
 * and CheckLines each install InOrderContext, which runs every posted callback at once on the
 * calling thread. Both restore the previous context in a finally block. CheckLines reaches the
 * form's private LoadTreeCert method and tvPdf field through reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    [Collection("server")]
    public class SignatureCheckTests
    {
        /// <summary>
        /// xUnit passes in the shared fixture; it is not kept, because the tests only need the
        /// server running.
        /// </summary>
        public SignatureCheckTests(ServerFixture server)
        {
        }

        /// <summary>
        /// Delivers the verifier's events in the order they are raised, as CertificateForm's UI
        /// thread does; the default context hands each one to the thread pool.
        /// </summary>
        private class InOrderContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state)
            {
                // Running the callback inline keeps events in the order they are posted and on the
                // test's thread.
                callback(state);
            }
        }

        private static SignerCertificateFinder Check(string file, bool checkRevocation, out List<FileRecord> records)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(new InOrderContext());
            try
            {
                SignerCertificateFinder finder = new SignerCertificateFinder(file);
                finder.checkRevocation = checkRevocation;
                // Returns one FileRecord per signature; statusCode is read from the finder
                // afterwards.
                records = finder.doVerifySignatures();
                return finder;
            }
            finally
            {
                // The context is restored even if verification throws, so later code on this
                // thread gets its own context back.
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// The lines CertificateForm shows under the first signature's check node.
        /// </summary>
        private static List<string> CheckLines(string file)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            try
            {
                using (CertificateForm form = new CertificateForm(file))
                {
                    // The form's own context posts to the thread that made the first control, which
                    // may be another test's; the form's thread alone runs the events here.
                    SynchronizationContext.SetSynchronizationContext(new InOrderContext());
                    // The member names are resolved at run time, so renaming LoadTreeCert or tvPdf
                    // shows up only as a failure when this test runs.
                    typeof(CertificateForm).GetMethod("LoadTreeCert", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                    TreeView tree = (TreeView)typeof(CertificateForm).GetField("tvPdf", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                    List<string> lines = new List<string>();
                    // Takes the first root node, then its first child, then that child's lines.
                    foreach (TreeNode node in tree.Nodes[0].Nodes[0].Nodes)
                    {
                        lines.Add(node.Text);
                    }
                    return lines;
                }
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        [Fact]
        public void StatusAndPropertiesOfSignedFiles()
        {
            string folder = TestFiles.NewFolder();
            string once = PdfSigningTests.Sign(TestFiles.Pdf(folder, "a.pdf", 0, "Hello"), Path.Combine(folder, "once.pdf"));
            List<FileRecord> records;
            // Revocation checking is off here. One valid signature gives Options.None and no
            // properties.
            Assert.Equal(Options.None, Check(once, false, out records).statusCode);
            FileRecord record = Assert.Single(records);
            Assert.Empty(record.Properties);
            Assert.Equal(TestFiles.Signer("valid").RawData, record.SignerCertificate);
            Assert.Equal(new[] { "Chứng thư số hợp lệ", "Chứng thư số được tin cậy", "Chứng thư số còn hiệu lực" }, CheckLines(once));

            string twice = PdfSigningTests.Sign(once, Path.Combine(folder, "twice.pdf"));
            // A second signature makes the status Options.Read, and there is one record per
            // signature.
            Assert.Equal(Options.Read, Check(twice, false, out records).statusCode);
            Assert.Equal(2, records.Count);

            byte[] data = File.ReadAllBytes(once);
            int index = System.Text.Encoding.ASCII.GetString(data).IndexOf("(Hello)", System.StringComparison.Ordinal);
            // The edited file is the already signed once.pdf; twice.pdf was written earlier and is
            // not touched.
            data[index + 1] = (byte)'J';
            File.WriteAllBytes(once, data);
            // The tampered file gives Options.Encrypt, which is also recorded as a property of its
            // record.
            Assert.Equal(Options.Encrypt, Check(once, false, out records).statusCode);
            Assert.True(records[0].Properties.ContainsKey(Options.Encrypt));

            string stamped = PdfSigningTests.Sign(TestFiles.Pdf(folder, "c.pdf", 0, "Hi"), Path.Combine(folder, "stamped.pdf"), timestampUrl: "http://localhost:8765/tsa");
            // The timestamped file passes with revocation checking turned on.
            Assert.Equal(Options.None, Check(stamped, true, out records).statusCode);

            PdfSigner2 signer = new PdfSigner2(TestFiles.Pdf(folder, "b.pdf", 0, "Hi"), Path.Combine(folder, "revoked.pdf"), TestFiles.Signer("revoked"));
            signer.SignatureRenderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            signer.Sign(1, 10f, 10f, 140, 55, 0);
            Options status = Check(signer.DestinationPath, true, out records).statusCode;
            // Of these four flags, only Delete may be set for the revoked signer, and its property
            // holds the localized text.
            Assert.Equal(Options.Delete, status & (Options.Write | Options.Create | Options.Delete | Options.Append));
            Assert.Equal(Localizer.GetString(13434), records[0].Properties[Options.Delete]);
        }
    }
}
