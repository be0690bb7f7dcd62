/*
 * Lets the user pick a signing certificate from the current user's personal store, checks it in
 * the background, signs a temporary copy of the document with it, and sends the signed copy back
 * to the server. On first show, a remote file is downloaded into a temp file on transferWorker
 * while selecting the first certificate starts validationWorker, so both can run at once.
 * Whichever of the two finishes last calls SignDocument. SignDocument refuses to run while either
 * worker is busy or while isReady is false. transferWorker serves download and upload in turn:
 * each start attaches that stage's handlers, and its completion handler detaches them. The upload
 * outcome is reported through DialogResult, and the HTTP reply through UploadResponse.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Web;
using System.Windows.Forms;
using System.IO;
using System.Threading;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using Microsoft.Win32;
using VELTARA.PdfViewer;
namespace PdfSigning
{
    internal class SignFileForm : Form
    {

        /// <summary>
        /// Set only by ValidationWorker_ProgressChanged: true after a successful check, false after
        /// a failed one. SignDocument throws before touching any file while it is false.
        /// </summary>
        private bool isReady = false;
        #region Variables

        /// <summary>
        /// Set from the combo box on the UI thread and read by ValidationWorker_DoWork and
        /// SignDocument. TextChanged clears it to null when the combo text becomes empty.
        /// </summary>
        private CertificateInfo selectedCertificate;

        private AppSettings appSettings;
        /// <summary>
        /// The raw cookie header string; both transfer paths parse it into cookies, and the web
        /// service path also passes it through unchanged.
        /// </summary>
        private string cookieHeader;
        private string fileId;
        private bool isRemoteFile;
        /// <summary>
        /// Temp file holding the downloaded copy of a remote document; it is signed from here
        /// instead of filePath and deleted when the form closes.
        /// </summary>
        private string downloadedFilePath;
        /// <summary>
        /// Fresh temp file for each SignDocument call; the copy in it is signed in place and
        /// uploaded, and CleanUp deletes it afterwards.
        /// </summary>
        private string signedFilePath;
        /// <summary>
        /// Path of a local document or the server-side reference of a remote one; StartUpload cuts
        /// a local path down to its file name.
        /// </summary>
        private string filePath;
        /// <summary>
        /// Raw reply text from the HTTP upload path; it stays empty when the web service path is
        /// used.
        /// </summary>
        private string uploadResponse;
        private readonly BackgroundWorker validationWorker = new BackgroundWorker();
        /// <summary>
        /// Shared by download and upload; only one of the two stages can be attached at a time.
        /// </summary>
        private readonly BackgroundWorker transferWorker = new BackgroundWorker();
        #endregion

        /// <summary>
        /// fileId is sent only to the file web service. With isRemoteFile false, filePath is signed
        /// directly from disk and no download is made.
        /// </summary>
        public SignFileForm(string cookieHeader, string filePath, string fileId = "", bool isRemoteFile = false)
        {
            InitializeComponent();
            validationWorker.WorkerReportsProgress = true;
            validationWorker.WorkerSupportsCancellation = true;
            transferWorker.WorkerReportsProgress = true;
            transferWorker.WorkerSupportsCancellation = true;

            this.filePath = filePath;
            // The tooltip shows the full path in case it is longer than the read-only text box.
            toolTip.SetToolTip(filePathTextBox, this.filePath);
            toolTip.ToolTipIcon = ToolTipIcon.Info;
            filePathTextBox.Text = this.filePath;
            // The form starts in the not-ready state until a certificate has been validated.
            toolTip.SetToolTip(statusPictureBox, "Lỗi trang web. Thông tin để ký số chưa săn sàng.");
            toolTip.ToolTipIcon = ToolTipIcon.Warning;

            appSettings = new AppSettings();
            this.cookieHeader = cookieHeader;
            this.fileId = fileId;
            this.isRemoteFile = isRemoteFile;
            uploadResponse = "";
        }

        #region Properties
        public string CookieHeader
        {
            get { return cookieHeader; }
            set { cookieHeader = value; }
        }

        public string FilePath
        {
            get { return filePath; }
            set { filePath = value; }
        }

        public string UploadResponse
        {
            get { return uploadResponse; }
        }

        #endregion

        #region Sign Process

        /// <summary>
        /// Runs on the worker thread and reports every outcome through ReportProgress at 100, with
        /// no UserState, a string or an Exception as the state. It never sets e.Result, so
        /// ValidationWorker_ProgressChanged alone decides the ready state.
        /// </summary>
        private void ValidationWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            if (validationWorker.CancellationPending)
            {
                e.Cancel = true;
                validationWorker.ReportProgress(0, "The operation was cancelled");
                return;
            }
            try
            {
                if (selectedCertificate == null)
                    throw new Exception("Phải chọn chứng thư số để ký hồ sơ");

                // The validator is built per run from the certificate chosen at the time the
                // worker started.
                CertificateValidator validator = new CertificateValidator(selectedCertificate.Certificate, DateTime.Now, true, false, null);

                // Revocation, OCSP and extra CRL options come from the appSettings field, which
                // InfoButton_Click replaces after the settings dialog closes.
                validator.CheckRevocation = appSettings.CheckRevocation;
                validator.UseOcsp = appSettings.UseOcsp;
                validator.ExtraCrlPaths = appSettings.ExtraCrlPaths;
                if (appSettings.UseProxy)
                {
                    // The system-proxy branch changes WebRequest.DefaultWebProxy for the whole
                    // process instead of setting validator.Proxy. Default network credentials are
                    // added only when the system proxy carries none.
                    if (appSettings.UseSystemProxy)
                    {

                        IWebProxy systemProxy = WebRequest.GetSystemWebProxy();
                        if (systemProxy.Credentials == null)
                        {
                            systemProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                        }
                        WebRequest.DefaultWebProxy = systemProxy;

                    }
                    else
                        validator.Proxy = appSettings.Proxy;
                }
                // Every code listed here except RevocationNotChecked is a failure and is raised as an
                // exception, which the catch below reports. RevocationNotChecked and any code not
                // listed are treated as a successful check.
                switch (validator.Validate())
                {
                    case CertificateValidator.CertificateRevoked:
                        throw new Exception("Unknown error for sign process");
                    case CertificateValidator.StatusExpired:
                        throw new Exception("OCSP is unable to connect the server, please check internet connection or certificate authority.");
                    case CertificateValidator.StatusNotYetValid:
                        throw new Exception("Invalid Response format from OCSP. please check certificate authority and internet connection.");
                    case CertificateValidator.CrlDownloadFailed:
                        throw new Exception("certificate authority service not reachable, please check internet connection.");
                    case CertificateValidator.IntermediateRevoked:
                        throw new Exception("Your subscriber certificate has expired, the certificate authority cannot confirm validity of your certificate.");
                    case CertificateValidator.ChainBuildFailed:
                        throw new Exception("Unknown from CA-OCSP, Unable to verify the status of your certificate.");
                    case CertificateValidator.CrlNotValid:
                        throw new Exception("Your subscriber certificate matches a Certificate Revocation Entry, the certificate authority has identified it as no longer valid.");
                    case CertificateValidator.NoCrlUrl:
                        throw new Exception("Invalid message. This operation cannot continue. Please check your certificate for validity.");
                    case CertificateValidator.OcspStatusUnknown:
                        throw new Exception("Certificate Issuer and Responder's mismatched. This operation cannot continue.");
                    case CertificateValidator.RootNotTrusted:
                        throw new Exception("End of file reached, Please check the data and certificate that you are trying to sign.");
                    case CertificateValidator.RevocationNotChecked:
                        // This counts as success: ProgressChanged treats any string state as ready,
                        // and this message replaces the default ready text.
                        validationWorker.ReportProgress(100, "Chọn tập tin phải ký số và chọn thêm tập tin phải ký bên nếu có");
                        break;
                    // A null state makes ProgressChanged show its built-in ready text.
                    default:
                        validationWorker.ReportProgress(100);
                        break;
                }
            }
            catch (Exception exception)
            {
                // The exception object itself is sent as state so its Message can be shown in the
                // status label and tooltip.
                validationWorker.ReportProgress(100, exception);
            }
        }

        /// <summary>
        /// Runs on the UI thread. Only 100 is acted on, so the cancellation report at 0 changes
        /// nothing. A state that is neither null, a string nor an Exception leaves the UI as it
        /// was.
        /// </summary>
        private void ValidationWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 100)
            {
                if (e.UserState == null)
                {

                    toolTip.SetToolTip(statusPictureBox, "Thông tin trang web đã săn sàng để ký số");
                    toolTip.ToolTipIcon = ToolTipIcon.Info;


                    signButton.Enabled = true;
                    statusLabel.Text = "Thông tin trang web đã săn sàng để ký số";
                    statusPictureBox.Image = CryptoLib02.Properties.Resources.ok16;

                    signButton.Enabled = true;
                    isReady = true;
                }
                else
                {
                    // A string state counts as success but replaces the default ready text with
                    // that message.
                    if (e.UserState is string)
                    {
                        toolTip.SetToolTip(statusPictureBox, (string)e.UserState);
                        toolTip.ToolTipIcon = ToolTipIcon.Info;

                        signButton.Enabled = true;
                        statusLabel.Text = (string)e.UserState;
                        statusPictureBox.Image = CryptoLib02.Properties.Resources.ok16;


                        signButton.Enabled = true;
                        isReady = true;
                    }
                    else
                    {
                        if (e.UserState is Exception)
                        {
                            Exception error = e.UserState as Exception;
                            toolTip.SetToolTip(statusPictureBox, error.Message);
                            toolTip.ToolTipIcon = ToolTipIcon.Warning;

                            signButton.Enabled = false;
                            // The error message is appended to a fixed prefix, and the full text
                            // is also set as the label's tooltip because the label truncates with
                            // an ellipsis.
                            statusLabel.Text = "Lỗi cập nhật thông tin tự bản. Vui lòng thử lại sau." + error.Message;
                            toolTip.SetToolTip(statusLabel, statusLabel.Text);
                            toolTip.ToolTipIcon = ToolTipIcon.Warning;

                            statusPictureBox.Image = CryptoLib02.Properties.Resources.alert2;
                            isReady = false;
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Detaching the handlers here matters because StartValidation attaches them again on every
        /// run; without this, each handler would fire once more per previous run. The sign attempt
        /// always follows, even after a failed check. In that case SignDocument throws at its
        /// isReady test, shows the error and deletes its temp file.
        /// </summary>
        private void ValidationWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            certificateComboBox.Enabled = true;
            validationWorker.DoWork -= ValidationWorker_DoWork;
            validationWorker.ProgressChanged -= ValidationWorker_ProgressChanged;
            validationWorker.RunWorkerCompleted -= ValidationWorker_RunWorkerCompleted;

            // Called after every validation. When a download is still running, SignDocument only
            // sets a status message and returns, and the download's completion makes the real
            // attempt.
            SignButton_Click(null, null);
        }

        /// <summary>
        /// The IsBusy guard keeps a second selection change from starting an overlapping run.
        /// Completion events are posted through the UI message loop, so the UI changes after
        /// RunWorkerAsync happen before any of them can run.
        /// </summary>
        private void StartValidation()
        {
            if (validationWorker.IsBusy)
                return;
            Application.DoEvents();
            validationWorker.DoWork += ValidationWorker_DoWork;
            validationWorker.ProgressChanged += ValidationWorker_ProgressChanged;
            validationWorker.RunWorkerCompleted += ValidationWorker_RunWorkerCompleted;
            validationWorker.RunWorkerAsync();
            statusPictureBox.Image = CryptoLib02.Properties.Resources.loading2;
            statusLabel.Text = "Đang khởi tạo";
            signButton.Enabled = false;
            // The combo box stays disabled until the worker completes, so the certificate cannot
            // change during a check.
            certificateComboBox.Enabled = false;

        }
        #endregion

        /// <summary>
        /// Rebuilds the list from scratch on each call, including each time the drop-down opens, so
        /// certificates added while the form is open appear. Example: usage
        /// DigitalSignature|NonRepudiation is listed, while DigitalSignature alone is skipped.
        /// </summary>
        private void LoadCertificates()
        {
            certificateComboBox.Items.Clear();
            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (X509Certificate2 appDigitalSignature in store.Certificates)
            {
                CertificateInfo item = new CertificateInfo(appDigitalSignature);
                if ((item.KeyUsages & X509KeyUsageFlags.NonRepudiation) != 0)
                {
                    int value = certificateComboBox.Items.Add(item);
                }
            }
            store.Close();
        }

        /// <summary>
        /// Path.GetTempFileName creates an empty file at once, and the worker later overwrites it
        /// with the downloaded bytes.
        /// </summary>
        private void StartDownload()
        {
            Cursor = Cursors.WaitCursor;
            if (transferWorker.IsBusy)
            {
                transferWorker.CancelAsync();
            }
            while (transferWorker.CancellationPending)
            {
                Thread.Sleep(100);
            }
            downloadedFilePath = Path.GetTempFileName();
            statusLabel.Text = "Đang tải tài liệu";
            // These handlers are removed again in DownloadWorker_RunWorkerCompleted, which leaves
            // transferWorker free for the upload stage.
            transferWorker.DoWork += DownloadWorker_DoWork;
            transferWorker.ProgressChanged += DownloadWorker_ProgressChanged;
            transferWorker.RunWorkerCompleted += DownloadWorker_RunWorkerCompleted;
            transferWorker.RunWorkerAsync();
        }

        #region Test Download Upload data

        /// <summary>
        /// Two transport paths chosen by UseHttpTransfer: a plain HTTP download with cookies parsed
        /// from the header, or the file web service with its own cookie container. Either way, a
        /// null payload counts as a failure.
        /// </summary>
        private void DownloadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                // A fresh AppSettings instance is read here instead of the appSettings field.
                AppSettings settings = new AppSettings();
                if (settings.UseHttpTransfer)
                {
                    transferWorker.ReportProgress(10);
                    VELTARA.Service.HttpFileUpload httpFileUpload = new VELTARA.Service.HttpFileUpload();
                    CookieCollection cookies = new CookieCollection();
                    if (!String.IsNullOrEmpty(cookieHeader))
                    {
                        // The parse result is ignored on this path, so an unparsable header leaves
                        // the cookie collection empty.
                        AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(cookieHeader, out cookies);
                    }
                    byte[] data = httpFileUpload.Download(filePath, cookies);
                    transferWorker.ReportProgress(50);
                    if (data == null)
                    {
                        throw new Exception("Tài liệu gốc lỗi. Vui lòng liên hệ nhà cung cấp để biết chi tiết thông báo.");
                    }
                    File.WriteAllBytes(downloadedFilePath, data);
                    e.Result = null;
                }
                else
                {
                    string serviceUrl = settings.FileServiceUrl;
                    transferWorker.ReportProgress(10);
                    VELTARA.Service.FileWebService fileService = new VELTARA.Service.FileWebService();
                    // The URL is set before the cookies are added, because the cookie container
                    // binds them to fileService.Url.
                    if (!String.IsNullOrEmpty(serviceUrl))
                    {

                        fileService.Url = serviceUrl;
                    }

                    if (!String.IsNullOrEmpty(cookieHeader))
                    {
                        System.Net.CookieCollection cookies = new System.Net.CookieCollection();
                        // Cookies are attached only when parsing succeeds; otherwise the service
                        // call goes out with no cookie container.
                        if (AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(cookieHeader, out cookies))
                        {
                            fileService.CookieContainer = new System.Net.CookieContainer();
                            fileService.CookieContainer.Add(new System.Uri(fileService.Url), cookies);
                        }
                    }


                    byte[] data = fileService.Download(
                        cookieHeader,
                        filePath,
                        this.fileId
                    );

                    transferWorker.ReportProgress(50);
                    if (data == null)
                    {
                        throw new Exception("Tài liệu gốc lỗi. Vui lòng liên hệ nhà cung cấp để biết chi tiết thông báo.");
                    }
                    File.WriteAllBytes(downloadedFilePath, data);
                    e.Result = null;
                }
                transferWorker.ReportProgress(100);
            }
            catch (Exception ex)
            {
                transferWorker.ReportProgress(100, ex);
                e.Result = ex;
            }
        }

        /// <summary>
        /// Percent 10 drops TopMost while the transfer starts, and 50 restores it once data has
        /// arrived. Every value from 0 to 100 is shown, so a failure, reported at 100, also shows
        /// 100%.
        /// </summary>
        private void DownloadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 10)
            {
                TopMost = false;
            }
            else if (e.ProgressPercentage == 50)
            {
                TopMost = true;
            }
            if (e.ProgressPercentage >= 0 &&
                e.ProgressPercentage <= 100)
            {
                statusLabel.Text = string.Format("Đang tải tài liệu: {0}%", e.ProgressPercentage);
            }
        }

        private void DownloadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Cursor = Cursors.AppStarting;
            transferWorker.DoWork -= DownloadWorker_DoWork;
            transferWorker.ProgressChanged -= DownloadWorker_ProgressChanged;
            transferWorker.RunWorkerCompleted -= DownloadWorker_RunWorkerCompleted;
            // If Result is not an Exception, error is null, and the exception that follows is
            // caught and reported in its place.
            if (e.Result != null)
            {
                try
                {
                    Exception error = e.Result as Exception;
                    ErrorLogger.Log(error);
                    MessageBox.Show("Không tải được tài liệu gốc. Vui lòng thử lại. " + error.Message, "Thông báo");
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex);
                    MessageBox.Show("Không tải được tài liệu gốc. Vui lòng thử lại. " + ex.Message, "Thông báo");
                }
                DeleteDownloadedFile();
                // After a failed download there is nothing to sign, so the form closes.
                Close();
            }
            else if (e.Cancelled)
            {
                statusLabel.Text = @"Thao tác bị hủy bỏ.";
                MessageBox.Show(@"Thao tác bị hủy bỏ.", "Thông báo");
                DeleteDownloadedFile();
                DialogResult = DialogResult.Cancel;
            }
            else if (e.Error != null)
            {
                DeleteDownloadedFile();
                ErrorLogger.Log(e.Error);
                statusLabel.Text = @"Lỗi trong quá trình thực hiện thao tác: " + e.Error.Message;
                MessageBox.Show("Lỗi trong quá trình thực hiện thao tác: " + e.Error.Message, "Thông báo");
                DialogResult = DialogResult.Abort;
            }
            else
            {
                try
                {
                    // A successful download goes straight into signing. This is the sign attempt
                    // that counts when validation has already finished.
                    SignDocument();
                    TopMost = true;
                    Activate();
                }
                catch (Exception ex)
                {
                    TopMost = false;
                    DeleteDownloadedFile();
                    MessageBox.Show("Không thể mở tập tin để ký số: " + ex.Message, "Thông báo");

                    Close();
                }
            }
        }

        private void DeleteDownloadedFile()
        {
            if (File.Exists(downloadedFilePath))
            {
                File.Delete(downloadedFilePath);
            }
        }
        #endregion

        #region Test Download Update data

        /// <summary>
        /// The handlers are removed again in UploadWorker_RunWorkerCompleted. Dropping TopMost here
        /// keeps the form from covering other windows while the upload runs.
        /// </summary>
        private void StartUpload()
        {
            Cursor = Cursors.WaitCursor;
            TopMost = false;
            if (transferWorker.IsBusy)
            {
                transferWorker.CancelAsync();
            }
            while (transferWorker.CancellationPending)
            {
                Thread.Sleep(100);
            }
            // Example: a local path such as C:\docs\a.pdf becomes a.pdf, so FilePath returns only
            // the name afterwards; a remote reference stays as given.
            if (!isRemoteFile)
                filePath = Path.GetFileName(filePath);
            statusLabel.Text = "Đang gửi tài liệu";
            transferWorker.DoWork += UploadWorker_DoWork;
            transferWorker.ProgressChanged += UploadWorker_ProgressChanged;
            transferWorker.RunWorkerCompleted += UploadWorker_RunWorkerCompleted;
            transferWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Every branch deletes the signed temp copy. Setting DialogResult closes the form when it
        /// is shown modally, with OK only after a confirmed upload.
        /// </summary>
        private void UploadWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Cursor = Cursors.AppStarting;
            TopMost = true;
            transferWorker.DoWork -= UploadWorker_DoWork;
            transferWorker.ProgressChanged -= UploadWorker_ProgressChanged;
            transferWorker.RunWorkerCompleted -= UploadWorker_RunWorkerCompleted;
            if (e.Result != null)
            {
                try
                {
                    Exception error = e.Result as Exception;
                    ErrorLogger.Log(error);
                    MessageBox.Show("Không tải được tài liệu gốc. Vui lòng thử lại. " + error.Message, "Thông báo");
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex);
                    MessageBox.Show("Không tải được tài liệu gốc. Vui lòng thử lại. " + ex.Message, "Thông báo");
                }

                CleanUp();
                Close();
            }
            else if (e.Cancelled)
            {
                statusLabel.Text = @"Thao tác bị hủy bỏ.";
                MessageBox.Show(@"Thao tác bị hủy bỏ.", "Thông báo");
                CleanUp();
                DialogResult = DialogResult.Cancel;
            }
            else if (e.Error != null)
            {
                CleanUp();
                ErrorLogger.Log(e.Error);
                statusLabel.Text = "Lỗi trong quá trình thực hiện thao tác: " + e.Error.Message;
                MessageBox.Show("Lỗi trong quá trình thực hiện thao tác: " + e.Error.Message, "Thông báo");
                DialogResult = DialogResult.Abort;
            }
            else
            {
                CleanUp();
                DialogResult = DialogResult.OK;
            }
        }

        private void UploadWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 10)
            {
                TopMost = false;
            }
        }

        /// <summary>
        /// On the HTTP path the reply is parsed as JSON, and its upload flag decides success. The
        /// reply is kept in uploadResponse, whether or not it reports success. The web service path
        /// reads the signed bytes and relies on the service's boolean return. Either failure
        /// becomes an exception in e.Result, as in the download.
        /// </summary>
        private void UploadWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                transferWorker.ReportProgress(10);
                AppSettings settings = new AppSettings();
                if (settings.UseHttpTransfer)
                {
                    string uploadUrl = settings.HttpUploadUrl;
                    // The upload is named with Path.GetFileName(filePath), so a remote reference
                    // with directories is also sent as its bare name.
                    uploadResponse = VELTARA.Service.HttpFileUpload.HttpUploadFile(uploadUrl, signedFilePath, Path.GetFileName(filePath), "FileData", "application/x-www-form-urlencoded", null, cookieHeader);
                    var uploadResult = Newtonsoft.Json.JsonConvert.DeserializeObject<VELTARA.Service.UploadResult>(uploadResponse);
                    if (uploadResult.upload)
                    {
                        e.Result = null;
                        transferWorker.ReportProgress(100);
                    }
                    else
                    {
                        throw new Exception("Không thể tải tập tin lên hệ hống. Vui lòng thử lại.");
                    }

                }
                else
                {
                    string serviceUrl = settings.FileServiceUrl;
                    VELTARA.Service.FileWebService fileService = new VELTARA.Service.FileWebService();
                    if (!String.IsNullOrEmpty(serviceUrl))
                    {
                        
                        fileService.Url = serviceUrl;
                    }

                    if (!String.IsNullOrEmpty(cookieHeader))
                    {
                        System.Net.CookieCollection cookies = new System.Net.CookieCollection();
                        // Same cookie setup as the download path: the URL is set first, and
                        // cookies are added only when parsing succeeds.
                        if (AppService.Extensions.HttpCookieExtension.GetHttpCookiesFromHeader(cookieHeader, out cookies))
                        {
                            fileService.CookieContainer = new System.Net.CookieContainer();
                            fileService.CookieContainer.Add(new System.Uri(fileService.Url), cookies);
                        }
                    }


                    var signedContent = File.ReadAllBytes(signedFilePath);
                    var uploaded = fileService.Upload(cookieHeader, Path.GetFileName(filePath), this.fileId, signedContent);
                    if (uploaded)
                    {
                        e.Result = null;
                        transferWorker.ReportProgress(100);
                    }
                    else
                    {
                        throw new Exception("Không thể tải tập tin lên hệ hống. Vui lòng thử lại.");
                    }
                }
            }
            catch (Exception ex)
            {
                transferWorker.ReportProgress(100, ex);
                e.Result = ex;
            }
        }

        #endregion

        /// <summary>
        /// Only the signed temp copy is removed here; the downloaded copy stays until the form
        /// closes.
        /// </summary>
        private void CleanUp()
        {
            this.DeleteSignedFile();
        }

        private void ShowSendingStatus()
        {
            statusLabel.Text = "Đang gửi tài liệu";
        }

        private void DeleteSignedFile()
        {
            if (File.Exists(signedFilePath))
            {
                File.Delete(signedFilePath);
            }
        }

        private string GetUniqueFileName(string path)
        {
            int number = 1;
            string directory = Path.GetDirectoryName(path);
            string extension = Path.GetExtension(path);
            string fileName = Path.GetFileNameWithoutExtension(path);
            if (!ErrorLogger.SupportedExtensions.Contains(extension.ToLower()+".html"))
            {
                extension = ".htm";
            }
            string uniqueName = string.Format(@"{0}\{1}({2}){3}", new object[]
            {
                directory,
                fileName,
                number.ToString(),
                extension
            });
            while (File.Exists(uniqueName))
            {
                number++;
                uniqueName = string.Format(@"{0}\{1}({2}){3}", new object[]
                {
                    directory,
                    fileName,
                    number.ToString(),
                    extension
                });
            }
            return uniqueName;
        }

        /// <summary>
        /// Choosing a certificate always starts a validation, and a successful validation then
        /// leads on to signing and upload.
        /// </summary>
        private void CertificateComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (certificateComboBox.SelectedItem == null)
            {
                return;
            }
            selectedCertificate = certificateComboBox.SelectedItem as CertificateInfo;
            statusPictureBox.Image = CryptoLib02.Properties.Resources.loading2;
            StartValidation();
        }

        /// <summary>
        /// With DropDownList style the text empties only when no item is selected. Clearing the
        /// certificate here makes a later validation fail with the "must choose" message.
        /// </summary>
        private void CertificateComboBox_TextChanged(object sender, EventArgs e)
        {
            if (String.IsNullOrEmpty(certificateComboBox.Text))
            {
                selectedCertificate = null;
                statusPictureBox.Image = CryptoLib02.Properties.Resources.alert2;

                toolTip.SetToolTip(statusPictureBox, "Lỗi trang web. Thông tin để ký số chưa săn sàng.");
                toolTip.ToolTipIcon = ToolTipIcon.Warning;
               
                statusLabel.Text = "Lỗi trang web. Thông tin để ký số chưa săn sàng.";
            }
        }

        /// <summary>
        /// The download starts before the certificate list is loaded. Setting index 0 raises
        /// SelectedIndexChanged, which starts validation alongside the download. With no usable
        /// certificates the index stays -1, so no validation starts.
        /// </summary>
        private void SignFileForm_Shown(object sender, EventArgs e)
        {
            if (isRemoteFile)
            {
                StartDownload();
            }
            LoadCertificates();
            certificateComboBox.SelectedIndex = ((certificateComboBox.Items.Count == 0) ? -1 : 0);
        }

        private void CertificateComboBox_DropDown(object sender, EventArgs e)
        {
            LoadCertificates();
        }

        /// <summary>
        /// The dialog may change settings, so a new AppSettings is created afterwards for later
        /// validations.
        /// </summary>
        private void InfoButton_Click(object sender, EventArgs e)
        {
            SignatureForm2 ofViewCert = new SignatureForm2();
            ofViewCert.ShowDialog();
            appSettings = new AppSettings();
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            base.Close();
        }

        private void SignFileForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // The downloaded copy of a remote file is only this form's.
            DeleteDownloadedFile();
        }

        /// <summary>
        /// Both IsBusy guards stop a second run while a check or transfer is in progress. They also
        /// stop a repeated Sign click during upload, because the finally block turns the button
        /// back on right away. The original or downloaded file is never modified: it is copied over
        /// the new empty temp file, and only that copy is signed before the upload starts.
        /// </summary>
        private void SignDocument()
        {
            if (validationWorker.IsBusy)
            {
                statusLabel.Text = "Lỗi trang web. Vui lòng tải lại. Có lỗi khi xác tài liệu cho việc ký số";
                return;
            }
            if (transferWorker.IsBusy)
            {
                statusLabel.Text = "Lỗi trang web. Vui lòng tải lại. Có lỗi khi tải hoặc ký tài liệu";
                return;
            }
            TopMost = false;
            signButton.Enabled = false;
            string path = (isRemoteFile) ? downloadedFilePath : filePath;
            signedFilePath = Path.GetTempFileName();

            try
            {
                Cursor = Cursors.WaitCursor;
                statusLabel.Text = "Đang xử lý hồ sơ để ký số";
                if (!isReady)
                {
                    // The readiness test sits inside the try so that a failed or missing
                    // validation also goes through the catch, and CleanUp removes the temp file
                    // created just above.
                    throw new Exception("Lỗi trang web. Quá trình tải tài liệu đã thất bại.");
                }
                // Overwrite must be true because Path.GetTempFileName has already created the
                // target file.
                File.Copy(path, signedFilePath, true);
                DocumentSigner documentSigner = new DocumentSigner(signedFilePath, selectedCertificate.Certificate);
                documentSigner.Sign();
                statusLabel.Text = "Đã xử lý xong hồ sơ";
                Thread.Sleep(100);
                StartUpload();
            }
            catch (Exception ex)
            {
                
                statusLabel.Text = string.Format(@"Lỗi trong quá trình thao tác: {0}", ex.Message);

                toolTip.SetToolTip(
                    statusLabel,
                    statusLabel.Text);

                toolTip.ToolTipIcon = ToolTipIcon.Warning;
                

                ErrorLogger.Log(ex);
                CleanUp();
            }
            finally
            {
                Cursor = Cursors.Default;
                signButton.Enabled = true;
                TopMost = true;
                Activate();
            }
        }

        /// <summary>
        /// Also called with null arguments from ValidationWorker_RunWorkerCompleted; neither
        /// argument is used.
        /// </summary>
        private void SignButton_Click(object sender, EventArgs e)
        {
            SignDocument();
        }

        #region Windows Form Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// TopMost starts true, and the transfer handlers switch it off and on. AcceptButton makes
        /// Enter trigger signing. DropDownList style limits the combo to loaded certificates.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignFileForm));
            this.statusPanel = new System.Windows.Forms.Panel();
            this.statusLabel = new System.Windows.Forms.Label();
            this.toolTip = new System.Windows.Forms.ToolTip(this.components);
            this.statusPictureBox = new System.Windows.Forms.PictureBox();
            this.headerPanel = new System.Windows.Forms.Panel();
            this.hintLabel = new System.Windows.Forms.Label();
            this.filePathTextBox = new System.Windows.Forms.TextBox();
            this.titleLabel = new System.Windows.Forms.Label();
            this.cancelButton = new System.Windows.Forms.Button();
            this.infoButton = new System.Windows.Forms.Button();
            this.certificateComboBox = new System.Windows.Forms.ComboBox();
            this.signButton = new System.Windows.Forms.Button();
            this.certificateGroupBox = new System.Windows.Forms.GroupBox();
            this.statusPanel.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).BeginInit();
            this.headerPanel.SuspendLayout();
            this.certificateGroupBox.SuspendLayout();
            this.SuspendLayout();
            // statusPanel
            this.statusPanel.BackColor = System.Drawing.SystemColors.Info;
            this.statusPanel.Controls.Add(this.statusLabel);
            this.statusPanel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.statusPanel.Location = new System.Drawing.Point(0, 256);
            this.statusPanel.Name = "panel1";
            this.statusPanel.Size = new System.Drawing.Size(570, 29);
            this.statusPanel.TabIndex = 14;
            // statusLabel
            this.statusLabel.AutoEllipsis = true;
            this.statusLabel.Location = new System.Drawing.Point(13, 8);
            this.statusLabel.Name = "label7";
            this.statusLabel.Size = new System.Drawing.Size(373, 16);
            this.statusLabel.TabIndex = 0;
            this.statusLabel.Text = "Sẵn sàng cho thao tác";
            // toolTip
            this.toolTip.ToolTipIcon = System.Windows.Forms.ToolTipIcon.Info;
            // statusPictureBox
            this.statusPictureBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.statusPictureBox.Image = global::CryptoLib02.Properties.Resources.alert2;
            this.statusPictureBox.Location = new System.Drawing.Point(497, 26);
            this.statusPictureBox.Name = "pictureBox1";
            this.statusPictureBox.Size = new System.Drawing.Size(24, 24);
            this.statusPictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.statusPictureBox.TabIndex = 2;
            this.statusPictureBox.TabStop = false;
            this.toolTip.SetToolTip(this.statusPictureBox, "Thông tin trang web đã săn sàng để ký số.");
            // headerPanel
            this.headerPanel.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.headerPanel.Controls.Add(this.hintLabel);
            this.headerPanel.Controls.Add(this.filePathTextBox);
            this.headerPanel.Controls.Add(this.titleLabel);
            this.headerPanel.Dock = System.Windows.Forms.DockStyle.Top;
            this.headerPanel.ForeColor = System.Drawing.SystemColors.ControlLightLight;
            this.headerPanel.Location = new System.Drawing.Point(0, 0);
            this.headerPanel.Name = "panel3";
            this.headerPanel.Size = new System.Drawing.Size(570, 55);
            this.headerPanel.TabIndex = 13;
            // hintLabel
            this.hintLabel.AutoSize = true;
            this.hintLabel.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.hintLabel.Location = new System.Drawing.Point(13, 35);
            this.hintLabel.Name = "label13";
            this.hintLabel.Size = new System.Drawing.Size(380, 13);
            this.hintLabel.TabIndex = 3;
            this.hintLabel.Text = "Hiển thị tên của tài liệu được chọn bên dưới (kiểm tra tên chính xác trước khi ký)" +
    ".";
            // filePathTextBox
            this.filePathTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.filePathTextBox.BackColor = System.Drawing.SystemColors.ActiveCaption;
            this.filePathTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.filePathTextBox.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.filePathTextBox.Location = new System.Drawing.Point(16, 35);
            this.filePathTextBox.Name = "textBox1";
            this.filePathTextBox.ReadOnly = true;
            this.filePathTextBox.Size = new System.Drawing.Size(549, 13);
            this.filePathTextBox.TabIndex = 2;
            // titleLabel
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font("Arial", 12F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(163)));
            this.titleLabel.ForeColor = System.Drawing.SystemColors.ActiveCaptionText;
            this.titleLabel.Location = new System.Drawing.Point(12, 8);
            this.titleLabel.Name = "label1";
            this.titleLabel.Size = new System.Drawing.Size(242, 20);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "Tài liệu để ký số";
            // cancelButton
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cancelButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.cancelButton.Location = new System.Drawing.Point(479, 212);
            this.cancelButton.Name = "button2";
            this.cancelButton.Size = new System.Drawing.Size(75, 31);
            this.cancelButton.TabIndex = 8;
            this.cancelButton.Text = "Hủy bỏ";
            this.cancelButton.UseVisualStyleBackColor = true;
            this.cancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // infoButton
            this.infoButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.infoButton.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.infoButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.infoButton.Location = new System.Drawing.Point(16, 212);
            this.infoButton.Name = "button3";
            this.infoButton.Size = new System.Drawing.Size(88, 31);
            this.infoButton.TabIndex = 9;
            this.infoButton.Text = "Thông tin";
            this.infoButton.UseVisualStyleBackColor = true;
            this.infoButton.Click += new System.EventHandler(this.InfoButton_Click);
            // certificateComboBox
            this.certificateComboBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.certificateComboBox.BackColor = System.Drawing.SystemColors.Control;
            this.certificateComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.certificateComboBox.FormattingEnabled = true;
            this.certificateComboBox.Location = new System.Drawing.Point(11, 29);
            this.certificateComboBox.Name = "comboBox1";
            this.certificateComboBox.Size = new System.Drawing.Size(480, 21);
            this.certificateComboBox.TabIndex = 0;
            this.certificateComboBox.DropDown += new System.EventHandler(this.CertificateComboBox_DropDown);
            this.certificateComboBox.SelectedIndexChanged += new System.EventHandler(this.CertificateComboBox_SelectedIndexChanged);
            this.certificateComboBox.TextChanged += new System.EventHandler(this.CertificateComboBox_TextChanged);
            // signButton
            this.signButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.signButton.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.signButton.ImageAlign = System.Drawing.ContentAlignment.MiddleLeft;
            this.signButton.Location = new System.Drawing.Point(215, 212);
            this.signButton.Name = "button1";
            this.signButton.Size = new System.Drawing.Size(132, 31);
            this.signButton.TabIndex = 10;
            this.signButton.Text = "Ký số và Tải lên";
            this.signButton.UseVisualStyleBackColor = true;
            this.signButton.Click += new System.EventHandler(this.SignButton_Click);
            // certificateGroupBox
            this.certificateGroupBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.certificateGroupBox.Controls.Add(this.statusPictureBox);
            this.certificateGroupBox.Controls.Add(this.certificateComboBox);
            this.certificateGroupBox.Font = new System.Drawing.Font("Arial", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.certificateGroupBox.Location = new System.Drawing.Point(16, 78);
            this.certificateGroupBox.Name = "groupBox3";
            this.certificateGroupBox.Size = new System.Drawing.Size(538, 67);
            this.certificateGroupBox.TabIndex = 7;
            this.certificateGroupBox.TabStop = false;
            this.certificateGroupBox.Text = "Danh sách chứng thư số";
            // SignFileForm
            this.AcceptButton = this.signButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(570, 285);
            this.Controls.Add(this.statusPanel);
            this.Controls.Add(this.headerPanel);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.infoButton);
            this.Controls.Add(this.signButton);
            this.Controls.Add(this.certificateGroupBox);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(386, 294);
            this.Name = "SignFileForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "Chọn chứng thư số ký";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.SignFileForm_FormClosing);
            this.Shown += new System.EventHandler(this.SignFileForm_Shown);
            this.statusPanel.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.statusPictureBox)).EndInit();
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.certificateGroupBox.ResumeLayout(false);
            this.ResumeLayout(false);


        }

        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.Panel statusPanel;

        private System.Windows.Forms.Label statusLabel;

        private System.Windows.Forms.ToolTip toolTip;

        private System.Windows.Forms.PictureBox statusPictureBox;

        private System.Windows.Forms.Panel headerPanel;

        private System.Windows.Forms.TextBox filePathTextBox;

        private System.Windows.Forms.Label titleLabel;

        private System.Windows.Forms.Button cancelButton;

        private System.Windows.Forms.Button infoButton;

        /// <summary>
        /// Holds CertificateInfo items; only certificates whose key usage includes NonRepudiation
        /// are added.
        /// </summary>
        private System.Windows.Forms.ComboBox certificateComboBox;

        private System.Windows.Forms.Button signButton;

        private System.Windows.Forms.GroupBox certificateGroupBox;

        private System.Windows.Forms.Label hintLabel;


        #endregion
    }
}
