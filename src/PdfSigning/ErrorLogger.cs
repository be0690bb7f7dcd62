using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace PdfSigning
{
    /// <summary>
    /// Writes errors to a log file under AppSettings.CacheFolder and holds the helpers the
    /// signers share.
    /// </summary>
    internal static class ErrorLogger
    {
        public const string Caption = "VELTARA";

        /// <summary>
        /// Output extensions the signers know, in the "&lt;ext&gt;&lt;suffix&gt;" form their callers
        /// look up.
        /// </summary>
        public static readonly List<string> SupportedExtensions = new List<string>
        {
            ".pdf.p7m", ".docx.p7m", ".xlsx.p7m", ".pptx.p7m", ".htm.html", ".html.html"
        };

        private static readonly object lockObj = new object();

        public static void Log(Exception exception)
        {
            if (exception == null)
            {
                return;
            }
            try
            {
                lock (lockObj)
                {
                    Directory.CreateDirectory(AppSettings.CacheFolder);
                    File.AppendAllText(Path.Combine(AppSettings.CacheFolder, "error.log"),
                        string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, exception, Environment.NewLine));
                }
            }
            catch
            {
            }
        }

        public static byte[] ComputeSha256(byte[] data)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return sha.ComputeHash(data);
            }
        }
    }
}
