/*
 * Downloads a signed file or opens a local one, checks its signatures, and shows the result as a
 * tree with an overall status icon. When the form is first shown it either checks _filePath
 * directly or, if _tryDecompress is set, calls Analyze to download the file to a temp path on a
 * BackgroundWorker. The worker reports progress 10, 50 and 100, which toggle TopMost and update
 * the status label. When the worker completes, the completion handler unhooks the worker events,
 * handles failure or cancellation, and otherwise calls CheckSignedFile and deletes the temp file.
 * CheckSignedFile builds one root node per signature, holding its signature status, its
 * certificate-validation result, and its signing details.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Windows.Forms;
using AppService.Extensions;
using CryptoLib02.Properties;
using VELTARA.Service;

namespace PdfSigning
{
    /// <summary>
    /// A fixed-size dialog that is TopMost by default and holds at most one temp file at a time,
    /// created by Analyze and removed by ClearTempFile.
    /// </summary>
    internal class SignatureCheckForm : Form
    {
        /// <summary>
        /// Created once in the constructor; CheckSignedFile reads the revocation, OCSP, CRL and
        /// proxy options from it for every signature it validates.
        /// </summary>
        AppSettings _settings;
        
        /// <summary>
        /// Runs the download off the UI thread; its event handlers are attached for each Analyze
        /// call and detached again in the completion handler.
        /// </summary>
        BackgroundWorker _downloadFileBackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Raw cookie header text, parsed into cookies for either download route and also passed
        /// as-is to the web-service download.
        /// </summary>
        string _cookieHeader;
        /// <summary>
        /// Source location of the file: the download address when _tryDecompress is set, otherwise
        /// the path that CheckSignedFile reads directly.
        /// </summary>
        string _filePath;
        string _fileName;
        /// <summary>
        /// Chooses both the download path in the Shown handler and whether CheckSignedFile reads
        /// the temp copy or _filePath.
        /// </summary>
        bool _tryDecompress;
        /// <summary>
        /// Null until Analyze assigns a fresh temp file; the download writes to it and
        /// ClearTempFile deletes it.
        /// </summary>
        string _tempFilePath;
        /// <summary>
        /// Set to empty in the constructor and only exposed read-only through DownloadMessage.
        /// </summary>
        string _downloadMessage;

        private IContainer components = null;
        private Panel panel1;
        private Button btnCancel;
        private Label lblFileInfo;
        private Label lblStatus;
        private GroupBox groupBox1;
        private PictureBox pictureBox1;
        private GroupBox groupBox2;
        private TreeView treeView1;
        private ImageList imageList1;

        /// <summary>
        /// The fileName argument is optional and defaults to empty; it is only used by the
        /// web-service download. The window title and the file label are filled from format
        /// resources using the file name and the full path.
        /// </summary>
        public SignatureCheckForm(string cookieHeader, string filePath, string fileName = "", bool tryDecompress = false)
        {
            InitializeComponent();
            _settings = new AppSettings();

            _filePath = filePath;
            _cookieHeader = cookieHeader;
            _fileName = fileName;
            _tryDecompress = tryDecompress;

            _downloadMessage = string.Empty;
            // Progress reporting must be enabled here, or the ReportProgress calls in
            // BackgroundWorker1DoWork would throw InvalidOperationException.
            this._downloadFileBackgroundWorker.WorkerReportsProgress = true;
            this._downloadFileBackgroundWorker.WorkerSupportsCancellation = true;

            this.Text = string.Format(Resources.CN03, Path.GetFileName(filePath));
            lblFileInfo.Text = string.Format(Resources.CN04, filePath);
        }

        public string CookieHeader
        {
            get { return _cookieHeader; ; }
            set { _cookieHeader = value; }
        }

        public string DownloadMessage
        {
            get { return _downloadMessage; }
        }

        public string SourceUrl
        {
            get { return _filePath; }
            set { _filePath = value; }
        }

        /// <summary>
        /// Starts an asynchronous download of _filePath into a new temp file; the result is handled
        /// by BackgroundWorker1RunWorkerCompleted.
        /// </summary>
        private void Analyze()
        {
            Cursor = Cursors.WaitCursor;
            // If a previous run is still busy, cancellation is requested and the UI thread sleeps
            // in 100 ms steps while CancellationPending stays true.
            if (_downloadFileBackgroundWorker.IsBusy)
            {
                _downloadFileBackgroundWorker.CancelAsync();
                while (_downloadFileBackgroundWorker.CancellationPending)
                {
                    System.Threading.Thread.Sleep(100);
                }
            }
            // GetTempFileName creates an empty file on disk, so ClearTempFile has something to
            // delete even if the download fails before writing.
            _tempFilePath = Path.GetTempFileName();
            lblStatus.Text = Resources.CN05;
            // Handlers are added on every call and removed on completion, so each run has exactly
            // one copy of each handler attached.
            this._downloadFileBackgroundWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker1DoWork);
            this._downloadFileBackgroundWorker.ProgressChanged += new System.ComponentModel.ProgressChangedEventHandler(this.BackgroundWorker1ProgressChanged);
            this._downloadFileBackgroundWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker1RunWorkerCompleted);
            this._downloadFileBackgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Runs on the worker thread and never throws: success leaves e.Result null, and any
        /// exception is stored in e.Result for the completion handler to read. Progress 10 marks
        /// the start of the transfer and 50 marks that data has arrived.
        /// </summary>
        private void BackgroundWorker1DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                AppSettings settings = new AppSettings();
                // The UseHttpTransfer setting picks the download route: a plain HTTP download with
                // cookies parsed from the header, or the FileWebService endpoint.
                if (settings.UseHttpTransfer)
                {
                    _downloadFileBackgroundWorker.ReportProgress(10);
                    HttpFileUpload client = new HttpFileUpload();

                    System.Net.CookieCollection collection = new System.Net.CookieCollection();
                    if (!String.IsNullOrEmpty(_cookieHeader))
                    {
                        // Any cookies parsed from the header replace the empty collection through
                        // the out parameter; the bool result is not checked on this route.
                        _cookieHeader.GetHttpCookiesFromHeader(out collection);
                    }

                    byte[] fileData = client.Download(_filePath, collection);
                    _downloadFileBackgroundWorker.ReportProgress(50);
                    if (fileData == null)
                    {
                        // A null download is turned into an exception so that it reaches the same
                        // e.Result error path as a transport failure.
                        throw new Exception(Resources.CN06);
                    }
                    File.WriteAllBytes(_tempFilePath, fileData);
                    e.Result = null;// Success
                }
                else
                {
                    string serviceUrl = settings.FileServiceUrl;
                    _downloadFileBackgroundWorker.ReportProgress(10);
                    FileWebService service = new FileWebService();
                    // An empty FileServiceUrl keeps the service's default Url, which new
                    // Uri(service.Url) below then relies on.
                    if (!string.IsNullOrEmpty(serviceUrl))
                    {
                        service.Url = serviceUrl;
                    }

                    if (!String.IsNullOrEmpty(_cookieHeader))
                    {
                        // Cookies are attached only when parsing succeeds, and they are scoped to
                        // the service URI, so they are sent only to that host.
                        System.Net.CookieCollection collection = new System.Net.CookieCollection();
                        if (_cookieHeader.GetHttpCookiesFromHeader(out collection))
                        {
                            service.CookieContainer = new System.Net.CookieContainer();
                            service.CookieContainer.Add(new Uri(service.Url), collection);
                        }
                    }

                    // The raw cookie header is passed along as well as the cookie container,
                    // together with the source path and the optional file name.
                    byte[] fileData = service.Download(_cookieHeader, _filePath, _fileName);
                    _downloadFileBackgroundWorker.ReportProgress(50);
                    if (fileData == null)
                    {
                        throw new Exception(Resources.CN06);
                    }
                    File.WriteAllBytes(_tempFilePath, fileData);
                    e.Result = null;// Success
                }

                _downloadFileBackgroundWorker.ReportProgress(100);
            }
            catch (Exception ex)
            {
                // The exception is also sent as progress UserState, but the progress handler
                // ignores it and only formats the percentage.
                _downloadFileBackgroundWorker.ReportProgress(100, ex);
                e.Result = ex; // Error
            }
        }

        /// <summary>
        /// Runs on the UI thread. Progress 10 drops TopMost while the transfer runs and 50 restores
        /// it; 100 only updates the label, for example to the text formatted with 100.
        /// </summary>
        private void BackgroundWorker1ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            if (e.ProgressPercentage == 10)
            {
                TopMost = false;
            }
            else if (e.ProgressPercentage == 50)
            {
                TopMost = true;
            }

            // Values outside 0–100 leave the label untouched; the shown worker only reports 10, 50
            // and 100.
            if (e.ProgressPercentage < 0 || e.ProgressPercentage > 100) // Error
                return;

            lblStatus.Text = string.Format(Resources.CN07, e.ProgressPercentage);
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. Branches are tested in order: a stored
        /// exception, then cancellation, then a worker error; only when all are clear is the
        /// signature check run.
        /// </summary>
        private void BackgroundWorker1RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            this.Cursor = Cursors.AppStarting;

            // Unregister worker events
            this._downloadFileBackgroundWorker.DoWork -= new System.ComponentModel.DoWorkEventHandler(this.BackgroundWorker1DoWork);
            this._downloadFileBackgroundWorker.ProgressChanged -= new System.ComponentModel.ProgressChangedEventHandler(this.BackgroundWorker1ProgressChanged);
            this._downloadFileBackgroundWorker.RunWorkerCompleted -= new System.ComponentModel.RunWorkerCompletedEventHandler(this.BackgroundWorker1RunWorkerCompleted);
            // DoWork catches its own exceptions into e.Result, so download failures normally
            // arrive through this branch, which shows the message and closes the form.
            if (e.Result != null) // Error
            {
                try
                {
                    // The inner catch covers a Result that is not an Exception: the cast then
                    // yields null, and reading ex.Message throws.
                    Exception ex = e.Result as Exception;
                    ErrorLogger.Log(ex);
                    MessageBox.Show(Resources.CN08 + ex.Message, Resources.CN09);
                }
                catch (Exception ex)
                {
                    ErrorLogger.Log(ex);
                    MessageBox.Show(Resources.CN08 + ex.Message, Resources.CN09);
                }
                this.ClearTempFile();
                Close();
                return;
            }
            else if (e.Cancelled)
            {
                lblStatus.Text = Resources.CN10;
                MessageBox.Show(Resources.CN10, Resources.CN09);
                this.ClearTempFile();
                // Setting DialogResult on a modal form also closes it, so this branch and the
                // Abort branch below end the dialog without calling Close.
                DialogResult = DialogResult.Cancel;
                return;
            }
            else if (e.Error != null)
            {
                this.ClearTempFile();
                ErrorLogger.Log(e.Error);
                lblStatus.Text = Resources.CN01 + e.Error.Message;
                MessageBox.Show(Resources.CN01 + e.Error.Message, Resources.CN09);
                DialogResult = DialogResult.Abort;
                return;
            }

            // Check signed info
            try
            {
                // The temp file is deleted only after CheckSignedFile has finished reading it. The
                // form is then brought back on top and activated.
                this.CheckSignedFile();
                this.ClearTempFile();
                TopMost = true;//Update dialog to top
                Activate();
            }
            catch (Exception ex)
            {
                // TopMost is cleared first so that the error box is not hidden behind the form,
                // which then closes.
                TopMost = false;
                this.ClearTempFile();
                MessageBox.Show(Resources.CN02 + ex.Message, Resources.CN09);
                Close();
            }
        }

        /// <summary>
        /// File.Exists returns false for a null or missing path, so this does nothing before
        /// Analyze has set _tempFilePath or after the file is already deleted.
        /// </summary>
        private void ClearTempFile()
        {
            if (File.Exists(_tempFilePath))
                File.Delete(_tempFilePath);
        }

        /// <summary>
        /// Rebuilds the tree from the file's signatures and sets the overall icon and status. The
        /// per-signature flags bError and bWarning pick that signature's root image and summary
        /// text, while hasError and hasWarning collect them across all signatures. An error takes
        /// precedence over a warning.
        /// </summary>
        private void CheckSignedFile()
        {
            string checkPath = _tryDecompress ? _tempFilePath : _filePath;

            this.Cursor = Cursors.WaitCursor;
            try
            {
                treeView1.Nodes.Clear();
                pictureBox1.Image = Resources.loading2;
                // Pumps pending messages so the cleared tree and the loading image are painted
                // before the blocking signature read.
                Application.DoEvents();

                bool hasError = false;
                bool hasWarning = false;

                SignatureReader reader = new SignatureReader(checkPath);
                // An unsigned file gets a single informational node using image index 2; the
                // return still passes through finally, which resets the cursor.
                if (reader.CheckSign() == System.IO.Packaging.VerifyResult.NotSigned)
                {
                    treeView1.Nodes.Add(new TreeNode(Resources.CN11, 2, 2));
                    pictureBox1.Image = SystemIcons.Information.ToBitmap();
                    lblStatus.Text = Resources.CN12;
                    return;
                }

                foreach (SignatureInfo inf in reader.SignedInfoes)
                {
                    TreeNode root = new TreeNode();
                    TreeNode node = null;
                    TreeNode child = null;

                    bool bError = false;
                    bool bWarning = false;

                    string text = string.Format(Resources.CN13, inf.Signature.Id, inf.Certificate.ToString());
                    root.Text = text;

                    //Signed status
                    node = new TreeNode(Resources.CN14, 10, 10);
                    // Valid and invalid signatures add a child with no change to the root image.
                    // Any other status sets the root image to 0 and counts as a warning, not an
                    // error.
                    switch (inf.SignatureStatus)
                    {
                        case System.IO.Packaging.VerifyResult.Success:
                            child = new TreeNode(Resources.CN15, 10, 10);
                            break;
                        case System.IO.Packaging.VerifyResult.InvalidSignature:
                            child = new TreeNode(Resources.CN16, 10, 10);
                            hasError = bError = true;
                            break;
                        default:
                            root.ImageIndex = 0;
                            root.SelectedImageIndex = 0;
                            child = new TreeNode(Resources.CN17, 10, 10);
                            hasWarning = bWarning = true;
                            break;
                    }
                    node.Nodes.Add(child);

                    //Certificate status
                    try
                    {
                        // Validation runs against the signing date of this signature, not the
                        // current time.
                        CertificateValidator validator = new CertificateValidator(inf.Certificate.Certificate, inf.SignDate, true, false, null);
                        validator.CheckRevocation = _settings.CheckRevocation;
                        validator.UseOcsp = _settings.UseOcsp;
                        validator.ExtraCrlPaths = _settings.ExtraCrlPaths;
                        // With UseProxy and no system proxy, the explicit proxy is given only to
                        // this validator. With UseSystemProxy, the system proxy, with default
                        // network credentials if it has none, is made the process-wide WebRequest
                        // default. Without UseProxy neither is changed.
                        if ((_settings.UseProxy) && (_settings.UseSystemProxy == false))
                        {
                            validator.Proxy = _settings.Proxy;
                        }
                        else if ((_settings.UseProxy) && (_settings.UseSystemProxy == true))
                        {
                            IWebProxy defaultProxy = WebRequest.GetSystemWebProxy();
                            if (defaultProxy.Credentials == null)
                            {
                                defaultProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                            }
                            WebRequest.DefaultWebProxy = defaultProxy;
                        }

                        // Every handled failure status adds a child and marks an error.
                        // StatusValid adds a child with no flag. A status that none of the cases
                        // match adds no child and sets no flag, so the signature counts as normal.
                        switch (validator.Validate())
                        {
                            case CertificateValidator.CertificateRevoked:
                                child = new TreeNode(Resources.CN18, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.StatusExpired:
                                child = new TreeNode(Resources.CN19, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.IntermediateRevoked:
                                child = new TreeNode(Resources.CN20, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.CrlDownloadFailed:
                                // CrlDownloadFailed and CrlNotValid throw, so the catch below
                                // records them as warnings rather than errors.
                                throw new Exception(StringTable.GetString(13609));
                            case CertificateValidator.StatusNotYetValid:
                                child = new TreeNode(Resources.CN21, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.RootNotTrusted:
                                child = new TreeNode(Resources.CN22, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.CrlNotValid:
                                throw new Exception(StringTable.GetString(13812));
                            case CertificateValidator.NoCrlUrl:
                                child = new TreeNode(StringTable.GetString(13887), 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.OcspStatusUnknown:
                                child = new TreeNode(StringTable.GetString(14021), 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.ChainBuildFailed:
                                child = new TreeNode(Resources.CN23, 10, 10);
                                node.Nodes.Add(child);
                                hasError = bError = true;
                                break;
                            case CertificateValidator.StatusValid:
                                child = new TreeNode(Resources.CN24, 10, 10);
                                node.Nodes.Add(child);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        child = new TreeNode(Resources.CN25 + ex.Message + ")", 10, 10);
                        node.Nodes.Add(child);
                        hasWarning = bWarning = true;
                    }

                    //Showed node
                    root.Nodes.Add(node);

                    // Example: a valid signature whose certificate has expired has bError true, so
                    // its root gets image 0 and the error summary text.
                    if (bError == false && bWarning == false) // Normally
                    {
                        // A root image index of 3 is left as it is; any other value on a normal
                        // signature becomes 1.
                        if (root.ImageIndex != 3) // No modification is detected
                        {
                            root.ImageIndex = 1;
                            root.SelectedImageIndex = 1;
                        }
                        node.Text = Resources.CN26;
                    }
                    else if (bError == true) // Error
                    {
                        root.ImageIndex = 0;
                        root.SelectedImageIndex = 0;
                        node.Text = Resources.CN27;
                    }
                    else // Warning
                    {
                        root.ImageIndex = 0;
                        root.SelectedImageIndex = 0;
                        node.Text = Resources.CN28;
                    }

                    // Show signData
                    node = new TreeNode(Resources.CN29, 10, 10);

                    string signDate;
                    // The date is formatted with a format string from the resources; if formatting
                    // throws, a fallback text from the resources is shown instead.
                    try
                    {
                        signDate = inf.SignDate.ToString(Resources.CN30);
                    }
                    catch
                    {
                        signDate = Resources.CN31;
                    }
                    child = new TreeNode(string.Format(Resources.CN32, signDate), 10, 10);
                    node.Nodes.Add(child);

                    child = new TreeNode(string.Format(Resources.CN33, inf.Certificate.ToString()), 10, 10);
                    // The CertificateInfo stored in Tag is what the double-click handler opens.
                    // Nodes without a Tag ignore double-clicks.
                    child.Tag = inf.Certificate;
                    node.Nodes.Add(child);
                    root.Nodes.Add(node);
                    //Add ouput
                    treeView1.Nodes.Add(root);
                    root.Expand();
                    if (bError)
                    {
                        hasError = true;
                    }
                    if (bWarning)
                    {
                        hasWarning = true;
                    }
                }
                // ======================= Check Icon
                if (hasError)
                {
                    pictureBox1.Image = Resources.alert2;
                    lblStatus.Text = Resources.CN34;
                }
                else if (hasWarning)
                {
                    pictureBox1.Image = Resources.alert2;
                    lblStatus.Text = Resources.CN35;
                }
                else
                {
                    pictureBox1.Image = Resources.ok16;
                    lblStatus.Text = Resources.CN36;
                }
                pictureBox1.Visible = true;
            }
            catch (Exception ex)
            {
                ErrorLogger.Log(ex);
                MessageBox.Show(Resources.CN37, Resources.D10, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
            finally
            {
                this.Cursor = Cursors.Default;
            }
        }

        // ======================== Event handlers
        private void SignedInfoForm_Shown(object sender, EventArgs e)
        {
            // Download mode runs asynchronously and checks the file later from the completion
            // handler, while local mode checks the file at once on the UI thread.
            if (_tryDecompress)
            {
                Analyze();
            }
            else
            {
                CheckSignedFile();
            }
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Double-clicking a certificate node opens the system certificate dialog for it, parented
        /// to this form. Any exception from the cast or the dialog is ignored.
        /// </summary>
        private void treeView1_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
        {
            if (e.Node.Tag == null)
                return;

            try
            {
                X509Certificate2UI.DisplayCertificate((e.Node.Tag as CertificateInfo).Certificate, this.Handle);
            }
            catch { }
        }

        /// <summary>
        /// Disposes the designer container, which owns the image list, before the base form's own
        /// cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the fixed 570×422 layout and sets equal minimum and maximum sizes so the window
        /// cannot be resized. It attaches the Cancel, double-click and Shown handlers and loads the
        /// image list whose slots 0–3 are the image indices used by the tree nodes.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(SignatureCheckForm));
            this.panel1 = new System.Windows.Forms.Panel();
            this.btnCancel = new System.Windows.Forms.Button();
            this.lblFileInfo = new System.Windows.Forms.Label();
            this.lblStatus = new System.Windows.Forms.Label();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.treeView1 = new System.Windows.Forms.TreeView();
            this.imageList1 = new System.Windows.Forms.ImageList(this.components);
            this.panel1.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.btnCancel);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.panel1.Location = new System.Drawing.Point(0, 374);
            this.panel1.Name = StringTable.GetString(15379);
            this.panel1.Size = new System.Drawing.Size(570, 48);
            this.panel1.TabIndex = 11;
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)));
            this.btnCancel.Location = new System.Drawing.Point(249, 10);
            this.btnCancel.Name = StringTable.GetString(15775);
            this.btnCancel.Size = new System.Drawing.Size(80, 26);
            this.btnCancel.TabIndex = 2;
            this.btnCancel.Text = StringTable.GetString(15792);
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // lblFileInfo
            // 
            this.lblFileInfo.AutoEllipsis = true;
            this.lblFileInfo.Location = new System.Drawing.Point(75, 47);
            this.lblFileInfo.Name = StringTable.GetString(34202);
            this.lblFileInfo.Size = new System.Drawing.Size(465, 13);
            this.lblFileInfo.TabIndex = 0;
            this.lblFileInfo.Text = StringTable.GetString(34235);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Location = new System.Drawing.Point(75, 24);
            this.lblStatus.Name = StringTable.GetString(22433);
            this.lblStatus.Size = new System.Drawing.Size(117, 13);
            this.lblStatus.TabIndex = 0;
            this.lblStatus.Text = StringTable.GetString(22136);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.pictureBox1);
            this.groupBox1.Controls.Add(this.lblFileInfo);
            this.groupBox1.Controls.Add(this.lblStatus);
            this.groupBox1.Location = new System.Drawing.Point(12, 3);
            this.groupBox1.Name = StringTable.GetString(15139);
            this.groupBox1.Size = new System.Drawing.Size(546, 83);
            this.groupBox1.TabIndex = 10;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = StringTable.GetString(34290);
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = Resources.loading2;
            this.pictureBox1.Location = new System.Drawing.Point(13, 19);
            this.pictureBox1.Name = StringTable.GetString(22339);
            this.pictureBox1.Size = new System.Drawing.Size(45, 45);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.Zoom;
            this.pictureBox1.TabIndex = 1;
            this.pictureBox1.TabStop = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.treeView1);
            this.groupBox2.Location = new System.Drawing.Point(12, 92);
            this.groupBox2.Name = StringTable.GetString(22803);
            this.groupBox2.Size = new System.Drawing.Size(546, 273);
            this.groupBox2.TabIndex = 12;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = StringTable.GetString(34327);
            // 
            // treeView1
            // 
            this.treeView1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeView1.ImageIndex = 0;
            this.treeView1.ImageList = this.imageList1;
            this.treeView1.Location = new System.Drawing.Point(3, 16);
            this.treeView1.Name = StringTable.GetString(34360);
            this.treeView1.SelectedImageIndex = 0;
            this.treeView1.Size = new System.Drawing.Size(540, 254);
            this.treeView1.TabIndex = 0;
            this.treeView1.NodeMouseDoubleClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseDoubleClick);
            // 
            // imageList1
            // 
            this.imageList1.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject(StringTable.GetString(34387))));
            this.imageList1.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList1.Images.SetKeyName(0, StringTable.GetString(34432));
            this.imageList1.Images.SetKeyName(1, StringTable.GetString(34453));
            this.imageList1.Images.SetKeyName(2, StringTable.GetString(34470));
            this.imageList1.Images.SetKeyName(3, StringTable.GetString(34489));
            // 
            // SignatureCheckForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(570, 422);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.groupBox2);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject(StringTable.GetString(15980))));
            this.MaximizeBox = false;
            this.MaximumSize = new System.Drawing.Size(586, 461);
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(586, 461);
            this.Name = StringTable.GetString(35388);
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = StringTable.GetString(16694);
            this.TopMost = true;
            this.Shown += new System.EventHandler(this.SignedInfoForm_Shown);
            this.panel1.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
