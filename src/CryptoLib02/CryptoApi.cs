/*
 * Exposes document and message signing and verification to COM clients, mostly by opening Windows
 * Forms dialogs and windows from PdfSigning. The outcome of each call is kept in private fields,
 * and the client reads it back through the Get methods after the call returns. Sign and
 * SignOfficeDocument return 0 on success and 14 on cancel, and Sign also returns 18 on failure.
 * Each of them resets the error text and upload JSON first. Verify and VerifyOfficeDocument open
 * modeless windows and return at once, so they give no result.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using PdfSigning;


namespace CryptoLib02
{
    /// <summary>
    /// With ClassInterfaceType.None, COM clients reach this class only through ICryptoApi. The
    /// fixed Guid is the CLSID whose registry key Register edits.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), Guid("C073A26C-6B61-4D1B-8FF4-936A1F759074")]
    public class CryptoApi : ICryptoApi
    {
        /// <summary>
        /// Holds the signature from the last SignMsg call, and GetMsgSignature returns it; it stays
        /// null until SignMsg runs.
        /// </summary>
        private string _signature;

        /// <summary>
        /// Holds the file name passed to the most recent verify call, and GetFileName returns it.
        /// </summary>
        private string _inFileName;

        /// <summary>
        /// The verify methods only ever clear this to an empty string.
        /// </summary>
        private string _outFileName;

        /// <summary>
        /// Is empty after success, or holds "User cancel", "Error" or the signer's message.
        /// </summary>
        private string _errorDescription;

        /// <summary>
        /// Holds UploadResponse after a form-based sign, or PlacementData when Sign is called with
        /// a nonzero sigType.
        /// </summary>
        private string _uploadResultJson;

        public CryptoApi()
        {
        }

        /// <summary>
        /// Runs when the assembly is registered for COM. Each nested try/finally disposes the key
        /// opened just above it, so the keys close in the reverse order they were opened.
        /// </summary>
        [ComRegisterFunction]
        private static void Register(Type registerType)
        {
            if (registerType != null)
            {
                RegistryKey clsidKey = Registry.ClassesRoot.OpenSubKey("CLSID");
                try
                {
                    // The "B" format gives the braced GUID form that CLSID subkey names use, and
                    // this key is opened writable.
                    RegistryKey classKey = clsidKey.OpenSubKey(registerType.GUID.ToString("B"), true);
                    try
                    {
                        RegistryKey subKey = classKey.OpenSubKey("Implemented Categories", true);
                        try
                        {
                            subKey.SetValue("20051123-103349", "VB3325700.3.0.0-0.6.0", RegistryValueKind.String);
                        }
                        finally
                        {
                            if (subKey != null)
                            {
                                subKey.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (classKey != null)
                        {
                            classKey.Dispose();
                        }
                    }
                }
                finally
                {
                    if (clsidKey != null)
                    {
                        clsidKey.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Uses Show rather than ShowDialog, so the settings form stays open after this method
        /// returns.
        /// </summary>
        public void ShowSetting(long handle = 0L)
        {
            SignatureForm2 settingsForm = new SignatureForm2();
            settingsForm.Show();
        }

        /// <summary>
        /// Builds a free path beside the input, named as dir\name (n)ext starting from n = 1. For
        /// C:\d\a.pdf, if ".pdf.p7m" is in SupportedExtensions the result is C:\d\a (1).pdf;
        /// otherwise it is C:\d\a (1).p7. The lookup lowercases the extension before adding ".p7m".
        /// </summary>
        private string GetOutPath(string inPath)
        {
            int number = 1;
            string directoryName = Path.GetDirectoryName(inPath);
            string extension = Path.GetExtension(inPath);
            string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(inPath);
            if (!ErrorLogger.SupportedExtensions.Contains(string.Concat(extension.ToLower(), ".p7m")))
            {
                extension = ".p7";
            }
            string outPath = string.Format("{0}\\{1} ({2}){3}", new object[] { directoryName, fileNameWithoutExtension, number.ToString(), extension });
            // Raises n until no file with that name exists, so if "a (1)" and "a (2)" are taken, n
            // ends at 3.
            while (File.Exists(outPath))
            {
                number++;
                outPath = string.Format("{0}\\{1} ({2}){3}", new object[] { directoryName, fileNameWithoutExtension, number.ToString(), extension });
            }
            return outPath;
        }

        /// <summary>
        /// Nonzero remoteSign becomes true for the form. With sigType 0 the SignatureForm dialog is
        /// used, and any other value uses PdfDownloadForm.
        /// </summary>
        public int Sign([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string extParam, int sigType = 0, int remoteSign = 0)
        {
            _uploadResultJson = "";
            _errorDescription = "";
            if (sigType == 0)
            {
                // This branch has no catch, so an exception here goes back to the COM caller
                // instead of becoming code 18.
                using (SignatureForm signatureForm = new SignatureForm(sessionID, fileName, extParam, remoteSign != 0))
                {
                    if (signatureForm.ShowDialog() != DialogResult.OK)
                    {
                        this._errorDescription = "User cancel";
                        return 14;
                    }
                    _uploadResultJson = signatureForm.UploadResponse;
                    _errorDescription = "";
                    return 0;
                }
            }

            // An exception from the dialog becomes code 18 with "Error", and the finally block
            // disposes the form on every path.
            PdfDownloadForm downloadForm = new PdfDownloadForm(sessionID, fileName, extParam, remoteSign != 0);
            try
            {
                if (downloadForm.ShowDialog() != DialogResult.OK)
                {
                    _errorDescription = "User cancel";
                    return 14;
                }

                _uploadResultJson = downloadForm.PlacementData;
                _errorDescription = "";
                return 0;
            }
            catch (Exception)
            {
                _errorDescription = "Error";
                return 18;
            }
            finally
            {
                downloadForm.Dispose();
            }
        }

        /// <summary>
        /// Stores the file name and opens the viewer modeless, then returns while the user is still
        /// viewing.
        /// </summary>
        public void Verify([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string prms, int remote = 0)
        {
            _errorDescription = "";
            _outFileName = "";
            _inFileName = fileName;
            new PdfViewerForm(sessionID, fileName, prms, remote != 0).Show();
        }

        /// <summary>
        /// Runs without a dialog and returns PdfSigner's result code unchanged. The signer's error
        /// message and signature are copied whatever that code is.
        /// </summary>
        public int SignMsg([MarshalAs(UnmanagedType.BStr)] string base64Content)
        {
            _errorDescription = "";
            PdfSigner signer = new PdfSigner();
            int result = signer.Sign(base64Content);
            _errorDescription = signer.ErrorMessage;
            _signature = signer.Signature;
            return result;
        }

        /// <summary>
        /// Any exception from creating or showing the verifier is shown in a message box and is not
        /// passed back. This method leaves _errorDescription unchanged.
        /// </summary>
        public void VerifyMsg([MarshalAs(UnmanagedType.BStr)] string base64Content, [MarshalAs(UnmanagedType.BStr)] string base64Signature)
        {
            try
            {
                (new VerifierForm(base64Content, base64Signature)).Show();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.Message);
            }
        }

        /// <summary>
        /// Any result other than OK counts as a cancel and returns 14. The form is disposed before
        /// the cancel fields are set.
        /// </summary>
        public int SignOfficeDocument([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string extParam, int remoteSign = 0)
        {
            _uploadResultJson = "";
            _errorDescription = "";
            using (SignFileForm signFileForm = new SignFileForm(sessionID, fileName, extParam, remoteSign != 0))
            {
                if (signFileForm.ShowDialog() == DialogResult.OK)
                {
                    _uploadResultJson = signFileForm.UploadResponse;
                    _errorDescription = "";
                    return 0;
                }
            }
            _errorDescription = "User cancel";
            return 14;
        }

        /// <summary>
        /// Works like Verify but opens SignatureCheckForm.
        /// </summary>
        public void VerifyOfficeDocument([MarshalAs(UnmanagedType.BStr)] string sessionID, [MarshalAs(UnmanagedType.BStr)] string fileName, [MarshalAs(UnmanagedType.BStr)] string prms, int remote = 0)
        {
            _errorDescription = "";
            _outFileName = "";
            _inFileName = fileName;
            new SignatureCheckForm(sessionID, fileName, prms, remote != 0).Show();
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetMsgSignature()
        {
            return _signature;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetFileName()
        {
            return _inFileName;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetSignedFileName()
        {
            return _outFileName;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetErrorDescription()
        {
            return _errorDescription;
        }

        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetUploadResultJson()
        {
            return _uploadResultJson;
        }

        /// <summary>
        /// Hands WinForms a window handle: the stored one, or the current foreground window when
        /// the stored handle is zero. CurrentWindow lazily makes one shared instance with a zero
        /// handle.
        /// </summary>
        private class ForegroundWindow : IWin32Window
        {
            private IntPtr _handle;

            private static ForegroundWindow currentWindow;

            public static ForegroundWindow CurrentWindow
            {
                get
                {
                    if (currentWindow == null)
                    {
                        currentWindow = new ForegroundWindow();
                    }
                    return currentWindow;
                }
            }

            public IntPtr Handle
            {
                get
                {
                    if (this._handle != IntPtr.Zero)
                    {
                        return this._handle;
                    }
                    // The foreground window is looked up on every read, so two reads can give
                    // different handles.
                    return GetForegroundWindow();
                }
            }

            public ForegroundWindow(IntPtr handle)
            {
                this._handle = handle;
            }

            public ForegroundWindow()
            {
                this._handle = IntPtr.Zero;
            }

            [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")]
            private static extern IntPtr GetForegroundWindow();
        }
    }
}
