using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PdfSigning;

namespace vSign
{
    /// <summary>
    /// vSign tệp1 [tệp2 ...]: ký các tập tin; vSign /verify tệp.pdf: kiểm tra chữ ký của tập tin PDF.
    /// </summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            if (args.Length == 2 && args[0].Equals("/verify", StringComparison.OrdinalIgnoreCase))
            {
                Application.Run(new CertificateForm(args[1]));
                return;
            }
            Application.Run(new SignDialog(new List<string>(args)));
        }
    }
}
