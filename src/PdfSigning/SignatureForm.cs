/*
 * Shows a dialog that signs either a PDF or a caller-supplied office file with a certificate from
 * the current user's personal store, then uploads the signed result to a server. Choosing a
 * certificate runs a validity check on certificateWorker. When that check completes, it calls the
 * sign handler. The sign handler writes the signed copy to a temp file through PdfSigner2 and
 * starts the upload on transferWorker. In PDF mode with downloadFromServer set, the form first
 * downloads the source on the same transferWorker and signs once the download completes. Each
 * worker run attaches its handlers and detaches them on completion, so download and upload share
 * one worker without mixing handlers.
 */
namespace PdfSigning
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Net;
    using System.Security.Cryptography.X509Certificates;
    using System.Text;
    using System.Windows.Forms;

    /// <summary>
    /// Form quản lý mẫu chữ ký
    /// </summary>
    internal class SignatureForm : Form
    {
        /// <summary>
        /// Set only by the certificate check's progress handler and cleared when the certificate
        /// box empties; both sign methods refuse to sign while it is false.
        /// </summary>
        private bool certificateValid;

        /// <summary>
        /// The item picked in the certificate box; its Certificate is both validated and used for
        /// signing. Null until a selection is made or after the box text empties.
        /// </summary>
        private CertificateInfo selectedCertificate;

        /// <summary>
        /// A fresh temp path for each sign attempt: the signer writes here, the upload reads it,
        /// and CleanUp deletes it after an upload, a cancel, an error or on close.
        /// </summary>
        private string signedFilePath;

        private long downloadedBytes;

        /// <summary>
        /// Temp image files written while signing; they are deleted only when the form closes, not
        /// after each attempt.
        /// </summary>
        private List<string> tempFiles;

        /// <summary>
        /// Read for revocation, proxy, timestamp and appearance settings; replaced by a new
        /// instance after the manage dialog closes, so edited appearances are reloaded.
        /// </summary>
        private AppSettings settings;

        /// <summary>
        /// Set only by the office constructor and handed to PdfSigner2.Sign by SignOfficeFile,
        /// together with dpiY and rotation.
        /// </summary>
        private int dpiX;

        private int dpiY;

        private int rotation;

        /// <summary>
        /// Raw cookie header string; each transfer parses it into a CookieCollection just before
        /// use.
        /// </summary>
        private string cookie;

        /// <summary>
        /// Passed unchanged to the web-service Download and Upload calls; the HTTP transport does
        /// not use it.
        /// </summary>
        private string serviceLink;

        /// <summary>
        /// When true in PDF mode, Shown first downloads sourcePath to localFilePath and signing
        /// reads that copy; when false, sourcePath is itself the local file to sign.
        /// </summary>
        private bool downloadFromServer;

        /// <summary>
        /// Either a temp file that receives the download or, in office mode, the caller's file that
        /// gets signed; this form deletes it only in download mode.
        /// </summary>
        private string localFilePath;

        /// <summary>
        /// A remote path or a local path, depending on mode; StartUpload trims it to the bare file
        /// name when nothing was downloaded, and the upload always sends only the file name.
        /// </summary>
        private string sourcePath;

        /// <summary>
        /// Body returned by the HTTP upload, stored before its upload flag is checked; stays empty
        /// with the web-service transport.
        /// </summary>
        private string uploadResponse;

        /// <summary>
        /// Makes the sign handler choose SignOfficeFile over SignFile, and keeps Shown from
        /// starting a download.
        /// </summary>
        private bool isOfficeMode;

        private IContainer components;

        private GroupBox certificateGroupBox;

        private ComboBox certificateComboBox;

        private Button signButton;

        private Button closeButton;

        /// <summary>
        /// Shows the certificate check state as an alert, loading or ok icon, with the reason in
        /// its tooltip.
        /// </summary>
        private PictureBox certificateStatusPictureBox;

        private PictureBox signatureImagePictureBox;

        private GroupBox appearanceGroupBox;

        private Label signatureTextLabel;

        private ToolTip toolTip;

        private Panel signaturePreviewPanel;

        private ComboBox appearanceComboBox;

        private Button manageButton;

        private Panel headerPanel;

        private Label titleLabel;

        private Panel previewContainerPanel;

        /// <summary>
        /// Read-only header box that shows sourcePath.
        /// </summary>
        private TextBox fileTextBox;

        private Panel statusPanel;

        /// <summary>
        /// Status bar text; signing failures also copy it into the label's tooltip.
        /// </summary>
        private Label statusLabel;

        /// <summary>
        /// Runs the certificate validity check off the UI thread; StartCertificateCheck attaches
        /// its handlers and the completed handler removes them.
        /// </summary>
        private BackgroundWorker certificateWorker = new BackgroundWorker();

        private const string FormTitle = "Quản lý mẫu chữ ký ...";

        /// <summary>
        /// Shared by download and upload, one at a time. Each Start method attaches its own three
        /// handlers and the matching RunWorkerCompleted detaches them, so the next run does not
        /// also fire the other set.
        /// </summary>
        private BackgroundWorker transferWorker = new BackgroundWorker();

        /// <summary>
        /// These defaults stay in place only if the office constructor does not run. In PDF mode,
        /// SignFile takes page and position from the selected appearance instead.
        /// </summary>
        private int page = 1;

        private int positionX = 150;

        private int positionY = 50;

        /// <summary>
        /// Khởi tạo giao diện ký file pdf, ký và up lên server
        /// </summary>
        /// <param name="cookie">Cookie</param>
        /// <param name="sourcePath">Đường dẫn file muốn tải xuống</param>
        /// <param name="serviceLink">Link Service để upload file lên</param>
        /// <param name="downloadFromServer">True là file pdf muốn tải xuống đã ký, False là file pdf muốn tải xuống chưa ký</param>
        public SignatureForm(string cookie, string sourcePath, string serviceLink = "", bool downloadFromServer = false)
        {
            // PDF-mode constructor. ToolTipIcon belongs to the whole ToolTip rather than to one
            // control, so setting Warning after Info leaves every tip on this form with the
            // warning icon. No file is touched here; Shown decides whether to download.
            this.SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            this.InitializeComponent();
            this.certificateWorker.WorkerReportsProgress = true;
            this.certificateWorker.WorkerSupportsCancellation = true;
            this.transferWorker.WorkerReportsProgress = true;
            this.transferWorker.WorkerSupportsCancellation = true;
            this.sourcePath = sourcePath;
            this.toolTip.SetToolTip(this.fileTextBox, sourcePath);
            this.toolTip.ToolTipIcon = ToolTipIcon.Info;
            this.fileTextBox.Text = sourcePath;
            this.toolTip.SetToolTip(this.certificateStatusPictureBox, StringTable.Get(14633));
            this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
            this.tempFiles = new List<string>();
            this.settings = new AppSettings();
            this.cookie = cookie;
            this.serviceLink = serviceLink;
            this.downloadFromServer = downloadFromServer;
            this.isOfficeMode = false;
            this.uploadResponse = "";
        }

        /// <summary>
        /// Khởi tạo giao diện ký file office, ký và up lên server
        /// </summary>
        /// <param name="cookie">Cookie trước đó</param>
        /// <param name="localFilePath">Tên file đã tải về để ký nội dung (File này sẽ bị ghi đè file upload lên server) </param>
        /// <param name="sourcePath">Tên file dùng để ký (Tên này sẽ được gửi lên server để biết tên file này trên server là gì)</param>
        /// <param name="serviceLink">Link service để upload</param>
        /// <param name="page">Trang muốn tạo chữ ký. Trang 1 là trang đầu tiên</param>
        /// <param name="dpiX">DPIU theo chiều ngang</param>
        /// <param name="dpiY">DPIU theo chiều dọc</param>
        /// <param name="positionX">Toạ độ x bên trái của chữ ký</param>
        /// <param name="positionY">Toạ độ y bên trên của chữ ký</param>
        /// <param name="rotation">Độ xoay nếu có</param>
        public SignatureForm(string cookie, string localFilePath, string sourcePath, string serviceLink, int page, int dpiX, int dpiY, int positionX, int positionY, int rotation = 0)
        {
            // Office-mode constructor: localFilePath is the file to sign and downloadFromServer is
            // forced false, so Shown never downloads. The placement values given here replace the
            // field defaults and go to the signer unchanged.
            this.SetStyle(System.Windows.Forms.ControlStyles.SupportsTransparentBackColor, true);
            this.InitializeComponent();
            this.certificateWorker.WorkerReportsProgress = true;
            this.certificateWorker.WorkerSupportsCancellation = true;
            this.transferWorker.WorkerReportsProgress = true;
            this.transferWorker.WorkerSupportsCancellation = true;
            this.sourcePath = sourcePath;
            this.toolTip.SetToolTip(this.fileTextBox, sourcePath);
            this.toolTip.ToolTipIcon = ToolTipIcon.Info;
            this.fileTextBox.Text = sourcePath;
            this.localFilePath = localFilePath;
            this.toolTip.SetToolTip(this.certificateStatusPictureBox, StringTable.Get(14633));
            this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
            this.tempFiles = new List<string>();
            this.settings = new AppSettings();
            this.page = page;
            this.dpiX = dpiX;
            this.dpiY = dpiY;
            this.positionX = positionX;
            this.positionY = positionY;
            this.rotation = rotation;
            this.cookie = cookie;
            this.serviceLink = serviceLink;
            this.downloadFromServer = false;
            this.isOfficeMode = true;
            this.uploadResponse = "";
        }

        /// <summary>
        /// Get set Cookie
        /// </summary>
        public string SessionCookie
        {
            // Each transfer reads this field when its DoWork runs, so a change only affects
            // transfers started afterwards.
            get { return this.cookie; }
            set { this.cookie = value; }
        }

        /// <summary>
        /// Get set link file
        /// </summary>
        public string SourceLocation
        {
            // Changing this alters which file is downloaded, which is signed in PDF mode without a
            // download, and which name is sent on upload; the header box is refreshed only when
            // Shown runs.
            get { return this.sourcePath; }
            set { this.sourcePath = value; }
        }

        /// <summary>
        /// Get link file ký
        /// </summary>
        public string UploadResponse
        {
            get
            {
                // Callers read this after the dialog closes to get the server's upload reply; it
                // stays empty if no HTTP upload ran.
                return this.uploadResponse;
            }
        }

        /// <summary>
        /// Starts downloading sourcePath into a new temp file on transferWorker;
        /// DownloadWorker_RunWorkerCompleted then signs the copy, or closes the form on failure.
        /// </summary>
        private void StartDownload()
        {
            // The wait cursor stays until the download completes, when it becomes the default.
            this.Cursor = Cursors.WaitCursor;
            // Cancels a transfer that is still running, then polls every 100 ms while
            // CancellationPending is set before reusing the worker.
            if (this.transferWorker.IsBusy)
            {
                this.transferWorker.CancelAsync();
                while (this.transferWorker.CancellationPending)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            this.downloadedBytes = 0; // tong so byte cua file doc ve
            // GetTempFileName creates an empty file, so DeleteDownloadedFile has a real path to
            // remove even if the download fails.
            this.localFilePath = Path.GetTempFileName();
            this.statusLabel.Text = StringTable.Get(12695);
            // DownloadWorker_RunWorkerCompleted removes these; attaching them again without that
            // removal would run each handler twice per download.
            this.transferWorker.DoWork += this.DownloadWorker_DoWork;
            this.transferWorker.ProgressChanged += this.DownloadWorker_ProgressChanged;
            this.transferWorker.RunWorkerCompleted += this.DownloadWorker_RunWorkerCompleted;
            this.transferWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread. Progress 10 drops TopMost before the transport starts, 50
        /// restores it once data has arrived, and 100 marks the end. Failures are caught and placed
        /// in e.Result rather than thrown, so the completed handler finds them there and not in
        /// e.Error.
        /// </summary>
        private void DownloadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                AppSettings appSettings = new AppSettings();
                // UseHttpTransfer selects the HttpFileUpload client; otherwise FileWebService is
                // used, with an optional URL override.
                if (appSettings.UseHttpTransfer)
                {
                    this.transferWorker.ReportProgress(10); /// xet bien nay true de tat top most form de hien dialog xac thuc
                    VELTARA.Service.HttpFileUpload downloader = new VELTARA.Service.HttpFileUpload();
                    System.Net.CookieCollection cookies = new System.Net.CookieCollection();
                    if (!string.IsNullOrEmpty(this.cookie))
                    {
                        // The parse result is not checked; whatever collection comes back goes to
                        // Download, and it is empty when the header string is empty.
                        bool gotCookie = AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(this.cookie, out cookies);
                    }

                    byte[] data = downloader.Download(this.sourcePath, cookies);

                    this.transferWorker.ReportProgress(50);
                    // A null body means the transfer failed; throwing turns it into e.Result, so
                    // the form reports it and closes.
                    if (data == null)
                    {
                        throw new Exception(StringTable.Get(12748));
                    }
                    File.WriteAllBytes(this.localFilePath, data);
                    e.Result = null;
                }
                else
                {
                    string url = appSettings.FileServiceUrl;
                    this.transferWorker.ReportProgress(10); /// xet bien nay true de tat top most form de hien dialog xac thuc
                    VELTARA.Service.FileWebService fileService = new VELTARA.Service.FileWebService();
                    // An empty configured URL keeps the service's own Url, which is also the Uri
                    // the cookies are scoped to below.
                    if (!string.IsNullOrEmpty(url))
                    {
                        fileService.Url = url;
                    }
                    if (!string.IsNullOrEmpty(this.cookie))
                    {
                        System.Net.CookieCollection cookies = new System.Net.CookieCollection();
                        // Cookies are attached only when the header parses; otherwise the request
                        // is sent without a container.
                        if (AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(this.cookie, out cookies))
                        {
                            fileService.CookieContainer = new CookieContainer();
                            fileService.CookieContainer.Add(new Uri(fileService.Url), cookies);
                        }
                    }

                    // This transport also receives the raw cookie string and serviceLink as
                    // arguments, besides the container.
                    byte[] data = fileService.Download(this.cookie, this.sourcePath, this.serviceLink);

                    this.transferWorker.ReportProgress(50);
                    if (data == null)
                    {
                        throw new Exception(StringTable.Get(12748));
                    }
                    System.IO.File.WriteAllBytes(this.localFilePath, data);
                    e.Result = null;
                }
                // Reached only when the file was written.
                this.transferWorker.ReportProgress(100);
            }
            catch (Exception exception)
            {
                /// thong bao doc file that bai
                this.transferWorker.ReportProgress(100, exception);
                e.Result = exception;
            }
        }

        /// <summary>
        /// Runs on the UI thread. TopMost is toggled for 10 and 50 before the range check.
        /// Percentages outside 0 to 100 change nothing else, and in-range values are formatted with
        /// StringTable entry 12819 into the status text, e.g. 50.
        /// </summary>
        private void DownloadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            /// 10 la trang thai tat bien topmost form hien dialog xac thuc
            if (e.ProgressPercentage == 10)
            {
                this.TopMost = false;
            }
            else if (e.ProgressPercentage == 50)
            {
                this.TopMost = true;
            }
            if (e.ProgressPercentage < 0)
            {
                return;
            }
            if (e.ProgressPercentage > 100)
            {
                return;
            }
            this.statusLabel.Text = string.Format(StringTable.Get(12819), e.ProgressPercentage);
        }

        /// <summary>
        /// Handlers are detached first, so the shared worker is clean for the upload that SignFile
        /// starts. Outcomes are tested in order: an exception in e.Result is reported, deletes the
        /// copy and closes the form; cancellation deletes the copy and sets Cancel; e.Error deletes
        /// the copy and sets Abort. Only when all are clear is the copy signed.
        /// </summary>
        private void DownloadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.Default;
            this.transferWorker.DoWork -= this.DownloadWorker_DoWork;
            this.transferWorker.ProgressChanged -= this.DownloadWorker_ProgressChanged;
            this.transferWorker.RunWorkerCompleted -= this.DownloadWorker_RunWorkerCompleted;
            if (e.Result != null)
            {
                // có lỗi xảy ta
                try
                {
                    Exception exception = e.Result as Exception;
                    ErrorLogger.Log(exception);
                    MessageBox.Show(StringTable.Get(12862) + exception.Message, StringTable.Get(12923));
                }
                catch (Exception exception)
                {
                    ErrorLogger.Log(exception);
                    MessageBox.Show(StringTable.Get(12862) + exception.Message, StringTable.Get(12923));
                }
                this.DeleteDownloadedFile();
                this.Close();
                return;
            }
            if (e.Cancelled)
            {
                this.statusLabel.Text = StringTable.Get(12932);
                /// thong bao doc file bi huy
                MessageBox.Show(StringTable.Get(12932), StringTable.Get(12923));
                this.DeleteDownloadedFile();
                this.DialogResult = DialogResult.Cancel;
                return;
            }
            if (e.Error != null)
            {
                this.DeleteDownloadedFile();
                /// log loi
                ErrorLogger.Log(e.Error);
                /// thong bao doc file bi huy
                this.statusLabel.Text = StringTable.Get(13011) + e.Error.Message;
                MessageBox.Show(StringTable.Get(13011) + e.Error.Message, StringTable.Get(12923));
                /// thong bao doc file bi loi
                this.DialogResult = DialogResult.Abort;
                return;
            }
            // SignFile handles its own failures; an exception that escapes it still deletes the
            // download and closes the form. TopMost and Activate bring the dialog forward after
            // signing has started the upload.
            try
            {
                this.SignFile();
                this.TopMost = true;
                this.Activate();
            }
            catch (Exception exception)
            {
                this.TopMost = false;
                this.DeleteDownloadedFile();
                /// thong bao ky file that bai
                System.Windows.Forms.MessageBox.Show(StringTable.Get(13050) + exception.Message, StringTable.Get(12923));
                this.Close();
            }
        }

        /// <summary>
        /// Called only from the download handlers and, on close, only in download mode, so the
        /// office-mode caller's file is never removed here. File.Exists returns false for a null
        /// path.
        /// </summary>
        private void DeleteDownloadedFile()
        {
            if (System.IO.File.Exists(this.localFilePath))
            {
                System.IO.File.Delete(this.localFilePath);
            }
        }

        /// <summary>
        /// Uploads signedFilePath on transferWorker. TopMost stays off while the transfer starts,
        /// and UploadWorker_RunWorkerCompleted restores it.
        /// </summary>
        private void StartUpload()
        {
            this.Cursor = Cursors.WaitCursor;
            this.TopMost = false;
            if (this.transferWorker.IsBusy)
            {
                this.transferWorker.CancelAsync();
                while (this.transferWorker.CancellationPending)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            // Without a download, sourcePath is a local path; only its file name is kept, and
            // callers reading SourceLocation afterwards see that trimmed name.
            if (!this.downloadFromServer)
            {
                this.sourcePath = System.IO.Path.GetFileName(this.sourcePath);
            }
            this.statusLabel.Text = StringTable.Get(13077);
            this.transferWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.UploadWorker_DoWork);
            this.transferWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.UploadWorker_ProgressChanged);
            this.transferWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.UploadWorker_RunWorkerCompleted);
            this.transferWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Follows the download completion: it detaches the handlers, then tests e.Result,
        /// cancellation and e.Error in turn. Every path deletes the signed temp file. Success sets
        /// DialogResult to OK, which closes a form shown with ShowDialog and tells the caller the
        /// upload was accepted.
        /// </summary>
        private void UploadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.AppStarting;
            this.TopMost = true;
            this.transferWorker.DoWork -= this.UploadWorker_DoWork;
            this.transferWorker.ProgressChanged -= this.UploadWorker_ProgressChanged;
            this.transferWorker.RunWorkerCompleted -= this.UploadWorker_RunWorkerCompleted;
            if (e.Result != null)
            {
                // có lỗi xảy ta
                try
                {
                    Exception exception = e.Result as Exception;
                    ErrorLogger.Log(exception);
                    MessageBox.Show(StringTable.Get(12862) + exception.Message, StringTable.Get(12923));
                }
                catch (Exception exception)
                {
                    ErrorLogger.Log(exception);
                    MessageBox.Show(StringTable.Get(12862) + exception.Message, StringTable.Get(12923));
                }
                this.CleanUp();
                this.Close();
                return;
            }
            if (e.Cancelled)
            {
                this.statusLabel.Text = StringTable.Get(12932);
                /// thong bao doc file bi huy
                MessageBox.Show(StringTable.Get(12932), StringTable.Get(12923));
                this.CleanUp();
                this.DialogResult = DialogResult.Cancel;
                return;
            }
            if (e.Error != null)
            {
                this.CleanUp();
                /// log loi
                ErrorLogger.Log(e.Error);
                this.statusLabel.Text = StringTable.Get(13011) + e.Error.Message;
                MessageBox.Show(StringTable.Get(13011) + e.Error.Message, StringTable.Get(12923));
                /// thong bao upload file bi loi
                this.DialogResult = DialogResult.Abort;
                return;
            }
            this.CleanUp();
            this.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// Only 10 is acted on; the completed handler restores TopMost, so the 100 reports are
        /// ignored.
        /// </summary>
        private void UploadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            /// 10 la trang thai tat bien topmost form hien dialog xac thuc
            if (e.ProgressPercentage == 10)
            {
                this.TopMost = false;
            }
        }

        /// <summary>
        /// Reports 10 before anything else so TopMost is off while the transport runs. The HTTP
        /// path succeeds only when the JSON reply's upload flag is true, and the service path only
        /// when Upload returns true. Any failure, including a reply that cannot be deserialized,
        /// ends up in e.Result.
        /// </summary>
        private void UploadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                this.transferWorker.ReportProgress(10);
                AppSettings appSettings = new AppSettings();
                if (appSettings.UseHttpTransfer)
                {
                    string uploadUrl = appSettings.HttpUploadUrl;

                    // Sends the signed temp file under the source's file name; two StringTable
                    // entries and null fill the remaining parameters, and the cookie header goes
                    // as a string.
                    this.uploadResponse = VELTARA.Service.HttpFileUpload.HttpUploadFile(uploadUrl, this.signedFilePath, System.IO.Path.GetFileName(this.sourcePath), StringTable.Get(13148), StringTable.Get(13161), null, this.cookie);

                    if (Newtonsoft.Json.JsonConvert.DeserializeObject<VELTARA.Service.UploadResult>(this.uploadResponse).upload)
                    {
                        e.Result = null;
                        this.transferWorker.ReportProgress(100);
                    }
                    else
                    {
                        throw new Exception(StringTable.Get(13210));
                    }
                }
                else
                {
                    string url = appSettings.FileServiceUrl;
                    VELTARA.Service.FileWebService fileService = new VELTARA.Service.FileWebService();
                    if (!string.IsNullOrEmpty(url))
                    {
                        fileService.Url = url;
                    }
                    if (!string.IsNullOrEmpty(this.cookie))
                    {
                        System.Net.CookieCollection cookies = new System.Net.CookieCollection();
                        if (AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(this.cookie, out cookies))
                        {
                            fileService.CookieContainer = new CookieContainer();
                            fileService.CookieContainer.Add(new Uri(fileService.Url), cookies);
                        }
                    }
                    // The whole signed file is read into memory and sent in one call.
                    byte[] data = System.IO.File.ReadAllBytes(this.signedFilePath);
                    if (fileService.Upload(this.cookie, System.IO.Path.GetFileName(this.sourcePath), this.serviceLink, data))
                    {
                        e.Result = null;
                        this.transferWorker.ReportProgress(100);
                    }
                    else
                    {
                        throw new Exception(StringTable.Get(13259));
                    }
                }
            }
            catch (Exception exception)
            {
                // e.Result carries the exception to the completed handler, which tests it before
                // e.Error.
                this.transferWorker.ReportProgress(100, exception);
                e.Result = exception;
            }
        }

        /// <summary>
        /// Removes only the signed output; the temp images in tempFiles stay until the form closes.
        /// </summary>
        private void CleanUp()
        {
            this.DeleteSignedFile();
        }

        private void ShowUploadingStatus()
        {
            this.statusLabel.Text = StringTable.Get(13077);
        }

        private void DeleteSignedFile()
        {
            if (File.Exists(this.signedFilePath))
            {
                File.Delete(this.signedFilePath);
            }
        }

        /// <summary>
        /// Runs on the worker thread and reports its verdict only through ReportProgress.
        /// Percentage 100 with no state is a pass, 100 with a string is a pass with that note, and
        /// 100 with an exception is a failure. A cancellation seen at the start reports 0, which
        /// the progress handler ignores.
        /// </summary>
        private void CertificateWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (this.certificateWorker.CancellationPending)
            {
                e.Cancel = true;
                this.certificateWorker.ReportProgress(0, StringTable.Get(13306));
                return;
            }
            try
            {
                // A missing certificate is reported as a failed check with its own message, which
                // leaves signing disabled.
                if (this.selectedCertificate == null)
                {
                    throw new Exception(StringTable.Get(13371));
                }
                // Checked against the current time; the remaining constructor arguments are fixed
                // values.
                CertificateValidator validator = new CertificateValidator(this.selectedCertificate.Certificate, DateTime.Now, true, false, null);
                validator.CheckRevocation = this.settings.CheckRevocation;
                validator.UseOcsp = this.settings.UseOcsp;
                validator.ExtraCrlPaths = this.settings.ExtraCrlPaths;
                // The system proxy, given default credentials, replaces WebRequest.DefaultWebProxy
                // for the whole process; a configured proxy is set only on this validator.
                if (this.settings.UseProxy)
                {
                    if (this.settings.UseSystemProxy)
                    {
                        IWebProxy proxy = WebRequest.GetSystemWebProxy();
                        if (proxy.Credentials == null)
                        {
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        WebRequest.DefaultWebProxy = proxy;
                    }
                    else
                    {
                        validator.Proxy = this.settings.Proxy;
                    }
                }
                // Each listed validator code maps to its own message and fails the check.
                // RevocationNotChecked passes with an extra note as tooltip text. Any code not
                // listed, including StatusValid, counts as a plain pass.
                int validationResult = validator.Validate();
                switch (validationResult)
                {
                    case CertificateValidator.CertificateRevoked:
                        {
                            throw new Exception(StringTable.Get(13434));
                        }
                    case CertificateValidator.StatusExpired:
                        {
                            throw new Exception(StringTable.Get(13487));
                        }
                    case CertificateValidator.StatusNotYetValid:
                        {
                            throw new Exception(StringTable.Get(13550));
                        }
                    case CertificateValidator.CrlDownloadFailed:
                        {
                            throw new Exception(StringTable.Get(13609));
                        }
                    case CertificateValidator.IntermediateRevoked:
                        {
                            throw new Exception(StringTable.Get(13686));
                        }
                    case CertificateValidator.ChainBuildFailed:
                        {
                            throw new Exception(StringTable.Get(13745));
                        }
                    case CertificateValidator.CrlNotValid:
                        {
                            throw new Exception(StringTable.Get(13812));
                        }
                    case CertificateValidator.NoCrlUrl:
                        {
                            throw new Exception(StringTable.Get(13887));
                        }
                    case CertificateValidator.OcspStatusUnknown:
                        {
                            throw new Exception(StringTable.Get(14021));
                        }
                    case CertificateValidator.RootNotTrusted:
                        {
                            throw new Exception(StringTable.Get(14092));
                        }
                    case CertificateValidator.RevocationNotChecked:
                        {
                            this.certificateWorker.ReportProgress(100, StringTable.Get(14145));
                            break;
                        }

                    default:
                        {
                            this.certificateWorker.ReportProgress(100);
                            break;
                        }
                }
            }
            catch (Exception exception)
            {
                this.certificateWorker.ReportProgress(100, exception);
            }
        }

        /// <summary>
        /// Acts only at 100. A pass, with null or string state, shows the ok icon, enables signing
        /// and sets certificateValid. An exception shows the alert icon with its message as the
        /// tooltip, disables the button, clears certificateValid and copies the status text into
        /// the status label's tooltip.
        /// </summary>
        private void CertificateWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 100)
            {
                if (e.UserState == null)
                {
                    this.toolTip.SetToolTip(this.certificateStatusPictureBox, StringTable.Get(14232));
                    this.toolTip.ToolTipIcon = ToolTipIcon.Info;
                    this.signButton.Enabled = true;
                    this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.ok16;
                    this.signButton.Enabled = true;
                    this.certificateValid = true;
                    return;
                }
                if (e.UserState is string)
                {
                    this.toolTip.SetToolTip(this.certificateStatusPictureBox, (string)e.UserState);
                    this.toolTip.ToolTipIcon = ToolTipIcon.Info;
                    this.signButton.Enabled = true;
                    this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.ok16;
                    this.signButton.Enabled = true;
                    this.certificateValid = true;
                    return;
                }
                if (e.UserState is System.Exception)
                {
                    System.Exception exception = e.UserState as System.Exception;
                    this.toolTip.SetToolTip(this.certificateStatusPictureBox, exception.Message);
                    this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
                    this.signButton.Enabled = false;
                    this.toolTip.SetToolTip(this.statusLabel, this.statusLabel.Text);
                    this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
                    this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.alert2;
                    this.certificateValid = false;
                }
            }
        }

        /// <summary>
        /// Re-enables the certificate box and detaches the handlers, then calls the sign handler
        /// directly. Every completed check therefore goes straight into a sign attempt with the
        /// current appearance, and a failed check makes that attempt stop at the certificateValid
        /// test.
        /// </summary>
        private void CertificateWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.certificateComboBox.Enabled = true;
            this.certificateWorker.DoWork -= this.CertificateWorker_DoWork;
            this.certificateWorker.ProgressChanged -= this.CertificateWorker_ProgressChanged;
            this.certificateWorker.RunWorkerCompleted -= this.CertificateWorker_RunWorkerCompleted;
            this.signButton_Click(null, null);
        }

        /// <summary>
        /// If a check is already running, no new one starts, so a selection made meanwhile gets no
        /// check of its own. Otherwise DoEvents processes pending UI messages, the handlers are
        /// attached and the worker starts. Signing and certificate choice stay disabled until the
        /// result arrives.
        /// </summary>
        private void StartCertificateCheck()
        {
            if (this.certificateWorker.IsBusy)
            {
                return;
            }
            Application.DoEvents();
            this.certificateWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.CertificateWorker_DoWork);
            this.certificateWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.CertificateWorker_ProgressChanged);
            this.certificateWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.CertificateWorker_RunWorkerCompleted);
            this.certificateWorker.RunWorkerAsync(); /// bắt đầu đọc certificate
            this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.loading2;
            this.signButton.Enabled = false;
            this.certificateComboBox.Enabled = false;
        }

        /// <summary>
        /// Rebuilds the list from the current user's personal store on every call, including each
        /// time the box drops down. Only certificates whose key usage includes NonRepudiation are
        /// kept, and the store is closed after enumeration.
        /// </summary>
        private void LoadCertificates()
        {
            this.certificateComboBox.Items.Clear();
            X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            x509Store.Open(OpenFlags.ReadOnly);
            X509Certificate2Enumerator enumerator = x509Store.Certificates.GetEnumerator();
            while (enumerator.MoveNext())
            {
                X509Certificate2 current = enumerator.Current;
                CertificateInfo certificateInfo = new CertificateInfo(current);
                /// chung thu so loai cho phep ky dien tu
                if ((certificateInfo.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0)
                {
                    this.certificateComboBox.Items.Add(certificateInfo);
                }
            }
            x509Store.Close();
        }

        /// <summary>
        /// Items are the AppearanceOption objects from settings.Certificates themselves, so a
        /// selection hands the stored option straight to the preview and the signer.
        /// </summary>
        private void LoadAppearances()
        {
            this.appearanceComboBox.Items.Clear();
            foreach (AppearanceOption appearance in this.settings.Certificates)
            {
                this.appearanceComboBox.Items.Add(appearance);
            }
        }

        /// <summary>
        /// Renders the preview; a null appearance falls back to a new default option. DisplayMode 0
        /// fills the panel with text, 1 with the image, and 2 puts the image at left (118×100 at
        /// 1,2) and the text at right (130×98 at 120,3). Other values leave the layout as it was
        /// but still build the text and load the image.
        /// </summary>
        private void UpdatePreview(CertificateInfo certificate, AppearanceOption appearance)
        {
            AppearanceOption option = appearance;
            if (option == null)
            {
                option = new AppearanceOption(StringTable.Get(14273), null);
            }
            if (option.DisplayMode == 0)
            {
                this.signatureTextLabel.Visible = true;
                this.signatureTextLabel.Dock = System.Windows.Forms.DockStyle.Fill;
                this.signatureImagePictureBox.Visible = false;
            }
            else if (option.DisplayMode == 1)
            {
                this.signatureTextLabel.Visible = false;
                this.signatureImagePictureBox.Visible = true;
                this.signatureImagePictureBox.Dock = System.Windows.Forms.DockStyle.Fill;
            }
            else if (option.DisplayMode == 2)
            {
                this.signatureTextLabel.Visible = true;
                // tao them xong uu tien dat o phai
                this.signatureTextLabel.Dock = System.Windows.Forms.DockStyle.None;
                this.signatureTextLabel.Location = new Point(120, 3);
                this.signatureTextLabel.Size = new Size(130, 98);
                this.signatureImagePictureBox.Visible = true;
                this.signatureImagePictureBox.Dock = System.Windows.Forms.DockStyle.None;
                this.signatureImagePictureBox.Location = new Point(1, 2);
                this.signatureImagePictureBox.Size = new Size(118, 100);
            }
            // Text is built for every mode except image-only. With ShowSignerName, each line gets
            // a StringTable label before its value; without it, the name still comes first and the
            // other lines are bare values. Email is added only when ShowSubjectDetails is set and
            // the email is non-empty.
            if (option.DisplayMode != 1)
            {
                StringBuilder builder = new StringBuilder();
                string signerName = null;
                string email = null;
                string organization = null;
                string extraText = null;
                // With no certificate, placeholder strings stand in for every field, so the
                // preview still shows the layout.
                if (certificate == null)
                {
                    signerName = StringTable.Get(14288);
                    email = StringTable.Get(14327);
                    organization = StringTable.Get(14366);
                    extraText = StringTable.Get(14413);
                }
                else
                {
                    signerName = certificate.DisplayName;
                    email = certificate.EmailAddress;
                    // Unit, separator string and organization when the organizational unit is
                    // non-empty; otherwise the organization alone.
                    organization = ((!string.IsNullOrEmpty(certificate.OrganizationalUnit)) ? (certificate.OrganizationalUnit + StringTable.Get(14454) + certificate.Organization) : certificate.Organization);
                    extraText = option.ExtraText;
                }
                float fontSize = 7f;
                if (option.ShowSignerName)
                {
                    builder.Append(StringTable.Get(14459) + signerName);
                    if (option.ShowSubjectDetails)
                    {
                        if (!string.IsNullOrEmpty(email))
                        {
                            builder.Append(System.Environment.NewLine);
                            builder.Append(StringTable.Get(14480));
                            builder.Append(email);
                        }
                    }
                    if (option.ShowIdentifier)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(StringTable.Get(14495));
                        builder.Append(organization);
                    }
                    if (option.ShowExtraText)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(StringTable.Get(14514));
                        builder.Append(extraText);
                    }
                    if (option.ShowSigningDate)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(StringTable.Get(14533));
                        builder.Append(DateTime.Now.ToString(StringTable.Get(14562), CultureInfo.CreateSpecificCulture(StringTable.Get(14609))));
                    }
                }
                else
                {
                    builder.Append(signerName);
                    if (option.ShowSubjectDetails)
                    {
                        if (!string.IsNullOrEmpty(email))
                        {
                            builder.Append(System.Environment.NewLine);
                            builder.Append(email);
                        }
                    }
                    if (option.ShowIdentifier)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(organization);
                    }
                    if (option.ShowExtraText)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(extraText);
                    }
                    if (option.ShowSigningDate)
                    {
                        builder.Append(System.Environment.NewLine);
                        builder.Append(DateTime.Now.ToString(StringTable.Get(14562), CultureInfo.CreateSpecificCulture(StringTable.Get(14609))));
                    }
                }
                // Grows a bold measuring font from 7 px, one pixel at a time, inside a box of
                // min(width/2, height) wide and 10 px shorter. The loop stops once the measured
                // text is taller than the label or the size passes 30. For the 130×98 label the
                // box is 65×55. If the text fits at every size, the loop ends at 31 and the label
                // gets 32 px; if 12 px first overflows, the label gets 13 px, drawn regular rather
                // than bold.
                while (true)
                {
                    int boxSize = this.signatureTextLabel.Width / 2 > this.signatureTextLabel.Height ? this.signatureTextLabel.Height : this.signatureTextLabel.Width / 2;
                    float textHeight;
                    using (Font measureFont = new Font(StringTable.Get(14620), fontSize, System.Drawing.FontStyle.Bold, GraphicsUnit.Pixel))
                    {
                        textHeight = System.Windows.Forms.TextRenderer.MeasureText(builder.ToString(), measureFont, new Size(boxSize, boxSize - 10), System.Windows.Forms.TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl).Height;
                    }
                    if (textHeight > this.signatureTextLabel.Height)
                    {
                        break;
                    }
                    if (fontSize > 30.0f)
                    {
                        break;
                    }
                    fontSize++;
                }
                this.signatureTextLabel.Font = new Font(StringTable.Get(14620), fontSize + 1.0f, System.Drawing.FontStyle.Regular, GraphicsUnit.Pixel);
                this.signatureTextLabel.Text = builder.ToString();
            }
            // The image is swapped only when the option has an image path; the old image is
            // disposed first, and exceptions here are swallowed.
            if (option.DisplayMode != 0)
            {
                if (!string.IsNullOrEmpty(option.ImagePath))
                {
                    try
                    {
                        this.signatureImagePictureBox.Image.Dispose();
                        this.signatureImagePictureBox.Image = (Image)option.SignatureImage;
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Starts the validity check and redraws the preview with the appearance now selected; with
        /// none selected, the cast gives null and UpdatePreview falls back to its default option.
        /// </summary>
        private void certificateComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.certificateComboBox.SelectedItem == null)
            {
                return;
            }
            this.selectedCertificate = this.certificateComboBox.SelectedItem as CertificateInfo;
            this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.loading2;
            this.StartCertificateCheck();
            AppearanceOption option = new AppearanceOption(StringTable.Get(14273), null);
            try
            {
                option = this.appearanceComboBox.SelectedItem as AppearanceOption;
            }
            catch
            {
            }
            this.UpdatePreview(this.selectedCertificate, option);
        }

        /// <summary>
        /// Empty text means no certificate is chosen, so the selection and validity are reset and
        /// the no-certificate warning appears in the icon tooltip and the status bar.
        /// </summary>
        private void certificateComboBox_TextChanged(object sender, EventArgs e)
        {
            if (string.IsNullOrEmpty(this.certificateComboBox.Text))
            {
                this.selectedCertificate = null;
                this.certificateValid = false;
                this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.alert2;
                this.toolTip.SetToolTip(this.certificateStatusPictureBox, StringTable.Get(14633));
                this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
                this.statusLabel.Text = StringTable.Get(14633);
            }
        }

        /// <summary>
        /// Redraws the preview for the newly chosen appearance with the current certificate; the
        /// certificate check is not rerun.
        /// </summary>
        private void appearanceComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (this.appearanceComboBox.SelectedItem != null)
            {
                if (this.appearanceComboBox.SelectedItem is AppearanceOption)
                {
                    AppearanceOption option = this.appearanceComboBox.SelectedItem as AppearanceOption;
                    this.UpdatePreview(this.selectedCertificate, option);
                }
            }
        }

        /// <summary>
        /// Appearances load before certificates. Selecting the first certificate starts its check
        /// before the default appearance is applied, and that default applies only when
        /// DefaultIndex lies between 0 and the item count minus one. In PDF mode with
        /// downloadFromServer, the download starts last.
        /// </summary>
        private void SignatureForm_Shown(object sender, EventArgs e)
        {
            this.LoadAppearances();
            this.LoadCertificates();
            if (this.certificateComboBox.Items.Count > 0)
            {
                this.certificateComboBox.SelectedIndex = 0;
            }
            if (this.appearanceComboBox.Items.Count > 0)
            {
                if (this.settings.Certificates.DefaultIndex > -1)
                {
                    if (this.settings.Certificates.DefaultIndex < this.appearanceComboBox.Items.Count)
                    {
                        this.appearanceComboBox.SelectedIndex = this.settings.Certificates.DefaultIndex;
                    }
                }
            }
            else
            {
                this.appearanceComboBox.SelectedIndex = -1;
            }
            // The header text is refreshed when sourcePath names a file.
            if (!string.IsNullOrEmpty(this.sourcePath))
            {
                this.fileTextBox.Text = this.sourcePath;
            }
            if (!this.isOfficeMode && this.downloadFromServer)
            {
                this.StartDownload();
            }
        }

        /// <summary>
        /// Office-mode signing. It refuses while either worker is busy, signs localFilePath into a
        /// new temp file, and starts the upload. Any failure is shown in the status bar and deletes
        /// the temp output. The finally block restores the cursor, the button and TopMost whether
        /// or not the upload started.
        /// </summary>
        private void SignOfficeFile()
        {
            if (this.certificateWorker.IsBusy)
            {
                this.statusLabel.Text = StringTable.Get(14686);
                return;
            }
            if (this.transferWorker.IsBusy)
            {
                this.statusLabel.Text = StringTable.Get(14741);
                return;
            }
            AppearanceOption option = null;
            try
            {
                option = this.appearanceComboBox.SelectedItem as AppearanceOption;
            }
            catch
            {
            }
            this.TopMost = false;
            this.signButton.Enabled = false;
            this.signedFilePath = Path.GetTempFileName(); /// lay file tam
            Bitmap bitmap = null;
            try
            {
                if (option == null)
                {
                    throw new Exception(StringTable.Get(14780));
                }
                this.Cursor = Cursors.WaitCursor;
                this.statusLabel.Text = StringTable.Get(14821);
                if (!this.certificateValid)
                {
                    throw new Exception(StringTable.Get(14866));
                }
                // The appearance image is copied to a temp file and reopened from disk for the
                // signer, and the sigbg resource replaces an image that cannot be copied. The temp
                // path goes into tempFiles for deletion on close.
                string imagePath = Path.GetTempFileName();
                this.tempFiles.Add(imagePath);
                Bitmap imageBitmap = null;
                try
                {
                    imageBitmap = new Bitmap((Image)option.SignatureImage);
                }
                catch
                {
                    imageBitmap = CryptoLib02.Properties.Resources.sigbg;
                }
                imageBitmap.Save(imagePath);
                imageBitmap.Dispose();
                bitmap = (Bitmap)Image.FromFile(imagePath);
                // DisplayMode maps to iTextSharp rendering modes: 0 description, 1 graphic, any
                // other value graphic and description.
                iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                if (option.DisplayMode == 0)
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                }
                else if (option.DisplayMode == 1)
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC;
                }
                else
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                }
                PdfSigner2 signer = new PdfSigner2(this.localFilePath, this.signedFilePath, this.selectedCertificate.Certificate);
                signer.Reason = string.Format(StringTable.Get(14937), this.selectedCertificate.ToString());
                signer.Location = StringTable.Get(14990);
                signer.Contact = StringTable.Get(15011);
                signer.SignatureImage = bitmap;
                signer.SignatureRenderingMode = renderingMode;
                signer.ShowSignerName = option.ShowSignerName;
                signer.ShowSubjectDetails = option.ShowSubjectDetails;
                signer.ShowIdentifier = option.ShowIdentifier;
                signer.ShowSigningDate = option.ShowSigningDate;
                // When timestamping is off, an empty URL is set instead of leaving the signer's
                // own value.
                if (this.settings.EnableTimestamp)
                {
                    signer.TimestampUrl = this.settings.TimestampUrl;
                }
                else
                {
                    signer.TimestampUrl = "";
                }
                // Same proxy rule as in the certificate check: the system proxy becomes the
                // process-wide default, while a configured proxy is set only on this signer.
                if (this.settings.UseProxy)
                {
                    if (this.settings.UseSystemProxy)
                    {
                        IWebProxy proxy = WebRequest.GetSystemWebProxy();
                        if (proxy.Credentials == null)
                        {
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        WebRequest.DefaultWebProxy = proxy;
                    }
                    else
                    {
                        signer.Proxy = this.settings.Proxy;
                    }
                }
                // page, dpiX, dpiY, positionX, positionY and rotation come from the constructor
                // and are passed in that order; the signer writes signedFilePath, which the upload
                // then reads.
                signer.Sign(this.page,
                            this.dpiX,
                            this.dpiY,
                            this.positionX,
                            this.positionY,
                            this.rotation);
                this.statusLabel.Text = StringTable.Get(15044);
                System.Threading.Thread.Sleep(100);
                // StartUpload runs inside the try, so an exception while starting it is reported
                // as a signing failure.
                this.StartUpload(); /// bat dau upload file. 
            }
            catch (Exception exception)
            {
                this.statusLabel.Text = string.Format(StringTable.Get(15079), exception.Message);
                this.toolTip.SetToolTip(this.statusLabel, this.statusLabel.Text);
                this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
                ErrorLogger.Log(exception);
                this.CleanUp();
            }
            finally
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
                this.Cursor = Cursors.Default;
                this.signButton.Enabled = true;
                this.TopMost = true;
            }
        }

        /// <summary>
        /// PDF-mode signing, also reached automatically after a download or a certificate check. It
        /// applies the same gates and steps as SignOfficeFile, except that the source is the
        /// download copy or sourcePath. Placement comes from the selected appearance, and the
        /// finally block also activates the form.
        /// </summary>
        private void SignFile()
        {
            if (this.certificateWorker.IsBusy)
            {
                this.statusLabel.Text = StringTable.Get(14686);
                return;
            }
            if (this.transferWorker.IsBusy)
            {
                this.statusLabel.Text = StringTable.Get(14741);
                return;
            }
            AppearanceOption option = null;
            try
            {
                option = this.appearanceComboBox.SelectedItem as AppearanceOption;
            }
            catch
            {
            }
            this.TopMost = false;
            this.signButton.Enabled = false;
            // With a download, the temp copy is signed; otherwise sourcePath must name a readable
            // local file.
            string sourceFile = this.downloadFromServer ? this.localFilePath : this.sourcePath;
            // A fresh temp file receives each signing result. A failed attempt deletes it again.
            this.signedFilePath = Path.GetTempFileName(); /// lay file tam
            Bitmap bitmap = null;
            try
            {
                // A missing appearance and a failed certificate check both throw, landing in the
                // catch below with their messages.
                if (option == null)
                {
                    throw new Exception(StringTable.Get(14780));
                }
                this.Cursor = Cursors.WaitCursor;
                this.statusLabel.Text = StringTable.Get(14821);
                if (!this.certificateValid)
                {
                    throw new Exception(StringTable.Get(14866));
                }
                string imagePath = Path.GetTempFileName();
                // One image file is added per attempt, so repeated attempts accumulate files until
                // the form closes.
                this.tempFiles.Add(imagePath);
                Bitmap imageBitmap = null;
                try
                {
                    imageBitmap = new Bitmap((Image)option.SignatureImage);
                }
                catch
                {
                    imageBitmap = CryptoLib02.Properties.Resources.sigbg;
                }
                imageBitmap.Save(imagePath);
                imageBitmap.Dispose();
                // Image.FromFile keeps imagePath open until the bitmap is disposed, which the
                // finally block does.
                bitmap = (Bitmap)Image.FromFile(imagePath);
                iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                // Same mapping from DisplayMode to rendering mode as in office signing.
                if (option.DisplayMode == 0)
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.DESCRIPTION;
                }
                else if (option.DisplayMode == 1)
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC;
                }
                else
                {
                    renderingMode = iTextSharp.text.pdf.PdfSignatureAppearance.RenderingMode.GRAPHIC_AND_DESCRIPTION;
                }
                PdfSigner2 signer = new PdfSigner2(sourceFile, this.signedFilePath, this.selectedCertificate.Certificate);
                signer.Reason = string.Format(StringTable.Get(14937), this.selectedCertificate.ToString());
                signer.Location = StringTable.Get(14990);
                signer.Contact = StringTable.Get(15011);
                signer.SignatureImage = bitmap;
                signer.SignatureRenderingMode = renderingMode;
                signer.ShowSignerName = option.ShowSignerName;
                signer.ShowSubjectDetails = option.ShowSubjectDetails;
                signer.ShowIdentifier = option.ShowIdentifier;
                signer.ShowSigningDate = option.ShowSigningDate;
                if (this.settings.EnableTimestamp)
                {
                    signer.TimestampUrl = this.settings.TimestampUrl;
                }
                else
                {
                    signer.TimestampUrl = "";
                }
                if (this.settings.UseProxy)
                {
                    if (this.settings.UseSystemProxy)
                    {
                        IWebProxy proxy = WebRequest.GetSystemWebProxy();
                        if (proxy.Credentials == null)
                        {
                            proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        WebRequest.DefaultWebProxy = proxy;
                    }
                    else
                    {
                        signer.Proxy = this.settings.Proxy;
                    }
                }
                // The option's Page, PositionX, PositionY, Width, Height and Rotation are passed
                // in that order.
                signer.Sign(option.Page,
                            option.PositionX,
                            option.PositionY,
                            option.Width,
                            option.Height,
                            option.Rotation);
                this.statusLabel.Text = StringTable.Get(15044);
                System.Threading.Thread.Sleep(100);
                this.StartUpload(); /// bat dau upload file. 
            }
            catch (Exception exception)
            {
                // A signing failure keeps the form open, shows the reason in the status bar and
                // tooltip, and logs it. Nothing is uploaded, and the temp output is deleted.
                this.statusLabel.Text = string.Format(StringTable.Get(15079), exception.Message);
                this.toolTip.SetToolTip(this.statusLabel, this.statusLabel.Text);
                this.toolTip.ToolTipIcon = ToolTipIcon.Warning;
                ErrorLogger.Log(exception);
                this.CleanUp();
            }
            finally
            {
                if (bitmap != null)
                {
                    bitmap.Dispose();
                }
                this.Cursor = Cursors.Default;
                this.signButton.Enabled = true;
                this.TopMost = true;
                this.Activate();
            }
        }

        /// <summary>
        /// Dispatches on the constructor's mode; a completed certificate check also calls this,
        /// with null arguments.
        /// </summary>
        private void signButton_Click(object sender, EventArgs e)
        {
            if (this.isOfficeMode)
            {
                this.SignOfficeFile();
                return;
            }
            this.SignFile();
        }

        /// <summary>
        /// The button is also the form's CancelButton, so Esc reaches this handler too.
        /// </summary>
        private void closeButton_Click(object sender, EventArgs e)
        {
            this.Close();
        }

        private void SignatureForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Runs on every close: it disposes the preview image, then deletes the temp images,
            // the signed output and, in download mode, the download copy. Exceptions are swallowed
            // so closing proceeds.
            try
            {
                this.signatureImagePictureBox.Image.Dispose();
                foreach (string current in this.tempFiles)
                {
                    File.Delete(current);
                }
                this.CleanUp();
                // A downloaded copy is only this form's; an office file is the caller's own.
                if (this.downloadFromServer)
                {
                    this.DeleteDownloadedFile();
                }
            }
            catch (Exception)
            {
            }
        }

        private void certificateComboBox_DropDown(object sender, EventArgs e)
        {
            // Refreshing on each drop-down picks up certificates added to the store while the form
            // is open.
            this.LoadCertificates();
        }

        private void manageButton_Click(object sender, EventArgs e)
        {
            // The manage dialog's result is ignored; settings are rebuilt and the appearance list
            // refilled in every case, which clears its current selection.
            using (SignatureForm2 manageForm = new SignatureForm2())
            {
                DialogResult dialogResult = manageForm.ShowDialog();
            }

            // reset this cai de load lai da server len
            this.settings = new AppSettings();
            this.LoadAppearances();
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the designer container, including the tooltip created with it.
            if (disposing)
            {
                if (this.components != null)
                {
                    this.components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls and wires the events: certificate drop-down, selection and text
        /// change; appearance selection; sign, close and manage clicks; Shown and FormClosing. The
        /// sign button is the AcceptButton, for Enter, and the close button the CancelButton, with
        /// DialogResult Cancel. The form starts TopMost, centered, with a fixed dialog border.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignatureForm));
            this.certificateGroupBox = new System.Windows.Forms.GroupBox();
            this.certificateStatusPictureBox = new System.Windows.Forms.PictureBox();
            this.certificateComboBox = new System.Windows.Forms.ComboBox();
            this.appearanceGroupBox = new System.Windows.Forms.GroupBox();
            this.previewContainerPanel = new System.Windows.Forms.Panel();
            this.signaturePreviewPanel = new System.Windows.Forms.Panel();
            this.signatureImagePictureBox = new System.Windows.Forms.PictureBox();
            this.signatureTextLabel = new System.Windows.Forms.Label();
            this.appearanceComboBox = new System.Windows.Forms.ComboBox();
            this.signButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.manageButton = new System.Windows.Forms.Button();
            this.headerPanel = new System.Windows.Forms.Panel();
            this.fileTextBox = new System.Windows.Forms.TextBox();
            this.titleLabel = new System.Windows.Forms.Label();
            this.statusPanel = new System.Windows.Forms.Panel();
            this.statusLabel = new System.Windows.Forms.Label();
            this.certificateGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.certificateStatusPictureBox)).BeginInit();
            this.appearanceGroupBox.SuspendLayout();
            this.previewContainerPanel.SuspendLayout();
            this.signaturePreviewPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.signatureImagePictureBox)).BeginInit();
            this.headerPanel.SuspendLayout();
            this.statusPanel.SuspendLayout();
            this.SuspendLayout();
            // 
            // certificateGroupBox
            // 
            this.certificateGroupBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.certificateGroupBox.Controls.Add(this.certificateStatusPictureBox);
            this.certificateGroupBox.Controls.Add(this.certificateComboBox);
            this.certificateGroupBox.Font = new System.Drawing.Font(StringTable.Get(15098), 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.certificateGroupBox.Location = new System.Drawing.Point(12, 61);
            this.certificateGroupBox.Name = StringTable.Get(15139);
            this.certificateGroupBox.Size = new System.Drawing.Size(539, 65);
            this.certificateGroupBox.TabIndex = 0;
            this.certificateGroupBox.TabStop = false;
            this.certificateGroupBox.Text = StringTable.Get(15158);
            // 
            // certificateStatusPictureBox
            // 
            this.certificateStatusPictureBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.certificateStatusPictureBox.Image = CryptoLib02.Properties.Resources.alert2;
            this.certificateStatusPictureBox.Location = new System.Drawing.Point(503, 24);
            this.certificateStatusPictureBox.Name = StringTable.Get(15213);
            this.certificateStatusPictureBox.Size = new System.Drawing.Size(24, 24);
            this.certificateStatusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.certificateStatusPictureBox.TabIndex = 2;
            this.certificateStatusPictureBox.TabStop = false;
            this.toolTip.SetToolTip(this.certificateStatusPictureBox, StringTable.Get(15238));
            // 
            // certificateComboBox
            // 
            this.certificateComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.certificateComboBox.BackColor = System.Drawing.SystemColors.Control;
            this.certificateComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.certificateComboBox.FormattingEnabled = true;
            this.certificateComboBox.Location = new System.Drawing.Point(11, 29);
            this.certificateComboBox.Name = StringTable.Get(15287);
            this.certificateComboBox.Size = new System.Drawing.Size(486, 21);
            this.certificateComboBox.TabIndex = 0;
            this.certificateComboBox.DropDown += new System.EventHandler(this.certificateComboBox_DropDown);
            this.certificateComboBox.SelectedIndexChanged += new System.EventHandler(this.certificateComboBox_SelectedIndexChanged);
            this.certificateComboBox.TextChanged += new System.EventHandler(this.certificateComboBox_TextChanged);
            // 
            // appearanceGroupBox
            // 
            this.appearanceGroupBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.appearanceGroupBox.Controls.Add(this.previewContainerPanel);
            this.appearanceGroupBox.Controls.Add(this.appearanceComboBox);
            this.appearanceGroupBox.Font = new System.Drawing.Font(StringTable.Get(15098), 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.appearanceGroupBox.Location = new System.Drawing.Point(12, 132);
            this.appearanceGroupBox.Name = StringTable.Get(15316);
            this.appearanceGroupBox.Size = new System.Drawing.Size(539, 164);
            this.appearanceGroupBox.TabIndex = 4;
            this.appearanceGroupBox.TabStop = false;
            this.appearanceGroupBox.Text = StringTable.Get(15335);
            // 
            // previewContainerPanel
            // 
            this.previewContainerPanel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.previewContainerPanel.BackColor = System.Drawing.Color.White;
            this.previewContainerPanel.Controls.Add(this.signaturePreviewPanel);
            this.previewContainerPanel.Location = new System.Drawing.Point(11, 42);
            this.previewContainerPanel.Name = StringTable.Get(15366);
            this.previewContainerPanel.Size = new System.Drawing.Size(517, 116);
            this.previewContainerPanel.TabIndex = 6;
            // 
            // signaturePreviewPanel
            // 
            this.signaturePreviewPanel.BackColor = System.Drawing.SystemColors.ControlLightLight;
            this.signaturePreviewPanel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.signaturePreviewPanel.Controls.Add(this.signatureImagePictureBox);
            this.signaturePreviewPanel.Controls.Add(this.signatureTextLabel);
            this.signaturePreviewPanel.Location = new System.Drawing.Point(144, 5);
            this.signaturePreviewPanel.Name = StringTable.Get(15379);
            this.signaturePreviewPanel.Size = new System.Drawing.Size(252, 106);
            this.signaturePreviewPanel.TabIndex = 4;
            // 
            // signatureImagePictureBox
            // 
            this.signatureImagePictureBox.Cursor = System.Windows.Forms.Cursors.Hand;
            this.signatureImagePictureBox.Image = CryptoLib02.Properties.Resources.sigbg;
            this.signatureImagePictureBox.Location = new System.Drawing.Point(1, 2);
            this.signatureImagePictureBox.Name = StringTable.Get(15392);
            this.signatureImagePictureBox.Size = new System.Drawing.Size(118, 100);
            this.signatureImagePictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.signatureImagePictureBox.TabIndex = 2;
            this.signatureImagePictureBox.TabStop = false;
            // 
            // signatureTextLabel
            // 
            this.signatureTextLabel.Font = new System.Drawing.Font(StringTable.Get(14620), 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.signatureTextLabel.Location = new System.Drawing.Point(120, 3);
            this.signatureTextLabel.Name = StringTable.Get(15415);
            this.signatureTextLabel.Size = new System.Drawing.Size(130, 98);
            this.signatureTextLabel.TabIndex = 3;
            this.signatureTextLabel.Text = StringTable.Get(15448);
            this.signatureTextLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // appearanceComboBox
            // 
            this.appearanceComboBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.appearanceComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.appearanceComboBox.FormattingEnabled = true;
            this.appearanceComboBox.Location = new System.Drawing.Point(11, 18);
            this.appearanceComboBox.Name = StringTable.Get(15714);
            this.appearanceComboBox.Size = new System.Drawing.Size(263, 21);
            this.appearanceComboBox.TabIndex = 5;
            this.appearanceComboBox.SelectedIndexChanged += new System.EventHandler(this.appearanceComboBox_SelectedIndexChanged);
            // 
            // signButton
            // 
            this.signButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.signButton.Font = new System.Drawing.Font(StringTable.Get(15098), 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(163)));
            this.signButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.signButton.Location = new System.Drawing.Point(216, 333);
            this.signButton.Name = StringTable.Get(15749);
            this.signButton.Size = new System.Drawing.Size(129, 27);
            this.signButton.TabIndex = 1;
            this.signButton.Text = StringTable.Get(15764);
            this.signButton.UseVisualStyleBackColor = true;
            this.signButton.Click += new System.EventHandler(this.signButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right;
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Font = new System.Drawing.Font(StringTable.Get(15098), 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.closeButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.closeButton.Location = new System.Drawing.Point(469, 333);
            this.closeButton.Name = StringTable.Get(15775);
            this.closeButton.Size = new System.Drawing.Size(82, 27);
            this.closeButton.TabIndex = 1;
            this.closeButton.Text = StringTable.Get(15792);
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.closeButton_Click);
            // 
            // toolTip
            // 
            this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // 
            // manageButton
            // 
            this.manageButton.Anchor = System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left;
            this.manageButton.Font = new System.Drawing.Font(StringTable.Get(15098), 9.75f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.manageButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.manageButton.Location = new System.Drawing.Point(12, 333);
            this.manageButton.Name = StringTable.Get(15801);
            this.manageButton.Size = new System.Drawing.Size(75, 27);
            this.manageButton.TabIndex = 1;
            this.manageButton.Text = StringTable.Get(15820);
            this.manageButton.UseVisualStyleBackColor = true;
            this.manageButton.Click += new System.EventHandler(this.manageButton_Click);
            // 
            // headerPanel
            // 
            this.headerPanel.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.headerPanel.Controls.Add(this.fileTextBox);
            this.headerPanel.Controls.Add(this.titleLabel);
            this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerPanel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.headerPanel.Location = new System.Drawing.Point(0, 0);
            this.headerPanel.Name = StringTable.Get(15837);
            this.headerPanel.Size = new System.Drawing.Size(570, 55);
            this.headerPanel.TabIndex = 5;
            // 
            // fileTextBox
            // 
            this.fileTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.fileTextBox.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.fileTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.fileTextBox.Location = new System.Drawing.Point(16, 35);
            this.fileTextBox.Name = StringTable.Get(15858);
            this.fileTextBox.ReadOnly = true;
            this.fileTextBox.Size = new System.Drawing.Size(549, 13);
            this.fileTextBox.TabIndex = 2;
            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font(StringTable.Get(15098), 12f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(163)));
            this.titleLabel.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.titleLabel.Location = new System.Drawing.Point(12, 8);
            this.titleLabel.Name = StringTable.Get(15881);
            this.titleLabel.Size = new System.Drawing.Size(181, 20);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = StringTable.Get(15894);
            // 
            // statusPanel
            // 
            this.statusPanel.BackColor = System.Drawing.SystemColors.Info;
            this.statusPanel.Controls.Add(this.statusLabel);
            this.statusPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.statusPanel.Location = new System.Drawing.Point(0, 392);
            this.statusPanel.Name = StringTable.Get(15931);
            this.statusPanel.Size = new System.Drawing.Size(570, 29);
            this.statusPanel.TabIndex = 6;
            // 
            // statusLabel
            // 
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.Location = new System.Drawing.Point(2, 8);
            this.statusLabel.Name = StringTable.Get(15944);
            this.statusLabel.Size = new System.Drawing.Size(549, 16);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = StringTable.Get(15963);
            // 
            // SignatureForm
            // 
            this.AcceptButton = this.signButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(570, 421);
            this.Controls.Add(this.statusPanel);
            this.Controls.Add(this.headerPanel);
            this.Controls.Add(this.appearanceGroupBox);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.manageButton);
            this.Controls.Add(this.signButton);
            this.Controls.Add(this.certificateGroupBox);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject(StringTable.Get(15980))));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(386, 460);
            this.Name = StringTable.Get(16001);
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = StringTable.Get(16022);
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SignatureForm_FormClosing);
            this.Shown += new System.EventHandler(this.SignatureForm_Shown);
            this.certificateGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.certificateStatusPictureBox)).EndInit();
            this.appearanceGroupBox.ResumeLayout(false);
            this.previewContainerPanel.ResumeLayout(false);
            this.signaturePreviewPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.signatureImagePictureBox)).EndInit();
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.statusPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
