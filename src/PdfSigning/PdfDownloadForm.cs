/*
 * Shows a PDF in a dialog and lets the user place a signature on it. A local file is opened
 * straight from its path; a remote one is first fetched on a background worker into a temporary
 * file. The worker fetches over HTTP or through a file web service, depending on app settings, and
 * reports progress. The completion handler then opens the file in the viewer or reports the
 * failure. When the viewer raises SignatureAdded, a modal SignatureForm gets the page coordinates,
 * and its upload response becomes PlacementData with dialog result OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Windows.Forms;
using AppService.Extensions;
using VELTARA.PdfViewer;
using VELTARA.Service;

namespace PdfSigning {
    internal class PdfDownloadForm : Form {
        /// <summary>
        /// Receives the downloaded bytes and serves as the local copy of a remote document; it
        /// stays null until StartDownload runs, so for local files DeleteTempFile finds nothing,
        /// since File.Exists returns false for null.
        /// </summary>
        private string tempFilePath;
        /// <summary>
        /// Raw cookie header used by both download paths and passed to SignatureForm; when null or
        /// empty, cookie parsing is skipped.
        /// </summary>
        private string cookieHeader;
        private long downloadedBytes;
        /// <summary>
        /// For remote files this is the address to download and the name handed to SignatureForm;
        /// for local files it is the path opened directly.
        /// </summary>
        private string fileUrl;
        /// <summary>
        /// Empty until a signature dialog returns OK, then holds its UploadResponse.
        /// </summary>
        private string placementData;
        /// <summary>
        /// A single worker is reused; StartDownload attaches its handlers and the completed handler
        /// detaches them, so a restarted run fires each handler once.
        /// </summary>
        private BackgroundWorker backgroundWorker = new BackgroundWorker();
        private bool isRemoteFile;
        private string defaultTitle = (StringTable.Get(16191));
        private string extraParameter = "";

        /// <summary>
        /// isRemoteFile decides whether Shown downloads first or opens fileUrl directly;
        /// extraParameter goes to the file web service and to SignatureForm.
        /// </summary>
        public PdfDownloadForm(string cookieHeader,
            string fileUrl, string extraParameter = "",
            bool isRemoteFile = false) {
            InitializeComponent();
            // Progress reports drive the status label and TopMost switching, and cancellation lets
            // a busy run be stopped before a new one starts.
            backgroundWorker.WorkerReportsProgress = true;
            backgroundWorker.WorkerSupportsCancellation = true;
            this.Tag = (StringTable.Get(16204));
            this.cookieHeader = cookieHeader;
            this.fileUrl = fileUrl;
            this.extraParameter = extraParameter;
            this.isRemoteFile = isRemoteFile;
            placementData = "";
            // Links the viewer's signature placement to ShowSignatureForm.
            pdfViewer.SignatureAdded += new AddSignatureEventHandler(pdfViewer_SignatureAdded);
        }

        public string CookieHeader {
            get { return cookieHeader; }
            set { cookieHeader = value; }
        }

        public string FileUrl {
            get { return fileUrl; }
            set { fileUrl = value; }
        }

        /// <summary>
        /// Read only; callers read it after the dialog closes with OK.
        /// </summary>
        public string PlacementData {
            get { return placementData; }
        }

        private void StartDownload() {
            this.Cursor = Cursors.WaitCursor;
            // The calling thread waits in 100 ms steps for as long as a cancellation is still
            // pending.
            if (backgroundWorker.IsBusy) backgroundWorker.CancelAsync();
            while (backgroundWorker.CancellationPending) {
                System.Threading.Thread.Sleep(100);
            }
            downloadedBytes = 0;
            // GetTempFileName creates an empty file, so the path exists even if the download
            // fails, which is why every failure path deletes it.
            tempFilePath = Path.GetTempFileName();
            lbInfo.Text = (StringTable.Get(12695));
            // Handlers are added per run and removed on completion; without that removal each
            // restart would stack another copy.
            backgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(DownloadWorker_DoWork);
            backgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(DownloadWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(DownloadWorker_RunWorkerCompleted);
            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and reports 10 before the network call and 50 after it.
        /// Exceptions are caught and returned in e.Result rather than thrown, so the completed
        /// handler sees them through e.Result and not e.Error.
        /// </summary>
        private void DownloadWorker_DoWork(object sender, System.ComponentModel.DoWorkEventArgs e) {
            try {
                AppSettings appSettings = new AppSettings();
                if (appSettings.UseHttpTransfer) {
                    backgroundWorker.ReportProgress(10);
                    HttpFileUpload httpFileUpload = new HttpFileUpload();
                    CookieCollection cookieCollection = new CookieCollection();
                    // Cookies parsed from the header go with the request; with no header an empty
                    // collection is sent.
                    if (!string.IsNullOrEmpty(cookieHeader)) {
                        HttpCookieExtension.GetHttpCookiesFromHeader(cookieHeader,
                            out cookieCollection);
                    }
                    byte[] fileBytes = httpFileUpload.Download(fileUrl,
                        cookieCollection);
                    backgroundWorker.ReportProgress(50);
                    // A null download is turned into an exception so it takes the same catch path
                    // as a network failure.
                    if (fileBytes == null)
                        throw new Exception(StringTable.Get(12748));
                    File.WriteAllBytes(tempFilePath, fileBytes);
                    e.Result = null;
                } else {
                    // A configured service URL replaces the proxy's own; cookies are attached only
                    // when parsing succeeds, scoped to that service URL.
                    string serviceUrl = appSettings.FileServiceUrl;
                    backgroundWorker.ReportProgress(10);
                    FileWebService fileWebService = new FileWebService();
                    if (!string.IsNullOrEmpty(serviceUrl))
                        fileWebService.Url = serviceUrl;
                    byte[] fileBytes;
                    if (!string.IsNullOrEmpty(cookieHeader)) {
                        CookieCollection cookieCollection = new CookieCollection();
                        if (HttpCookieExtension.GetHttpCookiesFromHeader(cookieHeader,
                            out cookieCollection)) {
                            fileWebService.CookieContainer = new CookieContainer();
                            fileWebService.CookieContainer.Add(new Uri(fileWebService.Url), cookieCollection);
                        }
                    }
                    // The raw header is also passed as an argument alongside any attached cookies.
                    fileBytes = fileWebService.Download(cookieHeader, fileUrl,
                        extraParameter);
                    backgroundWorker.ReportProgress(50);
                    if (fileBytes == null)
                        throw new Exception(StringTable.Get(12748));
                    File.WriteAllBytes(tempFilePath, fileBytes);
                    e.Result = null;
                }
                backgroundWorker.ReportProgress(100);
            }
            catch (Exception ex) {
                // Reports 100 even on failure, with the exception as user state; the exception
                // itself travels back through e.Result.
                backgroundWorker.ReportProgress(100, ex);
                e.Result = ex;
            }
        }

        /// <summary>
        /// At 10 the form leaves topmost while the transfer runs, and at 50 it becomes topmost
        /// again; any value from 0 to 100 is formatted into the status label, so 50 shows the
        /// template filled with 50.
        /// </summary>
        private void DownloadWorker_ProgressChanged(object sender,
            System.ComponentModel.ProgressChangedEventArgs e) {
            if (e.ProgressPercentage == 10) {
                TopMost = false;
            } else if (e.ProgressPercentage == 50) {
                TopMost = true;
            }
            if (e.ProgressPercentage >= 0 &&
                e.ProgressPercentage <= 100)
                lbInfo.Text = string.Format((StringTable.Get(12819)),
                    e.ProgressPercentage);
        }

        /// <summary>
        /// e.Result is checked first because DoWork traps its own exceptions, while e.Cancelled and
        /// e.Error cover outcomes outside that catch. On success the temp file opens at its last
        /// page and the form comes to the front.
        /// </summary>
        private void DownloadWorker_RunWorkerCompleted(object sender, 
                    System.ComponentModel.RunWorkerCompletedEventArgs e) {
            this.Cursor = Cursors.Default;
            backgroundWorker.DoWork -= new System.ComponentModel.DoWorkEventHandler(DownloadWorker_DoWork);
            backgroundWorker.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(DownloadWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(DownloadWorker_RunWorkerCompleted);
            if (e.Result != null) {
                try {
                    // If Result is not an Exception, exc is null and reading its Message throws;
                    // the catch below then logs and shows that exception instead.
                    Exception exc = e.Result as Exception;
                    ErrorLogger.Log(exc);
                    MessageBox.Show(StringTable.Get(12862) + exc.Message,
                        (StringTable.Get(12923)));
                }
                catch (Exception ex) {
                    ErrorLogger.Log(ex);
                    MessageBox.Show(StringTable.Get(12862) + ex.Message,
                        (StringTable.Get(12923)));
                }
                DeleteTempFile();
                this.Close();
            }
            else if (e.Cancelled) {
                lbInfo.Text = (StringTable.Get(12932));
                MessageBox.Show((StringTable.Get(12932)),
                    (StringTable.Get(12923)));
                DeleteTempFile();
                // For a form shown with ShowDialog, setting DialogResult also closes it.
                this.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            }
            else if (e.Error != null) {
                DeleteTempFile();
                ErrorLogger.Log(e.Error);
                lbInfo.Text = (StringTable.Get(13011) + e.Error.Message);
                MessageBox.Show((StringTable.Get(13011) + e.Error.Message),
                    (StringTable.Get(12923)));
                this.DialogResult = System.Windows.Forms.DialogResult.Abort;
            } else {
                try {
                    pdfViewer.OpenFile(tempFilePath, false);
                    pdfViewer.GotoLastPage();
                    TopMost = true;
                    Activate();
                }
                catch (Exception exc) {
                    TopMost = false;
                    DeleteTempFile();
                    MessageBox.Show((StringTable.Get(13050) + exc.Message),
                        (StringTable.Get(12923)));
                    this.Close();
                }
            }
        }

        /// <summary>
        /// The existence check keeps repeated calls harmless, for example an error path followed by
        /// FormClosing.
        /// </summary>
        private void DeleteTempFile() {
            if (File.Exists(tempFilePath)) File.Delete(tempFilePath);
        }

        /// <summary>
        /// Remote documents give the signing dialog the temp copy as local file and the URL as
        /// name, while local ones give the path and its file-name part, so C:\docs\a.pdf yields
        /// that path and a.pdf. OK stores PlacementData and sets DialogResult, which closes this
        /// dialog; any other result closes it as well.
        /// </summary>
        private void ShowSignatureForm(int pageIndex, int llx,
            int lly, int width, int height, int rotation) {
            string localFileName = (isRemoteFile ? tempFilePath : fileUrl);
            string fileName = (isRemoteFile ? fileUrl : Path.GetFileName(fileUrl));
            using (SignatureForm signatureForm = new SignatureForm(cookieHeader,
                            localFileName, fileName, (extraParameter), pageIndex, llx, lly, width, height, rotation)) {
                if ((signatureForm.ShowDialog() == System.Windows.Forms.DialogResult.OK)) {

                    placementData = signatureForm.UploadResponse;
                    this.DialogResult = System.Windows.Forms.DialogResult.OK;
                }
                else {
                    this.Close();
                }
            }
        }

        /// <summary>
        /// TopMost is dropped so the modal signing dialog is not hidden behind this form, then
        /// restored.
        /// </summary>
        private void pdfViewer_SignatureAdded(object sender, 
            AddSignatureEventArgs e) {
            TopMost = false;
            ShowSignatureForm(e.PageIndex, e.Llx,
                    e.Lly,
                    e.Width, e.Height, e.Rotation);
            TopMost = true;
        }

        /// <summary>
        /// Runs once the form is first visible, so download progress shows in its status bar; a
        /// local file that fails to open closes the form after a message.
        /// </summary>
        private void PdfDownloadForm_Shown(object sender, System.EventArgs e) {
            if (isRemoteFile) {
                StartDownload();
            } else {
                try {
                    pdfViewer.OpenFile(fileUrl, false);
                    pdfViewer.GotoLastPage();
                    TopMost = true;
                    Activate();
                }
                catch (Exception exc) {
                    TopMost = false;
                    MessageBox.Show((StringTable.Get(13050) + exc.Message),
                        (StringTable.Get(12923)));
                    this.Close();
                }
            }
        }

        /// <summary>
        /// Delete errors are swallowed so a locked or vanished temp file cannot stop the form from
        /// closing.
        /// </summary>
        private void PdfDownloadForm_FormClosing(object sender,
            System.Windows.Forms.FormClosingEventArgs e) {
            try {
                DeleteTempFile();
            }
            catch { }
        }
        
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(PdfDownloadForm));
            statusStrip1 = new System.Windows.Forms.StatusStrip();
            lbInfo = new System.Windows.Forms.ToolStripStatusLabel();
            pdfViewer = new VELTARA.PdfViewer.PdfViewer();
            statusStrip1.SuspendLayout();
            this.SuspendLayout();
            statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            lbInfo});
            statusStrip1.Location = new System.Drawing.Point(0, 626);
            statusStrip1.Name = (StringTable.Get(16083));
            statusStrip1.Size = new System.Drawing.Size(724, 22);
            statusStrip1.TabIndex = 1;
            statusStrip1.Text = (StringTable.Get(16083));
            lbInfo.Name = (StringTable.Get(15944));
            lbInfo.Size = new System.Drawing.Size(54, 17);
            lbInfo.Text = (StringTable.Get(15963));
            pdfViewer.BackColor = System.Drawing.SystemColors.Control;
            pdfViewer.Dock = System.Windows.Forms.DockStyle.Fill;
            pdfViewer.Location = new System.Drawing.Point(0, 0);
            pdfViewer.MaxZoomFactor = 6F;
            pdfViewer.MinimumSize = new System.Drawing.Size(675, 315);
            pdfViewer.MinZoomFactor = 0.15F;
            pdfViewer.Name = (StringTable.Get(16108));
            pdfViewer.PageMargin = new System.Windows.Forms.Padding(0, 2, 4, 2);
            pdfViewer.Rotation = VELTARA.PdfViewer.ImageRotation.Rotate0;
            pdfViewer.Size = new System.Drawing.Size(724, 626);
            pdfViewer.TabIndex = 2;
            pdfViewer.ZoomStep = 0.25F;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(724, 648);
            this.Controls.Add(pdfViewer);
            this.Controls.Add(statusStrip1);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject(StringTable.Get(15980))));
            this.Name = (StringTable.Get(16129));
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = (StringTable.Get(16166));
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(PdfDownloadForm_FormClosing);
            this.Shown += new System.EventHandler(PdfDownloadForm_Shown);
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.StatusStrip statusStrip1;
        /// <summary>
        /// Status label that shows download progress, cancellation and error text.
        /// </summary>
        private System.Windows.Forms.ToolStripStatusLabel lbInfo;
        private PdfViewer pdfViewer;
    }
}
