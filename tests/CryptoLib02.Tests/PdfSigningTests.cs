/*
 * Signs generated PDFs with PdfSigner2 and checks them with SignatureVerifier. Sign sets reason,
 * location, a blank 120×60 image and the rendering mode, then places the signature box. Verify
 * turns revocation checking off and blocks until the verifier's Completed event fires.
 * SignatureName reads one signature field name. The tests cover a single and a double signature,
 * one changed byte, and the exceptions for a missing or non-PDF input.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading;
using PdfSigning;
using Xunit;

namespace CryptoLib02.Tests
{
    public class PdfSigningTests
    {
        internal static string Sign(string input, string output, int rotation = 0, PdfSignatureMode mode = PdfSignatureMode.ImageAndText, string timestampUrl = null)
        {
            PdfSigner2 signer = new PdfSigner2(input, output, TestFiles.Signer("valid"));
            signer.Reason = "Kiểm thử";
            signer.Location = "Hà Nội";
            // A blank bitmap gives GRAPHIC_AND_DESCRIPTION an image to draw.
            signer.SignatureImage = new Bitmap(120, 60);
            // ImageAndText maps to image plus description; Text maps to description only.
            signer.SignatureRenderingMode = mode == PdfSignatureMode.ImageAndText
                ? iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION
                : iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
            signer.TimestampUrl = timestampUrl;
            signer.Sign(0, 10f, 10f, 140, 55, rotation);
            return output;
        }

        internal enum PdfSignatureMode
        {
            ImageAndText,
            Text
        }

        /// <summary>
        /// Runs SignatureVerifier as the viewer does and waits for its result.
        /// </summary>
        internal static Options Verify(string file, string name)
        {
            SignatureVerifier verifier = new SignatureVerifier(file, name);
            verifier.CheckRevocation = false;
            ManualResetEvent done = new ManualResetEvent(false);
            // The handler is attached before Start, so a completion that comes quickly still sets
            // the event.
            verifier.Completed += delegate { done.Set(); };
            verifier.Start();
            // The test fails if the verifier has not finished within 60 seconds.
            Assert.True(done.WaitOne(60000));
            return verifier.Status;
        }

        private static string SignatureName(string file, int index)
        {
            iTextSharp.text.pdf.PdfReader reader = new iTextSharp.text.pdf.PdfReader(file);
            // The reader is closed before returning so that the file is free for the next signing
            // or edit.
            string name = reader.AcroFields.GetSignatureNames()[index];
            reader.Close();
            return name;
        }

        [Fact]
        public void SignedPdfVerifiesAndASecondSignatureKeepsTheFirstValid()
        {
            string folder = TestFiles.NewFolder();
            string once = Sign(TestFiles.Pdf(folder, "a.pdf", 0, "One", "Two"), Path.Combine(folder, "once.pdf"));
            // With Indeterminate masked out, exactly NoTimestamp must remain: no TSA was used and
            // nothing else is flagged.
            Assert.Equal(Options.NoTimestamp, Verify(once, SignatureName(once, 0)) & ~Options.Indeterminate);

            string twice = Sign(once, Path.Combine(folder, "twice.pdf"), 1, PdfSignatureMode.Text);
            Options first = Verify(twice, SignatureName(twice, 0));
            Assert.Equal(0, (int)(first & (Options.Tampered | Options.Aborted)));
            // The first signature covers only the first revision, so the appended second signature
            // gives it PartialCoverage but not Tampered.
            Assert.True((first & Options.PartialCoverage) != 0);
            Assert.Equal(0, (int)(Verify(twice, SignatureName(twice, 1)) & (Options.Tampered | Options.PartialCoverage | Options.Aborted)));
        }

        [Fact]
        public void AChangedByteInsideTheSignedRangeIsTampered()
        {
            string folder = TestFiles.NewFolder();
            string signed = Sign(TestFiles.Pdf(folder, "a.pdf", 0, "Hello"), Path.Combine(folder, "signed.pdf"));
            byte[] data = File.ReadAllBytes(signed);
            // ASCIIEncoding maps each byte to one char, so the string index is also the byte
            // index. The content stream is uncompressed, so "(Hello)" appears as written.
            int index = new System.Text.ASCIIEncoding().GetString(data).IndexOf("(Hello)", StringComparison.Ordinal);
            // index + 1 is the H, which is turned into J inside the signed byte range.
            data[index + 1] = (byte)'J';
            File.WriteAllBytes(signed, data);
            Assert.True((Verify(signed, SignatureName(signed, 0)) & Options.Tampered) != 0);
        }

        [Fact]
        public void InputChecksRaiseTheirMessages()
        {
            string folder = TestFiles.NewFolder();
            PdfSigner2 missing = new PdfSigner2(Path.Combine(folder, "none.pdf"), Path.Combine(folder, "out.pdf"), TestFiles.Signer("valid"));
            Assert.Equal("Tập tin PDF cần ký không tồn tại", Assert.Throws<Exception>(() => missing.Sign()).Message);

            string text = Path.Combine(folder, "a.txt");
            File.WriteAllText(text, "not a pdf");
            PdfSigner2 notPdf = new PdfSigner2(text, Path.Combine(folder, "out.pdf"), TestFiles.Signer("valid"));
            Assert.Equal("Định dạng tập tin cần ký không phải PDF", Assert.Throws<Exception>(() => notPdf.Sign()).Message);
            // The non-PDF input is rejected before any output file is written.
            Assert.False(File.Exists(Path.Combine(folder, "out.pdf")));
        }
    }
}
