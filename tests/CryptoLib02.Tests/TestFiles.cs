/*
 * Locates the repository root, loads the test signers from stubs/ca, makes fresh temporary folders
 * and writes small uncompressed PDFs by hand. Pdf builds each object as text and records its
 * offset, then writes the cross-reference table and trailer from those offsets.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace CryptoLib02.Tests
{
    /// <summary>
    /// Paths of the repository's test CA and small PDFs made for each test.
    /// </summary>
    internal static class TestFiles
    {
        public static readonly string Root = FindRoot();

        private static string FindRoot()
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the output folder until Security.slnx is found. At the drive root
            // GetDirectoryName returns null, Path.Combine throws, and the type's initialization
            // fails.
            while (!File.Exists(Path.Combine(directory, "Security.slnx")))
            {
                directory = Path.GetDirectoryName(directory);
            }
            return directory;
        }

        public static string Ca(string name)
        {
            return Path.Combine(Root, "stubs", "ca", name);
        }

        public static X509Certificate2 Signer(string name)
        {
            return new X509Certificate2(Ca(name + ".pfx"), "1234", X509KeyStorageFlags.Exportable);
        }

        public static string NewFolder()
        {
            // A GUID in "N" form (32 hex digits) keeps the folders of different tests apart.
            string folder = Path.Combine(Path.GetTempPath(), "cryptolib02-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// A PDF with one page of A4 per text, each page turned by rotate degrees.
        /// </summary>
        public static string Pdf(string folder, string name, int rotate, params string[] pages)
        {
            StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
            int count = pages.Length;
            // objects[k] holds object k+1: the catalog, the page tree, then a page and its content
            // stream for each text, then the shared font. For two texts the array has 7 entries:
            // pages are objects 3 and 5, contents 4 and 6, and the font is 7.
            string[] objects = new string[2 * count + 3];
            StringBuilder kids = new StringBuilder();
            for (int i = 0; i < count; i++)
            {
                kids.AppendFormat("{0} 0 R ", 3 + 2 * i);
                string content = "BT /F1 24 Tf 72 720 Td (" + pages[i] + ") Tj ET";
                // A MediaBox of 595×842 points is A4.
                objects[2 + 2 * i] = string.Format("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595 842] /Rotate {0} /Resources << /Font << /F1 {1} 0 R >> >> /Contents {2} 0 R >>", rotate, 2 * count + 3, 4 + 2 * i);
                // /Length uses the char count, which equals the byte count because the file is
                // written as ASCII.
                objects[3 + 2 * i] = string.Format("<< /Length {0} >>\nstream\n{1}\nendstream", content.Length, content);
            }
            objects[0] = "<< /Type /Catalog /Pages 2 0 R >>";
            objects[1] = string.Format("<< /Type /Pages /Kids [{0}] /Count {1} >>", kids.ToString().Trim(), count);
            objects[2 * count + 2] = "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>";
            int[] offsets = new int[objects.Length];
            for (int i = 0; i < objects.Length; i++)
            {
                // These char positions are also byte offsets, because the output is ASCII.
                offsets[i] = pdf.Length;
                pdf.AppendFormat("{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            // The xref starts with object 0, the free-list head with generation 65535, so it lists
            // one more entry than there are objects.
            pdf.AppendFormat("xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
            {
                // Each entry is a 10-digit offset, generation 00000 and "n", ending in a space and
                // newline so that every entry is 20 bytes.
                pdf.AppendFormat("{0:D10} 00000 n \n", offset);
            }
            pdf.AppendFormat("trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            string path = Path.Combine(folder, name);
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
