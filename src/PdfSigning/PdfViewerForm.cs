/*
 * Shows a PDF in a viewer window and reports in the status bar what the viewer says about the
 * file's signature. When constructed with isPdfInternal true, the Shown handler starts a
 * BackgroundWorker that downloads the referenced file into a temp file, either through
 * HttpFileUpload or FileWebService depending on AppSettings.UseHttpTransfer, and the completion
 * handler opens it. Otherwise referenceId is opened directly as a local path. The worker hands
 * failures back through e.Result instead of throwing, and the completion handler then logs them,
 * shows a message, deletes the temp file and closes the form.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using AppService.Extensions;
using CryptoLib02.Properties;
using VELTARA.Service;
using System.IO;
using VELTARA.PdfViewer;
using System.Net;

namespace PdfSigning
{
    /// <summary>
    /// Must be constructed, then shown; all loading starts from the Shown event, not from the
    /// constructor.
    /// </summary>
    internal class PdfViewerForm : Form
    {
        #region fields

        /// <summary>
        /// Server reference passed to Download when _isPdfInternal is true, or the local file path
        /// otherwise; also supplies the window title.
        /// </summary>
        private string _referenceId;
        private string _accessToken;
        /// <summary>
        /// Temp file path created in UploadwithReference, written by the worker, opened on
        /// completion and deleted by deleteTempDirectory; stays null for local files.
        /// </summary>
        private string _pdfInternalPath;
        /// <summary>
        /// Raw cookie header string, parsed into a CookieCollection for both transports and also
        /// passed as-is to FileWebService.Download.
        /// </summary>
        private string _cookies;
        private bool _isPdfInternal;
        private AppSettings _appSettings;
        private IContainer components;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel LblStat;
        private VELTARA.PdfViewer.PdfViewer pdfViewer1;
        /// <summary>
        /// One worker reused across runs; handlers are attached per run and detached when it
        /// completes.
        /// </summary>
        BackgroundWorker _downloadWorker = new BackgroundWorker();
        #endregion

        #region constructors
        /// <summary>
        /// Construct PdfViewerForm class, this class is show file in file viewer. only supported .PDF file format
        /// </summary>
        /// <param name="cookies">cookies for request to access resource</param>
        /// <param name="referenceId">Reference of the file on server, or path of the local file</param>
        /// <param name="accessToken">Access Token</param>
        /// <param name="isPdfInternal">true: the file is downloaded from server; false: the local file is opened</param>
        public PdfViewerForm(string cookies, string referenceId, string accessToken, bool isPdfInternal = false)
        {
            // Runs first because pdfViewer1 and LblStat are created there and the event
            // subscription below needs pdfViewer1.
            InitializeComponent();
            _accessToken = accessToken;
            _referenceId = referenceId;
            _cookies = cookies;
            _isPdfInternal = isPdfInternal;
            Text = "File view/sign: " + Path.GetFileName(referenceId);
            _appSettings = new AppSettings();
            // ReportProgress and CancelAsync throw InvalidOperationException unless these flags
            // are set, and the download code calls ReportProgress.
            _downloadWorker.WorkerReportsProgress = true;
            _downloadWorker.WorkerSupportsCancellation = true;
            pdfViewer1.SignatureVerified += new VELTARA.PdfViewer.SignatureVerifiedEventHandler(pdfViewer1_SignatureVerified);
        }
        #region file viewer event

        /// <summary>
        /// Maps the viewer's verification result to a status text and icon; any status not listed
        /// leaves the label unchanged.
        /// </summary>
        void pdfViewer1_SignatureVerified(object sender, VELTARA.PdfViewer.SignatureVerifiedEventArgs e)
        {
            switch (e.VerifyStatus)
            {
                case VerifyStatus.NoSignature:
                    {
                        LblStat.Text = "PDF File has no signature";
                        LblStat.Image = CryptoLib02.Properties.Resources.ic_info;
                        break;
                    }
                case VerifyStatus.ValidSignature:
                    {
                        LblStat.Text = "PDF File is valid signature";
                        LblStat.Image = CryptoLib02.Properties.Resources.ok16;
                        break;
                    }
                case VerifyStatus.CorruptedSignature:
                    {
                        LblStat.Text = "PDF File has been changed or corrupted";
                        LblStat.Image = CryptoLib02.Properties.Resources.alert2;
                        break;
                    }
                case VerifyStatus.Error:
                    {
                        LblStat.Text = "Error on verifying";
                        LblStat.Image = CryptoLib02.Properties.Resources.alert2;
                        break;
                    }
                default:
                    break;
            }
        }

        #endregion
        #endregion
        #region Hàm

        /// <summary>
        /// Starts a download run: cancels a run still in progress, then blocks the UI thread,
        /// polling every 100 ms, until the pending cancellation clears.
        /// </summary>
        private void UploadwithReference()
        {
            Cursor = Cursors.WaitCursor;
            if (_downloadWorker.IsBusy)
            {
                _downloadWorker.CancelAsync();
            }
            while (_downloadWorker.CancellationPending)
            {
                System.Threading.Thread.Sleep(100);
            }
            // Tạo temp file để lưu file
            _pdfInternalPath = Path.GetTempFileName();
            // Cho thong bao
            LblStat.Text = "Downloading file....";
            LblStat.Image = Resources.loading2;
            // Handlers are added for this run only; the completion handler removes them, so a
            // later call does not register them twice.
            _downloadWorker.DoWork += new DoWorkEventHandler(downloadFileFromServer);
            _downloadWorker.ProgressChanged += new ProgressChangedEventHandler(downloadFileFromServer_ProgressChanged);
            _downloadWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(downloadFileFromServer_RunWorkerCompleted);
            _downloadWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and reads settings afresh each run. Progress is reported as 10
        /// before the request, 50 after the response and 100 at the end. Any exception is caught
        /// and stored in e.Result, so RunWorkerCompleted sees e.Error as null and must check
        /// e.Result instead.
        /// </summary>
        private void downloadFileFromServer(object sender, DoWorkEventArgs e)
        {
            try
            {
                AppSettings settings = new AppSettings();
                if (settings.UseHttpTransfer)
                {
                    _downloadWorker.ReportProgress(10);
                    HttpFileUpload httpFileUpload = new HttpFileUpload();
                    CookieCollection cookies = new CookieCollection();
                    // Cookies are parsed only when a header string exists; otherwise the request
                    // is sent with an empty collection.
                    if (!String.IsNullOrEmpty(_cookies))
                    {
                        HttpCookieExtension.GetHttpCookiesFromHeader(_cookies, out cookies);
                    }
                    var data = httpFileUpload.Download(_referenceId, cookies);
                    _downloadWorker.ReportProgress(50);
                    if (data == null)
                    {
                        // A null response counts as a missing file and is thrown so the catch
                        // below turns it into the run's result.
                        throw new Exception("File doesn't exist on server (result null)");
                    }
                    File.WriteAllBytes(_pdfInternalPath, data);
                    // A null Result is what the completion handler treats as success.
                    e.Result = null;
                }
                else
                {
                    string serviceUrl = settings.FileServiceUrl;
                    _downloadWorker.ReportProgress(10);
                    FileWebService fileService = new FileWebService();
                    if (!string.IsNullOrEmpty(serviceUrl))
                    {
                        fileService.Url = serviceUrl;
                    }
                    CookieCollection cookies = new CookieCollection();
                    // Cookies are attached only when parsing reports success, and they are scoped
                    // to the service URL, whether configured or left at the proxy's default.
                    if (HttpCookieExtension.GetHttpCookiesFromHeader(_cookies, out cookies))
                    {
                        fileService.CookieContainer = new CookieContainer();
                        fileService.CookieContainer.Add(new Uri(fileService.Url), cookies);
                    }
                    var data = fileService.Download(_cookies, _referenceId, "");
                    _downloadWorker.ReportProgress(50);
                    if (data == null)
                    {
                        throw new Exception("File doesn't exist on server (result null)");
                    }
                    File.WriteAllBytes(_pdfInternalPath, data);
                    e.Result = null;
                }

                _downloadWorker.ReportProgress(100);
            }
            catch (Exception ex)
            {
                // The exception also travels as the progress user state, though the progress
                // handler reads only the percentage.
                _downloadWorker.ReportProgress(100, ex);
                e.Result = ex;
            }
        }
        /// <summary>
        /// At 10 (request starting) the form stops being TopMost, and at 50 (data received) it
        /// becomes TopMost again, so the form is not held above other windows during the network
        /// call.
        /// </summary>
        private void downloadFileFromServer_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 10)
            {
                TopMost = false;
            }
            else if (e.ProgressPercentage == 50)
            {
                TopMost = true;
            }

            // Percentages outside 0–100 are ignored for the label, though the TopMost switch above
            // has already run.
            if (e.ProgressPercentage < 0 || e.ProgressPercentage > 100) return;
            LblStat.Text = "Download file: " + e.ProgressPercentage + "%";
        }

        /// <summary>
        /// Runs on the UI thread once the worker finishes.
        /// </summary>
        private void downloadFileFromServer_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Cursor = Cursors.AppStarting;
            // Removal works with new delegate instances because delegates compare equal by target
            // and method.
            _downloadWorker.DoWork -= new DoWorkEventHandler(downloadFileFromServer);
            _downloadWorker.ProgressChanged -= new ProgressChangedEventHandler(downloadFileFromServer_ProgressChanged);
            _downloadWorker.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(downloadFileFromServer_RunWorkerCompleted);
            // A non-null Result means the worker caught an exception, for example the "File
            // doesn't exist on server" case.
            if (e.Result != null)
            {
                try
                {
                    // If Result is not an Exception, ex is null and reading Message throws; the
                    // inner catch then logs and shows that exception instead.
                    var ex = e.Result as Exception;
                    ErrorLogger.Log(ex);
                    MessageBox.Show(String.Format("Lời nhắn: ") + ex.Message, String.Format("Thông báo"));
                    
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex);
                    MessageBox.Show(String.Format("Lời nhắn: ") + ex.Message, String.Format("Thông báo"));
                }
                // Deletes the temp file before closing; FormClosing tries again, and the
                // File.Exists check makes the repeat harmless.
                deleteTempDirectory();
                Close();
                return;
            }
            // Cancellation closes with DialogResult.Cancel and a worker error closes with Abort,
            // each after removing the temp file.
            if (e.Cancelled)
            {
                LblStat.Text = "Task was cancelled";
                LblStat.Image = Resources.alert2;
                MessageBox.Show("Task was cancelled", String.Format("Thông báo"));
                deleteTempDirectory();
                DialogResult = System.Windows.Forms.DialogResult.Cancel;
                Close();
            }
            if (e.Error != null)
            {
                deleteTempDirectory();
                ErrorLogger.Log(e.Error);
                LblStat.Text = "Error in downloading file. " + e.Error.Message;
                LblStat.Image = Resources.alert2;
                MessageBox.Show("Error in downloading file. " + e.Error.Message, String.Format("Thông báo"));
                DialogResult = System.Windows.Forms.DialogResult.Abort;
                Close();
            }
            // Load Pdf file
            pdfViewer1.OpenFile(_pdfInternalPath,true);
            // Brings the viewer to the front once the downloaded file is loaded.
            TopMost = true;
            this.Activate();
        }

        /// <summary>
        /// Removes the temp file despite the name. File.Exists returns false for a null path, so
        /// for local files nothing is deleted.
        /// </summary>
        private void deleteTempDirectory()
        {
            if (File.Exists(_pdfInternalPath))
            {
                File.Delete(_pdfInternalPath);
            }
        }

        /// <summary>
        /// Shown fires after the form is first displayed, so the status bar and viewer exist before
        /// loading starts.
        /// </summary>
        private void PdfViewerForm_Shown(object sender, EventArgs e)
        {
            if (_isPdfInternal) UploadwithReference();
            else
            {
                this.pdfViewer1.OpenFile(_referenceId,true);
                TopMost = true;
                this.Activate();
            }
        }
        /// <summary>
        /// Any exception from deletion is ignored so it cannot stop the form from closing.
        /// </summary>
        private void PdfViewerForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            try
            {
                deleteTempDirectory();
            }
            catch { }
        }
        #endregion

        /// <summary>
        /// Disposes designer components before the base form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the status strip, label and docked viewer. It sets the form to start TopMost and
        /// maximized, and wires the Shown and FormClosing handlers that drive loading and cleanup.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(PdfViewerForm));
            statusStrip1 = new StatusStrip();
            LblStat = new ToolStripStatusLabel();
            pdfViewer1 = new VELTARA.PdfViewer.PdfViewer();
            statusStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // statusStrip1
            // 
            statusStrip1.Items.AddRange(new ToolStripItem[] { LblStat });
            statusStrip1.Location = new Point(0, 574);
            statusStrip1.Name = "statusStrip1";
            statusStrip1.Size = new Size(756, 22);
            statusStrip1.TabIndex = 0;
            statusStrip1.Text = "statusStrip1";
            // 
            // LblStat
            // 
            LblStat.Image = Resources.loading2;
            LblStat.Name = "LblStat";
            LblStat.Size = new Size(176, 17);
            LblStat.Text = "Loading file....";
            // 
            // pdfViewer1
            // 
            pdfViewer1.BackColor = SystemColors.Control;
            pdfViewer1.Dock = DockStyle.Fill;
            pdfViewer1.Location = new Point(0, 0);
            pdfViewer1.MaxZoomFactor = 6f;
            pdfViewer1.MinimumSize = new Size(675, 315);
            pdfViewer1.MinZoomFactor = 0.15f;
            pdfViewer1.Name = "pdfViewer1";
            pdfViewer1.PageMargin = new Padding(0, 2, 4, 2);
            pdfViewer1.Rotation = ImageRotation.Rotate0;
            pdfViewer1.Size = new Size(756, 574);
            pdfViewer1.TabIndex = 1;
            pdfViewer1.ZoomStep = 0.25f;
            // 
            // PdfViewerForm
            // 
            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(756, 596);
            Controls.Add(pdfViewer1);
            Controls.Add(statusStrip1);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MinimizeBox = false;
            MinimumSize = new Size(772, 524);
            Name = "PdfViewerForm";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "File viewer";
            TopMost = true;
            WindowState = FormWindowState.Maximized;
            FormClosing += new FormClosingEventHandler(PdfViewerForm_FormClosing);
            Shown += new EventHandler(PdfViewerForm_Shown);
            statusStrip1.ResumeLayout(false);
            statusStrip1.PerformLayout();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
